/*
 * Drives a separate audience display program on a second monitor by sending it newline-delimited
 * JSON messages over a local named pipe. Callers build AudienceMessage objects, with nested
 * AudienceTeam entries, and pass them to Send. Send first ensures a connection: it reuses an open
 * pipe, tries a quick connect to a display that is already running, or launches the display on the
 * non-host screen and waits for its pipe. All pipe, writer and process state sits in static fields
 * guarded by one lock, and a write failure tears the connection down so the next call reconnects.
 * WarmUp starts connecting early in the background, and ShutdownIfConnected asks the display to
 * close.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;

namespace Drarino.Audience;

/// <summary>
/// Payload of one message, serialized whole as a single JSON line. Unset strings go out as null,
/// and the numeric and flag defaults below apply unless a caller overrides them.
/// </summary>
public sealed class AudienceMessage
{
    public string? Command { get; init; }
    public string? State { get; init; }
    public string? RoundInfo { get; init; }
    public string? Category { get; init; }
    public string? Question { get; init; }
    public string? CorrectAnswer { get; init; }
    public string? ImagePath { get; init; }
    public string? TimerText { get; init; }
    public string? TimerColor { get; init; }
    public string? RoundColor { get; init; }
    public string? CategoryColor { get; init; }
    public string? QuestionColor { get; init; }
    public string? AnswerColor { get; init; }
    public string? TextForegroundColor { get; init; }
    public string? TextBackgroundColor { get; init; }
    public string? TextFontFamily { get; init; }
    public string? TextAlignment { get; init; }
    public int TextFontSize { get; init; } = 40;
    public string? TextShadowColor { get; init; }
    public bool TextShadowEnabled { get; init; }
    public int MediaVolume { get; init; } = 50;
    public string? ScoreboardTitle { get; init; }
    public bool ShowAllRankings { get; init; }
    public bool ShowRankArrows { get; init; } = true;
    public bool ShowPositionSuffix { get; init; } = true;
    public string? ScoreboardTitleColor { get; init; }
    public string? ScoreboardFontFamily { get; init; }
    public double ScoreboardFontSize { get; init; } = 14;
    public double ScoreboardCellWidthPercent { get; init; } = 15;
    public double ScoreboardVerticalPadding { get; init; } = 4;
    public double ScoreboardHorizontalPadding { get; init; } = 4;
    public string[]? ScoreboardRankForegrounds { get; init; }
    public string[]? ScoreboardRankBackgrounds { get; init; }
    public string[]? ScoreboardAlternateForegrounds { get; init; }
    public string[]? ScoreboardAlternateBackgrounds { get; init; }
    public int RevealRank { get; init; }
    public bool FinalReveal { get; init; }
    public AudienceTeam[]? Teams { get; init; }
}

public sealed class AudienceTeam
{
    public string? Name { get; init; }
    public int Score { get; init; }
    public int Rank { get; init; }
    public int PreviousRank { get; init; }
}

internal static class DrarinoAudienceBridge
{
    /// <summary>
    /// Pipe name the display program is expected to serve; TryConnect connects to it on this
    /// machine only.
    /// </summary>
    private const string PipeName = "DrarinoAudience";
    /// <summary>
    /// Guards _pipe, _writer and _displayProcess. Monitor locks are re-entrant, so public methods
    /// that already hold this lock can call EnsureConnected, which locks again, without
    /// deadlocking.
    /// </summary>
    private static readonly object SyncRoot = new();
    private static NamedPipeClientStream? _pipe;
    private static StreamWriter? _writer;
    private static Process? _displayProcess;
    /// <summary>
    /// An int rather than a bool so that Interlocked.Exchange can set it atomically; 1 means
    /// warm-up has already been queued.
    /// </summary>
    private static int _warmUpStarted;

    internal static void WarmUp(IntPtr hostWindowHandle)
    {
        // Runs at most once per process: the first caller swaps the flag from 0 to 1, and later
        // callers see 1 and return. If the executable is missing, the flag stays 0, so a later
        // call can try again.
        if (!File.Exists(GetDisplayExecutable()) ||
            Interlocked.Exchange(ref _warmUpStarted, 1) != 0)
        {
            return;
        }

        ThreadPool.QueueUserWorkItem(_ =>
        {
            // Polls up to 150 times with 100 ms pauses, about 15 seconds plus connect time, so a
            // second monitor attached shortly after startup is still picked up.
            for (int attempt = 0; attempt < 150; attempt++)
            {
                lock (SyncRoot)
                {
                    if (HasAudienceMonitor(hostWindowHandle) &&
                        EnsureConnected(hostWindowHandle))
                    {
                        // Sends a prewarm command as the first message, then stops polling.
                        TryWrite(new AudienceMessage { Command = "prewarm" });
                        break;
                    }
                }

                Thread.Sleep(100);
            }
        });
    }

    internal static bool TryPrepareQuestionDisplay(
        IntPtr hostWindowHandle,
        out string errorMessage)
    {
        // Checks the same conditions as EnsureConnected, in the same order, but reports which one
        // failed as a user-facing message. On success errorMessage stays empty.
        errorMessage = string.Empty;

        if (!File.Exists(GetDisplayExecutable()))
        {
            errorMessage = "The audience display program is missing.";
            return false;
        }

        if (!HasAudienceMonitor(hostWindowHandle))
        {
            errorMessage = "No second screen is available for the audience display.";
            return false;
        }

        lock (SyncRoot)
        {
            if (!EnsureConnected(hostWindowHandle))
            {
                errorMessage = "The audience display could not be opened on the second screen.";
                return false;
            }

            return true;
        }
    }

    internal static bool EnsureConnected(IntPtr hostWindowHandle)
    {
        lock (SyncRoot)
        {
            // Without an audience screen there is nothing to connect to, even if a pipe is still
            // open.
            if (!TryGetAudienceScreen(hostWindowHandle, out Screen targetScreen))
            {
                return false;
            }

            // Fast path: an open pipe that has a writer is reused as is.
            if (_pipe?.IsConnected == true && _writer is not null)
            {
                return true;
            }

            // Clears a broken or half-open connection so the reconnect starts from null state.
            DisposeConnection();

            // An 80 ms attempt finds a display that is already listening without launching another
            // process.
            if (TryConnect(80))
            {
                return true;
            }

            string executablePath = GetDisplayExecutable();
            if (!File.Exists(executablePath))
            {
                return false;
            }

            try
            {
                // Launches only when no tracked process is alive. If the process is running but
                // missed the quick connect, the longer wait below gives it more time.
                if (_displayProcess is null || _displayProcess.HasExited)
                {
                    Rectangle bounds = targetScreen.Bounds;
                    ProcessStartInfo startInfo = new(executablePath)
                    {
                        UseShellExecute = false,
                        WorkingDirectory = Path.GetDirectoryName(executablePath) ?? AppContext.BaseDirectory
                    };

                    // Passes the target screen's bounds through environment variables, e.g. a
                    // monitor at X=1920, Y=0, size 1920x1080 yields 1920, 0, 1920 and 1080.
                    startInfo.Environment["DRARINO_AUDIENCE_X"] = bounds.X.ToString();
                    startInfo.Environment["DRARINO_AUDIENCE_Y"] = bounds.Y.ToString();
                    startInfo.Environment["DRARINO_AUDIENCE_WIDTH"] = bounds.Width.ToString();
                    startInfo.Environment["DRARINO_AUDIENCE_HEIGHT"] = bounds.Height.ToString();

                    _displayProcess = Process.Start(startInfo);
                }

                // Waits up to 6 seconds for the display's pipe to accept the connection.
                return TryConnect(6000);
            }
            catch
            {
                return false;
            }
        }
    }

    internal static bool Send(AudienceMessage message, IntPtr hostWindowHandle)
    {
        lock (SyncRoot)
        {
            // Losing the second monitor drops any open connection and reports failure.
            if (!HasAudienceMonitor(hostWindowHandle))
            {
                DisposeConnection();
                return false;
            }

            if (!EnsureConnected(hostWindowHandle))
            {
                return false;
            }

            // After a failed write, the connection is rebuilt once and the message retried once; a
            // second failure returns false.
            if (TryWrite(message))
            {
                return true;
            }

            DisposeConnection();

            return EnsureConnected(hostWindowHandle) && TryWrite(message);
        }
    }

    /// <summary>
    /// Writes one message as one JSON line. Any exception disposes the connection, so callers then
    /// see a disconnected state. It is called only while SyncRoot is held.
    /// </summary>
    private static bool TryWrite(AudienceMessage message)
    {
        try
        {
            if (_pipe?.IsConnected != true || _writer is null)
            {
                return false;
            }

            _writer.WriteLine(JsonSerializer.Serialize(message));
            _writer.Flush();
            return true;
        }
        catch
        {
            DisposeConnection();
            return false;
        }
    }

    /// <summary>
    /// Uses only an existing connection and never launches the display or reconnects; returns false
    /// when nothing is open.
    /// </summary>
    internal static bool SendIfConnected(AudienceMessage message)
    {
        lock (SyncRoot)
        {
            if (_pipe?.IsConnected != true || _writer is null)
            {
                return false;
            }

            try
            {
                _writer.WriteLine(JsonSerializer.Serialize(message));
                _writer.Flush();

                return true;
            }
            catch
            {
                DisposeConnection();
                return false;
            }
        }
    }

    /// <summary>
    /// Does nothing when not connected. Otherwise it sends the shutdown command and disposes the
    /// connection in finally, even if the write throws.
    /// </summary>
    internal static void ShutdownIfConnected()
    {
        lock (SyncRoot)
        {
            if (_pipe?.IsConnected != true || _writer is null)
            {
                return;
            }

            try
            {
                _writer.WriteLine(JsonSerializer.Serialize(new AudienceMessage { Command = "shutdown" }));
                _writer.Flush();
            }
            catch
            {
            }
            finally
            {
                DisposeConnection();
            }
        }
    }

    private static bool TryConnect(int timeoutMilliseconds)
    {
        try
        {
            // Out-only client: messages flow one way to the display, which cannot reply on this
            // pipe.
            _pipe = new NamedPipeClientStream(
                serverName: ".",
                pipeName: PipeName,
                direction: PipeDirection.Out,
                options: PipeOptions.None);

            // A timeout throws into the catch below, which clears the partly created pipe.
            _pipe.Connect(timeoutMilliseconds);
            // UTF-8 without a byte-order mark keeps the first JSON line free of leading BOM bytes.
            _writer = new StreamWriter(_pipe, new UTF8Encoding(false)) { AutoFlush = true };
            return true;
        }
        catch
        {
            DisposeConnection();
            return false;
        }
    }

    private static bool TryGetAudienceScreen(IntPtr hostWindowHandle, out Screen target)
    {
        // Assigned up front because an out parameter must be set on every return path.
        target = null!;

        Screen[] screens = Screen.AllScreens;
        // A single monitor leaves no separate audience screen.
        if (screens.Length < 2)
        {
            return false;
        }

        // With no window handle, the primary screen counts as the host; otherwise the host is the
        // screen holding the window.
        Screen hostScreen = hostWindowHandle == IntPtr.Zero
            ? Screen.PrimaryScreen!
            : Screen.FromHandle(hostWindowHandle);

        if (hostScreen is null)
        {
            return false;
        }

        // Picks the first screen with a different device name, compared case-insensitively, e.g.
        // host DISPLAY1 with screens DISPLAY1, DISPLAY2 and DISPLAY3 gives DISPLAY2.
        target = screens.FirstOrDefault(screen =>
            !string.Equals(
                screen.DeviceName,
                hostScreen.DeviceName,
                StringComparison.OrdinalIgnoreCase))!;

        return target is not null;
    }

    private static bool HasAudienceMonitor(IntPtr hostWindowHandle)
    {
        return TryGetAudienceScreen(hostWindowHandle, out _);
    }

    private static string GetDisplayExecutable()
    {
        // The display program is expected in an AudienceDisplay folder beside this application's
        // own files.
        return Path.Combine(
            AppContext.BaseDirectory,
            "AudienceDisplay",
            "DrarinoAudienceDisplay.exe");
    }

    /// <summary>
    /// Disposes the writer before the pipe and ignores errors from an already broken stream. It
    /// then nulls both, so every connection check treats the bridge as disconnected.
    /// </summary>
    private static void DisposeConnection()
    {
        try { _writer?.Dispose(); } catch { }
        try { _pipe?.Dispose(); } catch { }
        _writer = null;
        _pipe = null;
    }
}
