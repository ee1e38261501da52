using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Interop;
using Drarino.Audience;
using Drarino.Data;
using JalroRix;

namespace Drarino;

/// <summary>
/// Starts the host's app: the settings, the score database, the question set and the main window,
/// and ends it when the main window closes. It also answers the editor windows' requests.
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

    /// <summary>
    /// The editor windows' request handler: runs the command of the area, then answers with the
    /// whole state of that window. An ArgumentException or InvalidOperationException from the data
    /// layer comes back as ErrorMessage with the state as it is.
    /// </summary>
    internal Task<HostState> HandleRequestAsync(string area, string command, string payload)
    {
        string? error = null;
        try
        {
            if (area == "teams") RunTeamsCommand(command, payload);
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException)
        {
            error = e.Message;
        }

        var state = TeamsState();
        state.ErrorMessage = error;
        return Task.FromResult(state);
    }

    internal HostState TeamsState()
    {
        var teams = Scores.GetTeams();
        return new HostState
        {
            TeamRows = teams.Select(t => new TeamRow { Id = t.Id, Name = t.Name, Number = t.Number, Players = t.PlayerCount, Hidden = t.Hidden, LeagueNumber = t.LeagueNumber }).ToArray(),
            TeamNames = Settings.TeamNames.ToArray(),
            EventVenueReady = !string.IsNullOrWhiteSpace(Settings.Host) && !string.IsNullOrWhiteSpace(Settings.Event) && !string.IsNullOrWhiteSpace(Settings.Venue),
            NextTeamNumber = teams.Select(t => t.Number).DefaultIfEmpty(0).Max() + 1
        };
    }

    private void RunTeamsCommand(string command, string payload)
    {
        switch (command)
        {
            case "team_library_add":
                if (!Settings.TeamNames.Contains(payload, StringComparer.OrdinalIgnoreCase)) Settings.TeamNames.Add(payload);
                Settings.Save();
                return;
            case "team_library_remove":
                Settings.TeamNames.RemoveAll(name => string.Equals(name, payload, StringComparison.OrdinalIgnoreCase));
                Settings.Save();
                return;
        }

        // The window sends the team as a JSON object with TeamRow's members.
        var team = JsonSerializer.Deserialize<TeamRow>(payload)!;
        switch (command)
        {
            case "team_add":
                var added = Scores.AddTeam(team.Name, team.Players, team.LeagueNumber);
                // AddTeam numbers the team itself and adds it shown; the form's choice wins.
                if (team.Number != added.Number || team.Hidden != added.Hidden)
                    Scores.UpdateTeam(added.Id, added.Name, team.Number, added.PlayerCount, team.Hidden, added.LeagueNumber);
                break;
            case "team_update":
                Scores.UpdateTeam(team.Id, team.Name, team.Number, team.Players, team.Hidden, team.LeagueNumber);
                break;
            case "team_delete":
                Scores.DeleteTeam(team.Id);
                break;
        }
    }

    private void Stop()
    {
        DrarinoAudienceBridge.ShutdownIfConnected();
        Settings.Save();
        _app.Shutdown();
    }
}
