using System;
using System.IO;
using System.Windows.Interop;
using Drarino.Audience;
using Drarino.Data;

namespace Drarino;

/// <summary>
/// Starts the host's app: the settings, the score database, the question set and the main window,
/// and ends it when the main window closes.
/// </summary>
internal sealed class DrarinoController
{
    private readonly App _app;
    private DrarinoMainWindow? _mainWindow;

    public DrarinoController(App app)
    {
        _app = app;
    }

    internal DrarinoSettings Settings { get; private set; } = new();
    internal DrarinoScoreDatabase Scores { get; private set; } = null!;
    internal DrarinoLegacyDatabase? QuestionSet { get; private set; }
    internal DrarinoGameSession? Session { get; private set; }

    public void Start()
    {
        Settings = DrarinoSettings.Load();
        Scores = new DrarinoScoreDatabase(Path.Combine(DrarinoSettings.Folder, "DrarinoScores.db"));
        if (!string.IsNullOrWhiteSpace(Settings.QuestionSetPath)) OpenQuestionSet(Settings.QuestionSetPath);

        _mainWindow = new DrarinoMainWindow(this);
        _mainWindow.Closed += (_, _) => Stop();
        _app.MainWindow = _mainWindow;
        _mainWindow.Show();
        DrarinoAudienceBridge.WarmUp(new WindowInteropHelper(_mainWindow).Handle);
    }

    /// <summary>
    /// Keeps the path in the settings and starts a new session over the question set.
    /// </summary>
    internal void OpenQuestionSet(string path)
    {
        Settings.QuestionSetPath = path;
        QuestionSet = new DrarinoLegacyDatabase(path);
        Session = new DrarinoGameSession(QuestionSet);
    }

    private void Stop()
    {
        DrarinoAudienceBridge.ShutdownIfConnected();
        Settings.Save();
        _app.Shutdown();
    }
}
