using System;
using System.Collections.Generic;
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
    private static readonly JsonSerializerOptions ScorePayloadOptions = new(JsonSerializerDefaults.Web);
    private readonly App _app;
    private DrarinoMainWindow? _mainWindow;
    private ScoresEditorWindow? _scoresWindow;
    /// <summary>
    /// The round the results window shows; its replies are that round's state.
    /// </summary>
    private string _scoresRound = string.Empty;

    public DrarinoController(App app)
    {
        _app = app;
    }

    internal DrarinoSettings Settings { get; private set; } = new();
    internal DrarinoScoreDatabase Scores { get; private set; } = null!;
    internal DrarinoLegacyDatabase? QuestionSet { get; private set; }
    internal DrarinoGameSession? Session { get; private set; }
    internal DrarinoMusicPlayer Player { get; private set; } = null!;

    public void Start()
    {
        Settings = DrarinoSettings.Load();
        Scores = new DrarinoScoreDatabase(Path.Combine(DrarinoSettings.Folder, "DrarinoScores.db"));
        if (!string.IsNullOrWhiteSpace(Settings.QuestionSetPath)) OpenQuestionSet(Settings.QuestionSetPath);
        Player = new DrarinoMusicPlayer();
        Player.SetFolder(Settings.MusicFolder);
        Player.TrackChanged += track => _scoresWindow?.UpdateAudioState(new HostState { MessageType = "music", CurrentTrack = track });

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
            else if (area == "scores") RunScoresCommand(command, payload);
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException)
        {
            error = e.Message;
        }

        var state = area == "teams" ? TeamsState() : ScoresState(_scoresRound);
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
                // AddTeam numbers the team itself and adds it shown; the form's choice wins. If that
                // choice is refused, the new team is taken out again and the error goes to the window.
                if (team.Number != added.Number || team.Hidden != added.Hidden)
                {
                    try { Scores.UpdateTeam(added.Id, added.Name, team.Number, added.PlayerCount, team.Hidden, added.LeagueNumber); }
                    catch { Scores.DeleteTeam(added.Id); throw; }
                }
                break;
            case "team_update":
                Scores.UpdateTeam(team.Id, team.Name, team.Number, team.Players, team.Hidden, team.LeagueNumber);
                break;
            case "team_delete":
                Scores.DeleteTeam(team.Id);
                break;
        }
    }

    internal Task AudioCommandAsync(string command, string value)
    {
        Player.Run(command, value);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The name CreateGameRounds gives a question's score round: "Round 2-3", or "Round 2-Bonus"
    /// for question 5.
    /// </summary>
    internal static string RoundName(int round, int questionInRound) =>
        $"Round {round}-{(questionInRound == 5 ? "Bonus" : questionInRound)}";

    /// <summary>
    /// Opens the results window on a round, owned by the main window, until it closes.
    /// </summary>
    internal void ShowScores(string round)
    {
        _scoresRound = round;
        _scoresWindow = new ScoresEditorWindow(ScoresState(round), HandleRequestAsync, AudioCommandAsync) { Owner = _mainWindow };
        try { _scoresWindow.ShowDialog(); }
        finally { _scoresWindow = null; }
    }

    internal HostState ScoresState(string round)
    {
        var rounds = Session?.SelectedRounds ?? 0;
        var isBonus = round.EndsWith("-Bonus", StringComparison.Ordinal);
        var totals = Scores.GetResultsView().ToDictionary(r => r.TeamId, r => r.Total);
        var current = Session?.CurrentQuestion is null ? null : RoundName(Session.Round, Session.QuestionInRound);
        return new HostState
        {
            Rounds = Enumerable.Range(1, rounds).SelectMany(r => Enumerable.Range(1, 5).Select(q => RoundName(r, q))).ToArray(),
            SelectedRound = round,
            ScoreRows = Scores.GetRoundScores(round).Select(s => new ScoreRow
            {
                TeamId = s.TeamId,
                TeamName = s.TeamName,
                TeamNumber = s.TeamNumber,
                Entered = s.AnswerEntered,
                EnteredMarker = !s.AnswerEntered ? "Not entered" : isBonus ? $"Bonus {s.Score}" : s.Answer,
                DoublePoints = s.DoublePoints,
                DoublePointsAvailable = s.DoublePointsAvailable,
                BonusScoreText = s.AnswerEntered ? s.Score.ToString() : string.Empty,
                BonusScore = s.AnswerEntered ? s.Score : 0,
                TotalScore = totals.GetValueOrDefault(s.TeamId)
            }).ToArray(),
            UtilityIsBonus = isBonus,
            PointValue = PointValue(round),
            UtilityCorrectAnswer = current == round ? Session!.CurrentQuestion!.Answer : string.Empty,
            MusicTrack = Player.CurrentTrack
        };
    }

    private void RunScoresCommand(string command, string payload)
    {
        if (command == "request_scores")
        {
            _scoresRound = payload;
            return;
        }

        // The window sends one JSON object, or an array of them for the save-all commands.
        var entries = payload.TrimStart().StartsWith('[')
            ? JsonSerializer.Deserialize<ScoreCommand[]>(payload, ScorePayloadOptions)!
            : [JsonSerializer.Deserialize<ScoreCommand>(payload, ScorePayloadOptions)!];
        foreach (var entry in entries)
        {
            _scoresRound = entry.Round;
            switch (command)
            {
                case "score_answer":
                    Scores.EnterStandardResult(entry.Round, entry.TeamId, entry.Answer == "Correct" ? PointValue(entry.Round) : 0, entry.Answer ?? string.Empty);
                    break;
                case "score_clear":
                    Scores.ClearResult(entry.Round, entry.TeamId);
                    break;
                case "score_double":
                    Scores.SetDoublePoints(entry.Round, entry.TeamId, entry.Enabled);
                    break;
                case "score_bonus_all":
                    Scores.SaveBonusResult(entry.Round, entry.TeamId, entry.BonusScore);
                    break;
                case "score_corrections_all":
                    Scores.AddScoreCorrection(entry.Round, entry.TeamId, entry.Adjustment);
                    break;
            }
        }
    }

    /// <summary>
    /// The point value of the game round that a score round such as "Round 2-3" belongs to.
    /// </summary>
    private static int PointValue(string round) => DrarinoGameSession.GetPointValue(int.Parse(round.Split(' ', '-')[1]));

    private sealed record ScoreCommand(string Round, string TeamId, string? Answer, bool Enabled, int BonusScore, int Adjustment);

    private void Stop()
    {
        DrarinoAudienceBridge.ShutdownIfConnected();
        Settings.Save();
        _app.Shutdown();
    }
}
