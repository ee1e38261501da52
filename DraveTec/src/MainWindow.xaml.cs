/*
 * Shows the audience screen for the host program. A background thread serves a named pipe one
 * connection at a time, reads it line by line, parses each line as an AudienceMessage and hands it
 * to the UI thread, which switches between a question panel and a scoreboard grid or shuts the app
 * down. When the host passes a second screen's bounds in environment variables, the window fills
 * that screen without a frame. Font sizes, paddings and options such as ordinal ranks and rank
 * arrows all come from each message.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DraveTec;

/// <summary>
/// The audience's screen. It serves the pipe that the host writes to, one JSON AudienceMessage a
/// line, and shows each message on the UI thread.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// The host has to connect to a pipe of exactly this name; only one client is served at a time.
    /// </summary>
    private const string PipeName = "DrarinoAudience";
    /// <summary>
    /// The PreviousRank value that means no earlier rank, so no arrow is drawn.
    /// </summary>
    private const int NoPreviousRank = 999;

    public MainWindow()
    {
        InitializeComponent();
        PlaceOnAudienceScreen();
        // A background thread, so it does not keep the process alive after the window closes.
        new Thread(ServePipe) { IsBackground = true, Name = "Audience pipe" }.Start();
    }

    /// <summary>
    /// The host passes the second screen's bounds in the environment. With all four, the window
    /// covers that screen without a frame; without them it stays a plain window.
    /// </summary>
    private void PlaceOnAudienceScreen()
    {
        // All four variables must parse as integers; if any is missing or not a number, the window
        // keeps its default placement.
        if (!int.TryParse(Environment.GetEnvironmentVariable("DRARINO_AUDIENCE_X"), out int x) ||
            !int.TryParse(Environment.GetEnvironmentVariable("DRARINO_AUDIENCE_Y"), out int y) ||
            !int.TryParse(Environment.GetEnvironmentVariable("DRARINO_AUDIENCE_WIDTH"), out int width) ||
            !int.TryParse(Environment.GetEnvironmentVariable("DRARINO_AUDIENCE_HEIGHT"), out int height))
        {
            return;
        }

        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = x;
        Top = y;
        Width = width;
        Height = height;
        // Maximizing once the window stands on that screen fills it whatever its scaling.
        Loaded += (_, _) => WindowState = WindowState.Maximized;
    }

    private void ServePipe()
    {
        // One host at a time; after it disconnects, the pipe waits for the next connection.
        while (true)
        {
            // Each pass creates a new server with room for one client, waits for it, then reads
            // until it disconnects; an IOException such as a broken pipe just starts the next
            // pass.
            try
            {
                using NamedPipeServerStream pipe = new(PipeName, PipeDirection.In, 1);
                pipe.WaitForConnection();
                using StreamReader reader = new(pipe, new UTF8Encoding(false));
                string line;
                // ReadLine returns null once the host closes its end, which ends this connection.
                while ((line = reader.ReadLine()) != null)
                {
                    AudienceMessage message;
                    // Default serializer options, so property names must match AudienceMessage's
                    // exactly, case included; a line that is not valid JSON is skipped, and the
                    // literal null is skipped below.
                    try { message = JsonSerializer.Deserialize<AudienceMessage>(line); }
                    catch (JsonException) { continue; }
                    // Invoke waits for the UI thread, so messages are shown one by one in the
                    // order they arrived.
                    if (message != null) Dispatcher.Invoke(() => Show(message));
                }
            }
            catch (IOException)
            {
            }
        }
    }

    private void Show(AudienceMessage message)
    {
        // A command or state not listed here is ignored.
        switch (message.Command)
        {
            case "shutdown":
                Application.Current.Shutdown();
                break;
            case "show" when message.State == "question":
                ShowQuestion(message, withAnswer: false);
                break;
            case "show" when message.State == "answer":
                ShowQuestion(message, withAnswer: true);
                break;
            case "show" when message.State == "scoreboard":
                ShowScoreboard(message);
                break;
        }
    }

    private void ShowQuestion(AudienceMessage message, bool withAnswer)
    {
        ScoreboardPanel.Visibility = Visibility.Collapsed;
        QuestionPanel.Visibility = Visibility.Visible;
        RoundText.Text = message.RoundInfo;
        CategoryText.Text = message.Category;
        QuestionText.Text = message.Question;
        AnswerText.Text = withAnswer ? message.CorrectAnswer : string.Empty;
        AnswerText.Visibility = withAnswer ? Visibility.Visible : Visibility.Collapsed;
        // Round and category text are 70% of the question size: TextFontSize 40 gives 28.
        RoundText.FontSize = CategoryText.FontSize = message.TextFontSize * 0.7;
        QuestionText.FontSize = AnswerText.FontSize = message.TextFontSize;
        // The image is shown only when a path was sent and the file exists.
        QuestionImage.Source = LoadImage(message.ImagePath);
        QuestionImage.Visibility = QuestionImage.Source == null ? Visibility.Collapsed : Visibility.Visible;
    }

    private static BitmapImage LoadImage(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        // OnLoad reads the file at once, so the question set's folder is not left locked.
        BitmapImage image = new();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.UriSource = new Uri(path, UriKind.Absolute);
        image.EndInit();
        return image;
    }

    private void ShowScoreboard(AudienceMessage message)
    {
        QuestionPanel.Visibility = Visibility.Collapsed;
        ScoreboardPanel.Visibility = Visibility.Visible;
        ScoreboardTitleText.Text = message.ScoreboardTitle;
        // The title is 1.5 times the row size: 32 gives 48.
        ScoreboardTitleText.FontSize = message.ScoreboardFontSize * 1.5;
        // Both the cells and the row definitions are cleared so the rows are numbered from 0
        // again.
        ScoreboardRows.Children.Clear();
        ScoreboardRows.RowDefinitions.Clear();
        // A null Teams list gives an empty board; OrderBy is stable, so teams that share a rank
        // keep the order they were sent in.
        foreach (AudienceTeam team in (message.Teams ?? new()).OrderBy(team => team.Rank))
        {
            int row = ScoreboardRows.RowDefinitions.Count;
            ScoreboardRows.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            AddCell(message, row, 0, message.ShowPositionSuffix ? Ordinal(team.Rank) : team.Rank.ToString(), Brushes.Gold);
            AddCell(message, row, 1, team.Name, Brushes.White);
            AddCell(message, row, 2, team.Score.ToString(), Brushes.White);
            // An arrow needs the option on, a stored earlier rank and a change; a lower number is
            // better, so moving from 5 to 2 gives a green up arrow.
            if (message.ShowRankArrows && team.PreviousRank != NoPreviousRank && team.PreviousRank != team.Rank)
            {
                bool up = team.Rank < team.PreviousRank;
                AddCell(message, row, 3, up ? "▲" : "▼", up ? Brushes.LimeGreen : Brushes.Red);
            }
        }
    }

    private void AddCell(AudienceMessage message, int row, int column, string text, Brush foreground)
    {
        // Column 1, the name, is left-aligned and the rank, score and arrow columns are
        // right-aligned; every cell uses the message's font size and paddings.
        TextBlock cell = new()
        {
            Text = text,
            Foreground = foreground,
            FontSize = message.ScoreboardFontSize,
            Padding = new Thickness(message.ScoreboardHorizontalPadding, message.ScoreboardVerticalPadding, message.ScoreboardHorizontalPadding, message.ScoreboardVerticalPadding),
            TextAlignment = column == 1 ? TextAlignment.Left : TextAlignment.Right
        };
        Grid.SetRow(cell, row);
        Grid.SetColumn(cell, column);
        ScoreboardRows.Children.Add(cell);
    }

    /// <summary>
    /// 1st, 2nd, 3rd, 4th … with 11th, 12th and 13th, then 21st again.
    /// </summary>
    private static string Ordinal(int rank)
    {
        // Worked: 111, 112 and 113 give th, 101 gives 101st, 22 gives 22nd and 0 gives 0th.
        if (rank % 100 is >= 11 and <= 13) return rank + "th";
        return (rank % 10) switch
        {
            1 => rank + "st",
            2 => rank + "nd",
            3 => rank + "rd",
            _ => rank + "th"
        };
    }
}
