/*
 * Builds the host's window in code: the night's details, the file choices, the game controls, the
 * loaded question and the action buttons. Every button sends its work through Run, which clears
 * the status line, catches the data layer's errors into it, refreshes Recover Game's state and
 * redraws the question panel from the controller's session. Game steps go to the session the
 * controller keeps, score work goes to the controller's score database and modal editor windows,
 * and what the audience sees goes out as AudienceMessage objects through DrarinoAudienceBridge.
 * Buttons that need the session end in the status line's message until a question set is opened.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Drarino.Audience;
using Drarino.Data;
using JalroRix;
using Microsoft.Win32;

namespace Drarino;

/// <summary>
/// The host's main window: the night's details, the question set, the game's controls, the loaded
/// question, and a status line that shows what went wrong.
/// </summary>
internal sealed class DrarinoMainWindow : Window
{
    private readonly DrarinoController _controller;
    /// <summary>
    /// Built by static helpers so they can be created in field initializers; the two recovery boxes
    /// start at round 1, question 1 and are 60 wide.
    /// </summary>
    private readonly TextBox _host = Box(), _event = Box(), _venue = Box(), _recoverRound = Box("1", 60), _recoverQuestion = Box("1", 60);
    private readonly TextBlock _questionSetPath = PathText(), _musicFolder = PathText();
    /// <summary>
    /// Offers 4, 5 or 6 rounds and starts on 4, so SelectedItem is never null and StartGame's int
    /// cast holds.
    /// </summary>
    private readonly ComboBox _rounds = new() { ItemsSource = new[] { 4, 5, 6 }, SelectedIndex = 0, Width = 70, VerticalContentAlignment = VerticalAlignment.Center };
    private readonly TextBlock _roundLabel = new() { FontSize = 22, FontWeight = FontWeights.SemiBold };
    private readonly TextBlock _category = Detail(), _question = Detail(), _answer = Detail(), _notes = Detail(), _image = Detail();
    private readonly TextBlock _status = new() { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    /// <summary>
    /// Assigned in the constructor and not in an initializer, because DialogButton needs the
    /// instance for FindResource.
    /// </summary>
    private readonly Button _recover;

    internal DrarinoMainWindow(DrarinoController controller)
    {
        _controller = controller;
        Title = "Drarino"; Width = 1000; Height = 720; MinWidth = 860; MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterScreen; Background = Brushes.White; FontSize = 16;
        // Must exist before Run is first called at the end of the constructor, since Run sets its
        // IsEnabled.
        _recover = DialogButton("Recover Game", false, () => StartGame(recover: true));
        var root = new StackPanel { Margin = new Thickness(16) };

        var details = Row(root);
        AddLabelled(details, "Host", _host); AddLabelled(details, "Event", _event); AddLabelled(details, "Venue", _venue);
        // The saved values are filled in before the handlers below are attached, so loading them
        // writes nothing back.
        _host.Text = controller.Settings.Host; _event.Text = controller.Settings.Event; _venue.Text = controller.Settings.Venue;
        // Each edit stores the trimmed text in the settings at once; the controller saves them
        // when this window closes, and the teams window's EventVenueReady depends on all three.
        _host.TextChanged += (_, _) => controller.Settings.Host = _host.Text.Trim();
        _event.TextChanged += (_, _) => controller.Settings.Event = _event.Text.Trim();
        _venue.TextChanged += (_, _) => controller.Settings.Venue = _venue.Text.Trim();

        var questionSet = Row(root);
        questionSet.Children.Add(Label("Question set"));
        _questionSetPath.Text = controller.Settings.QuestionSetPath;
        questionSet.Children.Add(_questionSetPath);
        questionSet.Children.Add(DialogButton("Open…", false, OpenQuestionSet));
        questionSet.Children.Add(DialogButton("Check Questions", false, CheckQuestions));

        var music = Row(root);
        music.Children.Add(Label("Music folder"));
        _musicFolder.Text = controller.Settings.MusicFolder;
        music.Children.Add(_musicFolder);
        music.Children.Add(DialogButton("Choose…", false, ChooseMusicFolder));

        var game = Row(root);
        AddLabelled(game, "Rounds", _rounds);
        game.Children.Add(DialogButton("Start Game", true, () => StartGame(recover: false)));
        AddLabelled(game, "   Round", _recoverRound); AddLabelled(game, "Question", _recoverQuestion);
        game.Children.Add(_recover);

        var question = new StackPanel { Margin = new Thickness(0, 14, 0, 14) };
        question.Children.Add(_roundLabel);
        // Each detail becomes a labelled line; the TextBlocks stay fields so Run can refill them.
        foreach (var (label, text) in new[] { ("Category", _category), ("Question", _question), ("Answer", _answer), ("Notes", _notes), ("Image", _image) })
        {
            var line = Row(question);
            line.Children.Add(Label(label));
            line.Children.Add(text);
        }
        root.Children.Add(new Border { Child = question, BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(0, 1, 0, 1) });

        var actions = Row(root);
        // The teams editor is modal and sends its requests to the controller's handler, which
        // answers with the whole teams state.
        actions.Children.Add(DialogButton("Teams", false, () => new TeamsEditorWindow(_controller.TeamsState(), _controller.HandleRequestAsync) { Owner = this }.ShowDialog()));
        // Session throws when no question set is open, and Run turns that into the status line's
        // message.
        actions.Children.Add(DialogButton("Load Question", true, () => Session.LoadQuestion()));
        actions.Children.Add(DialogButton("Show Question", false, ShowQuestion));
        actions.Children.Add(DialogButton("Enter Scores", false, EnterScores));
        actions.Children.Add(DialogButton("Show Answer", false, ShowAnswer));
        actions.Children.Add(DialogButton("Scoreboard", false, ShowScoreboard));
        actions.Children.Add(DialogButton("Export Results", false, ExportResults));
        root.Children.Add(_status);
        Content = root;
        // An empty action gives Run's first pass: Recover Game's state from the score database and
        // the empty question panel.
        Run(() => { });
    }

    /// <summary>
    /// Re-read at each use, so opening another question set takes effect at once.
    /// </summary>
    private DrarinoGameSession Session => _controller.Session ?? throw new InvalidOperationException("Open a question set first.");
    private IntPtr Handle => new WindowInteropHelper(this).Handle;

    private static TextBox Box(string text = "", double width = 180) => new() { Text = text, Width = width, Padding = new Thickness(6, 4, 6, 4), Margin = new Thickness(0, 0, 12, 0), VerticalContentAlignment = VerticalAlignment.Center };
    private static TextBlock PathText() => new() { Width = 480, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
    private static TextBlock Detail() => new() { TextWrapping = TextWrapping.Wrap, MaxWidth = 820 };
    private static TextBlock Label(string text) => new() { Text = text, Width = 110, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
    private static StackPanel Row(Panel parent)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
        parent.Children.Add(row);
        return row;
    }

    private static void AddLabelled(Panel row, string label, UIElement control)
    {
        row.Children.Add(new TextBlock { Text = label, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        row.Children.Add(control);
    }

    /// <summary>
    /// Primary buttons get the PrimaryDialogButton style and the others RoundedButton; FindResource
    /// throws if neither this window nor the application defines the key.
    /// </summary>
    private Button DialogButton(string text, bool primary, Action action)
    {
        var button = new Button { Content = text, Style = (Style)FindResource(primary ? "PrimaryDialogButton" : "RoundedButton") };
        button.Click += (_, _) => Run(action);
        return button;
    }

    /// <summary>
    /// Runs one button's work. An error from the session, the databases or the files shows in the
    /// status line. Recover Game is refreshed after work that succeeds, the loaded question either
    /// way.
    /// </summary>
    private void Run(Action action)
    {
        // Cleared first so an old error does not stay beside a later success.
        _status.Text = string.Empty;
        // Only the four exception types below are caught; any other leaves the click handler and
        // skips the panel refresh that follows.
        try
        {
            action();
            _recover.IsEnabled = _controller.Scores.HasRecoverableGame();
        }
        catch (Exception e) when (e is InvalidOperationException or ArgumentException or IOException or DbException)
        {
            _status.Text = e.Message;
        }

        // No session and no current question both give the No question loaded label and blank
        // fields; session! holds because a current question implies a session.
        var session = _controller.Session;
        var current = session?.CurrentQuestion;
        _roundLabel.Text = current is null ? "No question loaded" : session!.RoundLabel;
        _category.Text = current?.Category ?? string.Empty;
        _question.Text = current?.Question ?? string.Empty;
        _answer.Text = current?.Answer ?? string.Empty;
        _notes.Text = current?.Notes ?? string.Empty;
        _image.Text = current?.ImageName ?? string.Empty;
    }

    private void OpenQuestionSet()
    {
        var dialog = new OpenFileDialog { Title = "Open a question set", Filter = "Question sets (*.db)|*.db|All files (*.*)|*.*" };
        if (dialog.ShowDialog(this) != true) return;
        // The controller stores the path and replaces the session; the settings are saved right
        // away, and the path label changes only if nothing threw before it.
        _controller.OpenQuestionSet(dialog.FileName);
        _controller.Settings.Save();
        _questionSetPath.Text = dialog.FileName;
    }

    private void ChooseMusicFolder()
    {
        var dialog = new OpenFolderDialog { Title = "Choose the music folder" };
        if (dialog.ShowDialog(this) != true) return;
        _controller.Settings.MusicFolder = dialog.FolderName;
        _controller.Settings.Save();
        // SetFolder closes any playing track and starts the new list at its first file, so
        // choosing a folder stops the music.
        _controller.Player.SetFolder(dialog.FolderName);
        _musicFolder.Text = dialog.FolderName;
    }

    private void CheckQuestions()
    {
        // Without an open question set this throws, and Run shows the message.
        var questionSet = _controller.QuestionSet ?? throw new InvalidOperationException("Open a question set first.");
        new ValidationResultsWindow("Question set check", questionSet.GetLegacyValidationIssues().ToArray()) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Start Game begins a new game and its score rounds; Recover Game goes on from the round and
    /// question given, keeping the results so far.
    /// </summary>
    private void StartGame(bool recover)
    {
        var rounds = (int)_rounds.SelectedItem;
        // ParseNumber turns text that is not a number into 0, and that 0 is what Recover receives.
        var validation = recover
            ? Session.Recover(rounds, ParseNumber(_recoverRound.Text), ParseNumber(_recoverQuestion.Text))
            : Session.Start(rounds);
        if (!validation.IsValid)
        {
            // A game the set can't run shows its issues and returns before any score rounds are
            // created.
            new ValidationResultsWindow("The question set can't run this game:", validation.Issues.ToArray()) { Owner = this }.ShowDialog();
            return;
        }
        // Only a new game creates score rounds; recovery creates none.
        if (!recover) _controller.Scores.CreateGameRounds(rounds);
    }

    private void ShowQuestion()
    {
        // The audience display is prepared first; if that fails, its message goes to the status
        // line and Session.ShowQuestion is never called.
        if (!DrarinoAudienceBridge.TryPrepareQuestionDisplay(Handle, out var errorMessage))
        {
            _status.Text = errorMessage;
            return;
        }
        Session.ShowQuestion();
        Send(QuestionMessage("question", withAnswer: false));
    }

    /// <summary>
    /// Opens the results window on the loaded question's round (question 1 of the round before its
    /// first question). Closing it while the question is shown lets Show Answer follow.
    /// </summary>
    private void EnterScores()
    {
        // Read once, so the checks before and after the modal results window use the same session.
        var session = Session;
        if (session.SelectedRounds == 0) throw new InvalidOperationException("Start or recover a game before entering scores.");
        // Math.Max covers a round with no question loaded yet: round 2 with QuestionInRound 0
        // opens Round 2-1, and question 5 gives Round 2-Bonus.
        _controller.ShowScores(DrarinoController.RoundName(session.Round, Math.Max(1, session.QuestionInRound)));
        // ShowScores returns only when the results window closes, so the phase is checked
        // afterwards; in any other phase the session is not moved on.
        if (session.Phase == DrarinoGamePhase.QuestionShown) session.EnterScores();
    }

    private void ShowAnswer()
    {
        // The session's step comes first; if it throws, nothing is sent.
        Session.ShowAnswer();
        Send(QuestionMessage("answer", withAnswer: true));
    }

    private AudienceMessage QuestionMessage(string state, bool withAnswer)
    {
        // Both callers reach this only after the session's ShowQuestion or ShowAnswer returned,
        // and they rely on a question being loaded.
        var question = Session.CurrentQuestion!;
        // Images are looked up beside the question set: a set at D:\Quiz\set.db with ImageName
        // a.png gives D:\Quiz\a.png, and an empty ImageName sends no path.
        var folder = Path.GetDirectoryName(_controller.Settings.QuestionSetPath) ?? string.Empty;
        return new AudienceMessage
        {
            Command = "show",
            State = state,
            RoundInfo = Session.RoundLabel,
            Category = question.Category,
            Question = question.Question,
            CorrectAnswer = withAnswer ? question.Answer : null,
            ImagePath = question.ImageName.Length == 0 ? null : Path.Combine(folder, question.ImageName)
        };
    }

    private void ShowScoreboard()
    {
        // The event's name becomes the title, and each standing's PreviousRank, 999 when none was
        // stored, goes along for the audience screen's arrows.
        var standings = _controller.Scores.GetStandings(updateLastScore: true);
        Send(new AudienceMessage
        {
            Command = "show",
            State = "scoreboard",
            ScoreboardTitle = _controller.Settings.Event,
            Teams = standings.Select(s => new AudienceTeam { Name = s.TeamName, Score = s.Total, Rank = s.Rank, PreviousRank = s.PreviousRank }).ToArray()
        });
    }

    private void Send(AudienceMessage message)
    {
        // Failure comes back as false and not as an exception, so this message is set after Run
        // cleared the line and it stays.
        if (!DrarinoAudienceBridge.Send(message, Handle))
            _status.Text = "The audience display could not be reached.";
    }

    private void ExportResults()
    {
        // Cancelling writes nothing; a chosen file that exists is overwritten.
        var dialog = new SaveFileDialog { Title = "Export results", Filter = "CSV files (*.csv)|*.csv", FileName = "Results.csv" };
        if (dialog.ShowDialog(this) != true) return;
        // The header's five columns follow the order of each row's fields; only the team name can
        // need quoting, because the others are integers.
        var lines = new List<string> { "Team Name,Team Number,Players,Total,League Number" };
        lines.AddRange(_controller.Scores.GetLegacyResultExportRows()
            .Select(r => string.Join(",", CsvField(r.TeamName), r.TeamNumber, r.Players, r.Total, r.LeagueNumber)));
        // An IOException while writing, such as a file held open elsewhere, lands in the status
        // line through Run.
        File.WriteAllLines(dialog.FileName, lines);
    }

    /// <summary>
    /// A field with a comma or a quote is quoted, its quotes doubled.
    /// </summary>
    private static string CsvField(string value) =>
        value.Contains(',') || value.Contains('"') ? $"\"{value.Replace("\"", "\"\"")}\"" : value;

    /// <summary>
    /// Blank or non-numeric text gives 0; " 3 " gives 3 after trimming.
    /// </summary>
    private static int ParseNumber(string text) => int.TryParse(text.Trim(), out var value) ? value : 0;
}
