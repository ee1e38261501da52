/*
 * A WPF dialog where the host enters one round's results per team: correct or incorrect answers,
 * double points, bonus wagers and score corrections. Answer and double-points changes are sent as
 * JSON at once through the injected request delegate; bonus and correction values stay on the rows
 * until the bottom button sends them as one batch. Each returned HostState goes through Apply,
 * which refreshes the round list, rows, totals, labels and the bonus or standard mode. The
 * _applying flag keeps event handlers quiet while Apply rewrites bound controls. Closing is
 * cancelled while typed bonuses are unsaved, and the transport buttons use a separate audio
 * delegate.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace JalroRix;

internal sealed class ScoresEditorWindow : Window
{
    /// <summary>
    /// Called as (channel, command, payload); every score action here uses the "scores" channel,
    /// and the HostState it returns is passed to Apply.
    /// </summary>
    private readonly Func<string, string, string, Task<HostState>> _request;
    /// <summary>
    /// Takes a command name and a value; the transport buttons pass null as the value, Fade Options
    /// passes the serialized settings.
    /// </summary>
    private readonly Func<string, string, Task> _audioCommand;
    /// <summary>
    /// Shared by the standard and bonus grids, so both show the same row objects and a bonus typed
    /// in one is the row state the other sees.
    /// </summary>
    private readonly ObservableCollection<ScoreRow> _scores = [];
    /// <summary>
    /// Rebuilt from the score rows on every Apply; typed amounts survive only while the round stays
    /// the same.
    /// </summary>
    private readonly ObservableCollection<ScoreCorrectionRow> _corrections = [];
    /// <summary>
    /// A selection change here asks for that round's scores, except while Apply is setting the
    /// selection itself.
    /// </summary>
    private readonly ComboBox _round = new()
    {
        MinWidth = 255,
        Height = 44,
        FontSize = 18,
        FontWeight = FontWeights.SemiBold,
        HorizontalContentAlignment = HorizontalAlignment.Center,
        VerticalContentAlignment = VerticalAlignment.Center
    };
    /// <summary>
    /// Quick entry such as "12C"; disabled and cleared in bonus mode and on the correction tab.
    /// </summary>
    private readonly TextBox _rapid = new()
    {
        Width = 105,
        ToolTip = "Team number plus C or I, for example 12C"
    };
    private readonly TextBlock _summary = new() { FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Apply overwrites this with the state's error message or empty text, so local messages must
    /// be set after any Apply call.
    /// </summary>
    private readonly TextBlock _status = new() { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _entered = new();
    private readonly TextBlock _totalTeams = new();
    private readonly TextBlock _points = new();
    /// <summary>
    /// Right-aligned in the star column of the audio row, so it fills the space to the left of the
    /// buttons.
    /// </summary>
    private readonly TextBlock _masterTrack = new()
    {
        Text = "No track playing",
        FontWeight = FontWeights.SemiBold,
        HorizontalAlignment = HorizontalAlignment.Right,
        VerticalAlignment = VerticalAlignment.Center,
        TextAlignment = TextAlignment.Right
    };
    private readonly TabControl _tabs = new();
    private readonly TabItem _entryTab = new() { Header = "Answers" };
    private readonly DataGrid _standardGrid = new();
    private readonly DataGrid _bonusGrid = new();
    private readonly DataGrid _correctionGrid = new();
    /// <summary>
    /// Its label and click action depend on the active tab, bonus mode and whether bonuses are
    /// saved; see UpdateBottomText and BottomAsync.
    /// </summary>
    private readonly Button _bottom;
    private HostState _state;
    /// <summary>
    /// True only while Apply runs, so handlers can ignore control changes that come from refreshed
    /// state rather than from the user.
    /// </summary>
    private bool _applying;
    /// <summary>
    /// Blocks a second answer or double-points request while one is awaited; the batch saves in
    /// BottomAsync do not check it.
    /// </summary>
    private bool _commandInFlight;
    private bool _isBonus;
    /// <summary>
    /// Whether the current bonus entries count as saved; it decides the bottom label and whether
    /// closing is allowed.
    /// </summary>
    private bool _bonusSaved;
    /// <summary>
    /// Last round applied, compared with each new state to detect a round change.
    /// </summary>
    private string _selectedRound = string.Empty;
    /// <summary>
    /// Static, so a size chosen with Font−/Font+ carries over to later instances of this window in
    /// the same process.
    /// </summary>
    private static double SessionFontSize = 15;

    /// <summary>
    /// _bottom must exist before BuildLayout places it, the grids are configured once the layout
    /// exists, and Apply runs last to fill everything from the initial state.
    /// </summary>
    internal ScoresEditorWindow(HostState state, Func<string, string, string, Task<HostState>> request, Func<string, string, Task> audioCommand)
    {
        _state = state;
        _request = request;
        _audioCommand = audioCommand;
        Title = "Enter Results";
        Width = 1160;
        Height = 790;
        MinWidth = 980;
        MinHeight = 620;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brushes.White;
        FontSize = SessionFontSize;
        _bottom = DialogButton("Close", primary: true);
        _bottom.Click += async (_, _) => await BottomAsync();
        Content = BuildLayout();
        ConfigureScoreGrids();
        Closing += ScoresEditorWindow_Closing;
        Apply(state);
    }

    /// <summary>
    /// FindResource looks the style up through this window's resources and the application's; a
    /// missing key throws.
    /// </summary>
    private Button DialogButton(string text, bool primary) => new()
    {
        Content = text,
        Style = (Style)FindResource(primary ? "PrimaryDialogButton" : "RoundedButton")
    };

    /// <summary>
    /// Six rows from the top: audio controls, round header, status text, tabs (the only row that
    /// stretches), footer counts, bottom button.
    /// </summary>
    private Grid BuildLayout()
    {
        var root = new Grid { Margin = new Thickness(12) };
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        root.RowDefinitions.Add(new());
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });

        var audioRow = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        audioRow.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        var buttons = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch };
        buttons.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        // One star column for the track name, then six auto columns for the five transport buttons
        // and Fade Options.
        for (var i = 0; i < 6; i++) buttons.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        _masterTrack.Margin = new Thickness(0, 0, 10, 0);
        buttons.Children.Add(_masterTrack);
        // Starts after the track column; after the loop it is 6, the column used for Fade Options.
        var audioColumn = 1;
        foreach (var (label, command) in new[]
        {
            ("|◀", "music_previous"),
            ("▶", "music_play"),
            ("▶|", "music_next"),
            ("Ⅱ", "music_pause"),
            ("■", "music_stop")
        })
        {
            var button = DialogButton(label, primary: false);
            button.MinWidth = 62;
            // Each button is passed in so it can be disabled while its own command runs.
            button.Click += async (_, _) => await RunAudioAsync(command, button);
            Grid.SetColumn(button, audioColumn++);
            buttons.Children.Add(button);
        }
        var fadeOptions = DialogButton("Fade Options", primary: false);
        fadeOptions.MinWidth = 112;
        fadeOptions.Click += async (_, _) => await OpenFadeOptionsAsync();
        Grid.SetColumn(fadeOptions, audioColumn);
        buttons.Children.Add(fadeOptions);
        audioRow.Children.Add(buttons);
        root.Children.Add(audioRow);

        var headerGrid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        headerGrid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        headerGrid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        headerGrid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        headerGrid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        headerGrid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        headerGrid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        headerGrid.Children.Add(new TextBlock { Text = "Round", FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        // Changes made by Apply are filtered out inside RoundChangedAsync through _applying.
        _round.SelectionChanged += async (_, _) => await RoundChangedAsync();
        Grid.SetColumn(_round, 1);
        headerGrid.Children.Add(_round);
        _summary.Margin = new Thickness(14, 0, 10, 0);
        Grid.SetColumn(_summary, 2);
        headerGrid.Children.Add(_summary);
        var rapid = new StackPanel { Orientation = Orientation.Horizontal };
        rapid.Children.Add(new TextBlock { Text = "Quick", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        _rapid.Padding = new Thickness(7, 4, 7, 4);
        _rapid.KeyDown += async (_, e) => await RapidKeyDownAsync(e);
        rapid.Children.Add(_rapid);
        Grid.SetColumn(rapid, 3);
        headerGrid.Children.Add(rapid);
        var decreaseFont = DialogButton("Font−", primary: false);
        decreaseFont.Click += (_, _) => ChangeFont(-2);
        Grid.SetColumn(decreaseFont, 4);
        headerGrid.Children.Add(decreaseFont);
        var increaseFont = DialogButton("Font+", primary: false);
        increaseFont.Click += (_, _) => ChangeFont(2);
        Grid.SetColumn(increaseFont, 5);
        headerGrid.Children.Add(increaseFont);
        Grid.SetRow(headerGrid, 1);
        root.Children.Add(headerGrid);
        Grid.SetRow(_status, 2);
        root.Children.Add(_status);

        _entryTab.Content = BuildEntryPanel();
        var correctionTab = new TabItem { Header = "Bonus / Score Correction", Content = _correctionGrid };
        _tabs.Items.Add(_entryTab);
        _tabs.Items.Add(correctionTab);
        // Switching tabs changes whether quick entry is allowed and what the bottom button says.
        _tabs.SelectionChanged += (_, _) => UpdateModeControls();
        Grid.SetRow(_tabs, 3);
        root.Children.Add(_tabs);

        var footer = new Grid { Margin = new Thickness(6, 8, 6, 4) };
        footer.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        footer.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        footer.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        _entered.HorizontalAlignment = HorizontalAlignment.Left;
        _totalTeams.HorizontalAlignment = HorizontalAlignment.Center;
        _points.HorizontalAlignment = HorizontalAlignment.Right;
        footer.Children.Add(_entered);
        Grid.SetColumn(_totalTeams, 1);
        footer.Children.Add(_totalTeams);
        Grid.SetColumn(_points, 2);
        footer.Children.Add(_points);
        Grid.SetRow(footer, 4);
        root.Children.Add(footer);

        _bottom.Margin = new Thickness(0);
        Grid.SetRow(_bottom, 5);
        root.Children.Add(_bottom);
        return root;
    }

    /// <summary>
    /// Both grids sit in the same cell; Apply collapses whichever does not match the round's mode.
    /// </summary>
    private Grid BuildEntryPanel()
    {
        var panel = new Grid();
        panel.Children.Add(_standardGrid);
        panel.Children.Add(_bonusGrid);
        return panel;
    }

    /// <summary>
    /// The two entry grids share _scores; only the correction grid binds to _corrections.
    /// </summary>
    private void ConfigureScoreGrids()
    {
        ConfigureGridBase(_standardGrid, _scores);
        ConfigureGridBase(_bonusGrid, _scores);
        ConfigureGridBase(_correctionGrid, _corrections);

        _standardGrid.Columns.Add(TextColumn("Team", nameof(ScoreRow.TeamName), 3));
        _standardGrid.Columns.Add(TextColumn("Status", nameof(ScoreRow.EnteredMarker), 1.5, nameof(ScoreRow.EnteredMarkerBrush), true));
        _standardGrid.Columns.Add(TextColumn("Team #", nameof(ScoreRow.TeamNumber), .75));
        _standardGrid.Columns.Add(CreateAnswerButtonsColumn());
        _standardGrid.Columns.Add(CreateDoublePointsColumn());
        _standardGrid.Columns.Add(TextColumn("Total Score", nameof(ScoreRow.TotalScore), .9));

        _bonusGrid.Columns.Add(TextColumn("Team", nameof(ScoreRow.TeamName), 3));
        _bonusGrid.Columns.Add(TextColumn("Status", nameof(ScoreRow.EnteredMarker), 1.5, nameof(ScoreRow.EnteredMarkerBrush), true));
        _bonusGrid.Columns.Add(TextColumn("Team #", nameof(ScoreRow.TeamNumber), .75));
        _bonusGrid.Columns.Add(CreateBonusEntryColumn());
        _bonusGrid.Columns.Add(TextColumn("Total Score", nameof(ScoreRow.TotalScore), .9));
        _bonusGrid.Columns.Add(CreateWagerAllColumn("Correct Answer", correct: true));
        _bonusGrid.Columns.Add(CreateWagerAllColumn("Incorrect Answer", correct: false));

        _correctionGrid.Columns.Add(TextColumn("Team", nameof(ScoreCorrectionRow.TeamName), 2.7));
        _correctionGrid.Columns.Add(TextColumn("Status", nameof(ScoreCorrectionRow.CorrectionStatus), 1.5, nameof(ScoreCorrectionRow.CorrectionStatusBrush), true));
        _correctionGrid.Columns.Add(TextColumn("Team #", nameof(ScoreCorrectionRow.TeamNumber), .7));
        _correctionGrid.Columns.Add(TextColumn("Current Total", nameof(ScoreCorrectionRow.TotalScore), .9));
        _correctionGrid.Columns.Add(CreateCorrectionColumn());
        _correctionGrid.Columns.Add(TextColumn("New Total", nameof(ScoreCorrectionRow.CorrectedTotal), .9));
    }

    /// <summary>
    /// The grids are read-only, so all input goes through the template buttons, checkboxes and text
    /// boxes, never through cell editing.
    /// </summary>
    private static void ConfigureGridBase(DataGrid grid, System.Collections.IEnumerable source)
    {
        grid.ItemsSource = source;
        grid.Margin = new Thickness(0);
        // NaN lets each row size to its content, with 31 as the floor.
        grid.RowHeight = double.NaN;
        grid.MinRowHeight = 31;
        grid.CanUserResizeRows = false;
        grid.CanUserSortColumns = false;
        grid.IsReadOnly = true;
        grid.VerticalScrollBarVisibility = ScrollBarVisibility.Visible;
        grid.Resources[typeof(System.Windows.Controls.Primitives.ScrollBar)] = System.Windows.Application.Current.FindResource("WideScrollBar");
        grid.RowStyle = (Style)System.Windows.Application.Current.FindResource("ScoreGridRow");
        grid.CellStyle = (Style)System.Windows.Application.Current.FindResource("ScoreGridCell");
        // Any selection is cleared at once, so rows never stay highlighted or keep a current cell.
        grid.SelectionChanged += (_, _) =>
        {
            if (grid.SelectedItem is not null)
            {
                grid.SelectedItem = null;
                grid.CurrentCell = new DataGridCellInfo();
            }
        };
    }

    /// <summary>
    /// A star-width text column; the optional foreground binding names a brush property on the row,
    /// used for the status columns.
    /// </summary>
    private static DataGridTextColumn TextColumn(
        string header,
        string binding,
        double star,
        string? foregroundBinding = null,
        bool bold = false)
    {
        var style = new Style(typeof(TextBlock));
        style.Setters.Add(new Setter(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center));
        style.Setters.Add(new Setter(TextBlock.PaddingProperty, new Thickness(7, 3, 7, 3)));
        if (bold) style.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.Bold));
        if (foregroundBinding is not null)
            style.Setters.Add(new Setter(TextBlock.ForegroundProperty, new Binding(foregroundBinding)));

        return new DataGridTextColumn
        {
            Header = header,
            Binding = new Binding(binding),
            Width = new DataGridLength(star, DataGridLengthUnitType.Star),
            ElementStyle = style
        };
    }

    /// <summary>
    /// Correct and Incorrect send score_answer with their own label as the answer; Clear sends
    /// score_clear with an empty answer.
    /// </summary>
    private DataGridTemplateColumn CreateAnswerButtonsColumn()
    {
        var panel = new FrameworkElementFactory(typeof(StackPanel));
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        panel.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);

        foreach (var text in new[] { "Correct", "Incorrect" })
        {
            panel.AppendChild(CreateScoreButton(text, clear: false));
        }

        panel.AppendChild(CreateScoreButton("Clear", clear: true));
        return new DataGridTemplateColumn
        {
            Header = "Scoring",
            CellTemplate = new DataTemplate { VisualTree = panel },
            Width = new DataGridLength(3.1, DataGridLengthUnitType.Star)
        };
    }

    /// <summary>
    /// The two-way binding writes DoublePoints to the row as the box is clicked, then the click
    /// handler sends the new checked state to the host.
    /// </summary>
    private DataGridTemplateColumn CreateDoublePointsColumn()
    {
        var checkbox = new FrameworkElementFactory(typeof(CheckBox));
        checkbox.SetValue(ContentControl.ContentProperty, "Double");
        checkbox.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        checkbox.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        checkbox.SetBinding(CheckBox.IsCheckedProperty, new Binding(nameof(ScoreRow.DoublePoints))
        {
            Mode = BindingMode.TwoWay,
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
        });
        // The box can only be ticked on rows whose DoublePointsAvailable is true.
        checkbox.SetBinding(UIElement.IsEnabledProperty, new Binding(nameof(ScoreRow.DoublePointsAvailable)));
        checkbox.AddHandler(Button.ClickEvent, new RoutedEventHandler(async (sender, _) => await DoublePointsChangedAsync(sender)));
        return new DataGridTemplateColumn
        {
            Header = "Double Points",
            CellTemplate = new DataTemplate { VisualTree = checkbox },
            Width = 120
        };
    }

    /// <summary>
    /// All three buttons in a row bind to the same row brushes, so they share one colour scheme set
    /// by the host state.
    /// </summary>
    private FrameworkElementFactory CreateScoreButton(string text, bool clear)
    {
        var button = new FrameworkElementFactory(typeof(Button));
        button.SetValue(ContentControl.ContentProperty, text);
        button.SetValue(FrameworkElement.StyleProperty, FindResource("FlatScoreButton"));
        button.SetBinding(Control.BackgroundProperty, new Binding(nameof(ScoreRow.ScoreButtonBrush)));
        button.SetBinding(Control.ForegroundProperty, new Binding(nameof(ScoreRow.ScoreButtonForeground)));
        // The row comes from the clicked button's DataContext, since template-built buttons have
        // no direct reference to their row.
        button.AddHandler(Button.ClickEvent, new RoutedEventHandler(async (sender, _) =>
            await ScoreButtonAsync(sender, clear ? "score_clear" : "score_answer", clear ? string.Empty : text)));
        return button;
    }

    /// <summary>
    /// Text changes are parsed on every keystroke; Enter commits the value and moves focus to the
    /// next control.
    /// </summary>
    private DataGridTemplateColumn CreateBonusEntryColumn()
    {
        var panel = new FrameworkElementFactory(typeof(StackPanel));
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        panel.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        var box = EntryTextBox(nameof(ScoreRow.BonusScoreText));
        box.AddHandler(TextBox.TextChangedEvent, new TextChangedEventHandler(BonusEntryTextChanged));
        box.AddHandler(KeyDownEvent, new KeyEventHandler(EntryBoxKeyDown));
        panel.AppendChild(box);
        return new DataGridTemplateColumn
        {
            Header = "Bonus",
            CellTemplate = new DataTemplate { VisualTree = panel },
            Width = new DataGridLength(1.1, DataGridLengthUnitType.Star)
        };
    }

    /// <summary>
    /// Fills the row's bonus locally with the whole current total; nothing is sent until the bottom
    /// Save.
    /// </summary>
    private DataGridTemplateColumn CreateWagerAllColumn(string header, bool correct)
    {
        var button = new FrameworkElementFactory(typeof(Button));
        button.SetValue(ContentControl.ContentProperty, "Wager All");
        button.SetValue(FrameworkElement.StyleProperty, FindResource(correct ? "GreenScoreButton" : "RedScoreButton"));
        button.SetValue(ToolTipService.ToolTipProperty, correct ? "Wager all points (correct answer)" : "Wager all points (incorrect answer)");
        button.AddHandler(Button.ClickEvent, new RoutedEventHandler((sender, _) => WagerAll(sender, correct)));
        return new DataGridTemplateColumn
        {
            Header = header,
            CellTemplate = new DataTemplate { VisualTree = button },
            Width = new DataGridLength(1.3, DataGridLengthUnitType.Star)
        };
    }

    /// <summary>
    /// No text-changed handler here, so a correction only becomes ready when Enter is pressed in
    /// its box.
    /// </summary>
    private DataGridTemplateColumn CreateCorrectionColumn()
    {
        var box = EntryTextBox(nameof(ScoreCorrectionRow.CorrectionAmountText));
        box.AddHandler(KeyDownEvent, new KeyEventHandler(EntryBoxKeyDown));

        return new DataGridTemplateColumn
        {
            Header = "Adjustment",
            CellTemplate = new DataTemplate { VisualTree = box },
            Width = new DataGridLength(1.2, DataGridLengthUnitType.Star)
        };
    }

    /// <summary>
    /// The PropertyChanged trigger pushes each keystroke into the bound row property rather than
    /// waiting for focus loss.
    /// </summary>
    private static FrameworkElementFactory EntryTextBox(string binding)
    {
        var box = new FrameworkElementFactory(typeof(TextBox));
        box.SetValue(FrameworkElement.WidthProperty, 100d);
        box.SetValue(Control.PaddingProperty, new Thickness(7, 3, 7, 3));
        box.SetValue(FrameworkElement.MarginProperty, new Thickness(3, 1, 3, 1));
        box.SetValue(TextBox.TextAlignmentProperty, TextAlignment.Center);
        box.SetBinding(TextBox.TextProperty, new Binding(binding)
        {
            Mode = BindingMode.TwoWay,
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
        });
        return box;
    }

    /// <summary>
    /// The state is stored and the audio text updated even when the state carries no score rows; in
    /// that case only the status text changes before returning, and finally still clears _applying.
    /// </summary>
    private void Apply(HostState state)
    {
        _state = state;
        UpdateAudioState(state);
        _applying = true;
        try
        {
            _status.Text = state.ErrorMessage ?? string.Empty;
            if (state.ScoreRows is null) return;
            // Computed before _selectedRound is updated; for example, going from "R1" to "R2"
            // makes this true, so pending corrections are dropped and the bonus flag reset.
            var roundChanged = !string.Equals(_selectedRound, state.SelectedRound ?? string.Empty, StringComparison.Ordinal);
            _round.ItemsSource = state.Rounds ?? [];
            _round.SelectedItem = state.SelectedRound;
            UpdateRows(state.ScoreRows);
            UpdateCorrections(state.ScoreRows, preservePending: !roundChanged);
            if (roundChanged)
            {
                _selectedRound = state.SelectedRound ?? string.Empty;
                _bonusSaved = false;
            }
            _isBonus = state.UtilityIsBonus;
            _entryTab.Header = _isBonus ? "Bonus Scoring" : "Answers";
            _standardGrid.Visibility = _isBonus ? Visibility.Collapsed : Visibility.Visible;
            _bonusGrid.Visibility = _isBonus ? Visibility.Visible : Visibility.Collapsed;
            // Outside bonus mode nothing is pending; in bonus mode the entries count as saved once
            // every row reports Entered, and a round with no teams never qualifies.
            if (!_isBonus)
            {
                _bonusSaved = false;
            }
            else if (_scores.Count > 0 && _scores.All(x => x.Entered))
                _bonusSaved = true;
            // The standard summary shows the point value and the expected answer; the bonus
            // summary shows only the team count.
            _summary.Text = _isBonus
                ? $"Bonus scoring     Teams: {_scores.Count}"
                : $"{state.PointValue} points     Correct answer: {state.UtilityCorrectAnswer}     Teams: {_scores.Count}";
            _entered.Text = $"Results Entered {_scores.Count(x => x.Entered)}";
            _totalTeams.Text = $"Total Teams {_scores.Count}";
            _points.Text = $"Round point value: {state.PointValue}";
            // Runs inside the guarded block so the bottom label reflects the mode and flags set
            // just above.
            UpdateModeControls();
        }
        finally
        {
            _applying = false;
        }
    }

    /// <summary>
    /// Callable on its own so track changes can be shown without touching scores. MusicTrack wins;
    /// CurrentTrack is used only for "music" messages. A null track leaves the text unchanged,
    /// while an empty or blank one shows the idle text.
    /// </summary>
    internal void UpdateAudioState(HostState state)
    {
        var track = state.MusicTrack;
        if (track is null && string.Equals(state.MessageType, "music", StringComparison.OrdinalIgnoreCase))
            track = state.CurrentTrack;
        if (track is null)
            return;
        _masterTrack.Text = string.IsNullOrWhiteSpace(track) ? "No track playing" : track;
    }

    /// <summary>
    /// When the same team ids arrive in the same order, existing row objects are updated in place
    /// so bound controls stay attached; otherwise the list is replaced. Example: [a, b] then [a, b]
    /// updates in place, [a, b] then [b, a] rebuilds.
    /// </summary>
    private void UpdateRows(ScoreRow[] incoming)
    {
        if (_scores.Count != incoming.Length || !_scores.Select(x => x.TeamId).SequenceEqual(incoming.Select(x => x.TeamId)))
        {
            _scores.Clear();
            for (var i = 0; i < incoming.Length; i++)
            {
                incoming[i].DisplayIndex = i;
                _scores.Add(incoming[i]);
            }
            return;
        }

        for (var i = 0; i < incoming.Length; i++)
        {
            incoming[i].DisplayIndex = i;
            _scores[i].ApplyFrom(incoming[i]);
            _scores[i].DisplayIndex = i;
        }
    }

    private void UpdateCorrections(ScoreRow[] incoming, bool preservePending)
    {
        // Amounts are read from the old rows before the list is cleared; ToDictionary throws on a
        // repeated key, so team ids must be unique.
        var pending = preservePending
            ? _corrections.ToDictionary(x => x.TeamId, x => x.CorrectionAmount)
            : new Dictionary<string, int>();
        _corrections.Clear();
        for (var i = 0; i < incoming.Length; i++)
        {
            var row = incoming[i];
            // Teams without a pending amount, including newly listed ones, start at 0.
            var amount = pending.GetValueOrDefault(row.TeamId);
            _corrections.Add(new ScoreCorrectionRow
            {
                TeamId = row.TeamId,
                TeamNumber = row.TeamNumber,
                TeamName = row.TeamName,
                TotalScore = row.TotalScore,
                WordBonusApplied = row.WordBonusApplied,
                CorrectionAmount = amount,
                CorrectionReady = amount != 0,
                DisplayIndex = i
            });
        }
    }

    private async Task ScoreButtonAsync(object sender, string command, string answer)
    {
        if (sender is not Button { DataContext: ScoreRow row } button) return;
        await RunScoreAsync(command, row, answer, button);
    }

    /// <summary>
    /// The payload always carries the row's current bonus and double-points values along with the
    /// answer, e.g.
    /// {"round":"R1","teamId":"t7","answer":"Correct","bonusScore":0,"doublePoints":false}.
    /// </summary>
    private async Task RunScoreAsync(string command, ScoreRow row, string answer = "", Button? source = null)
    {
        // A second request while one is awaited is ignored without any message.
        if (_commandInFlight) return;
        _commandInFlight = true;
        if (source is not null) source.IsEnabled = false;
        try
        {
            var payload = JsonSerializer.Serialize(new
            {
                round = _round.SelectedItem?.ToString() ?? string.Empty,
                teamId = row.TeamId,
                answer,
                bonusScore = row.BonusScore,
                doublePoints = row.DoublePoints
            });
            Apply(await _request("scores", command, payload));
        }
        finally
        {
            if (source is not null) source.IsEnabled = true;
            _commandInFlight = false;
        }
    }

    private async Task DoublePointsChangedAsync(object sender)
    {
        // Skipped while Apply is refreshing bound values, so a refresh that changes a box does not
        // echo a command back to the host.
        if (_applying || _commandInFlight || sender is not CheckBox { DataContext: ScoreRow row } box) return;
        var enabled = box.IsChecked == true;
        _commandInFlight = true;
        try
        {
            var payload = JsonSerializer.Serialize(new
            {
                round = _round.SelectedItem?.ToString() ?? string.Empty,
                teamId = row.TeamId,
                enabled
            });
            Apply(await _request("scores", "score_double", payload));
        }
        finally
        {
            _commandInFlight = false;
        }
    }

    /// <summary>
    /// A total below 1 cannot be wagered. A row that already has a ready bonus asks before
    /// overwriting, defaulting to No. Example: total 40 gives +40 when correct and −40 when
    /// incorrect.
    /// </summary>
    private void WagerAll(object sender, bool correct)
    {
        if (sender is not Button { DataContext: ScoreRow row }) return;
        if (row.TotalScore < 1)
        {
            MessageBox.Show(this, "Team does not have any points to wager!", "Drarino", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (row.BonusReady && MessageBox.Show(this, "Wager Bonus already calculated for this team. Overwrite bonus?", "Confirm Bonus", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        row.BonusScore = correct ? row.TotalScore : -row.TotalScore;
        row.BonusReady = true;
        // A new wager makes the batch unsaved, so the bottom button returns to Save.
        _bonusSaved = false;
        UpdateBottomText();
    }

    /// <summary>
    /// Blank text clears the bonus, an integer is clamped to −9999..9999 (for example "12000"
    /// becomes 9999), and other text keeps the old BonusScore but marks it not ready. Only a valid
    /// number marks the batch unsaved.
    /// </summary>
    private void BonusEntryTextChanged(object sender, TextChangedEventArgs e)
    {
        if (_applying || sender is not TextBox { DataContext: ScoreRow row } box) return;
        var text = box.Text.Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            row.BonusScore = 0;
            row.BonusReady = false;
        }
        else if (int.TryParse(text, out var score))
        {
            row.BonusScore = Math.Clamp(score, -9999, 9999);
            row.BonusReady = true;
            _bonusSaved = false;
        }
        else
        {
            row.BonusReady = false;
        }
        UpdateBottomText();
    }

    /// <summary>
    /// Enter is handled here so the key goes no further. Score rows get the same parsing and clamp
    /// as typing; correction rows are ready only for a nonzero integer, so "0" or "abc" leaves them
    /// out of the next save.
    /// </summary>
    private void EntryBoxKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || sender is not TextBox box) return;
        e.Handled = true;
        if (box.DataContext is ScoreRow row)
        {
            // Pushes the box text into the row before the row values are read below.
            box.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            var committed = int.TryParse(box.Text.Trim(), out var score);
            if (committed)
                row.BonusScore = Math.Clamp(score, -9999, 9999);
            row.BonusReady = committed;
            if (row.BonusReady) _bonusSaved = false;
        }
        else if (box.DataContext is ScoreCorrectionRow correction)
        {
            correction.CorrectionReady = int.TryParse(box.Text, out var amount) && amount != 0;
        }
        UpdateBottomText();
        // Moves to the next control so teams can be entered one after another with Enter.
        box.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
    }

    private async Task RapidKeyDownAsync(KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        var raw = _rapid.Text.Trim().Replace(" ", string.Empty).ToUpperInvariant();
        if (raw.Length < 2 || !"CI".Contains(raw[^1]) || !int.TryParse(raw[..^1], out var number))
        {
            _status.Text = "Use team number plus C or I, for example 12C.";
            return;
        }
        // Matches the first row with that team number; the answer is then sent exactly as if the
        // Correct or Incorrect button had been clicked.
        var row = _scores.FirstOrDefault(x => x.TeamNumber == number);
        if (row is null)
        {
            _status.Text = $"Team #{number} is not in this round.";
            return;
        }
        await RunScoreAsync("score_answer", row, raw[^1] == 'C' ? "Correct" : "Incorrect");
        _rapid.Clear();
        _rapid.Focus();
    }

    private async Task RoundChangedAsync()
    {
        if (_applying || _round.SelectedItem is null) return;
        // For this command the payload is the round name itself, not a JSON object.
        Apply(await _request("scores", "request_scores", _round.SelectedItem.ToString() ?? string.Empty));
    }

    private async Task RunAudioAsync(string command, Button button)
    {
        button.IsEnabled = false;
        // Transport commands take no value, so null is passed; the button stays disabled until the
        // command completes or fails.
        try { await _audioCommand(command, null!); }
        finally { button.IsEnabled = true; }
    }

    /// <summary>
    /// A null result means the dialog was cancelled; otherwise the settings are stored before being
    /// sent to the audio side.
    /// </summary>
    private async Task OpenFadeOptionsAsync()
    {
        var current = MusicFadeOptionsState.LoadCurrent();
        var updated = MusicFadeOptionsDialog.Show(this, current);
        if (updated is null) return;
        updated.SaveCurrent();
        await _audioCommand("music_fade_options", updated.ToCommandValue());
    }

    /// <summary>
    /// Index 1 is the "Bonus / Score Correction" tab added second in BuildLayout.
    /// </summary>
    private bool CorrectionsActive => _tabs.SelectedIndex == 1;

    /// <summary>
    /// On the correction tab, ready adjustments are sent as one array or the window closes when
    /// none are ready. On the entry tab, it closes unless unsaved bonuses exist, which are then
    /// sent as one batch.
    /// </summary>
    private async Task BottomAsync()
    {
        if (CorrectionsActive)
        {
            var pending = _corrections.Where(x => x.CorrectionReady).ToArray();
            if (pending.Length == 0)
            {
                Close();
                return;
            }

            var round = _round.SelectedItem?.ToString() ?? string.Empty;
            var adjustments = JsonSerializer.Serialize(pending.Select(x => new
            {
                round,
                teamId = x.TeamId,
                adjustment = x.CorrectionAmount
            }).ToArray());
            var result = await _request("scores", "score_corrections_all", adjustments);
            var saved = string.IsNullOrWhiteSpace(result.ErrorMessage);
            // Amounts are zeroed before Apply because UpdateCorrections carries amounts over from
            // these rows for the same round; without this, saved adjustments would reappear as
            // pending.
            if (saved)
            {
                foreach (var row in _corrections)
                {
                    row.CorrectionAmount = 0;
                    row.CorrectionReady = false;
                }
            }
            Apply(result);
            // Set after Apply, which would otherwise overwrite it; for example, two ready rows
            // give "2 score adjustments saved."
            _status.Text = saved
                ? $"{pending.Length} score adjustment{(pending.Length == 1 ? string.Empty : "s")} saved."
                : result.ErrorMessage;
            UpdateBottomText();
            return;
        }

        // Nothing to save outside bonus mode or once bonuses are saved, so the button acts as
        // Close.
        if (!_isBonus || _bonusSaved)
        {
            Close();
            return;
        }

        // Only rows marked ready are sent; each entry carries the round name and the clamped
        // score.
        var bonuses = _scores
            .Where(x => x.BonusReady)
            .Select(x => new
            {
                round = _round.SelectedItem?.ToString() ?? string.Empty,
                teamId = x.TeamId,
                bonusScore = x.BonusScore
            })
            .ToArray();
        if (bonuses.Length == 0)
        {
            _status.Text = "Enter at least one bonus score before saving.";
            return;
        }
        var response = await _request(
            "scores",
            "score_bonus_all",
            JsonSerializer.Serialize(bonuses));
        var bonusSaved = string.IsNullOrWhiteSpace(response.ErrorMessage);
        // Set before Apply so the label it computes reflects this result, and again afterwards
        // because Apply may reset the flag on a round change or set it when every row is entered.
        _bonusSaved = bonusSaved;
        Apply(response);
        _bonusSaved = bonusSaved;
        UpdateBottomText();
    }

    /// <summary>
    /// Quick entry only works for answers, not bonuses or corrections, and clearing the box keeps
    /// half-typed text from being sent later.
    /// </summary>
    private void UpdateModeControls()
    {
        _rapid.IsEnabled = !_isBonus && !CorrectionsActive;
        if (!_rapid.IsEnabled) _rapid.Clear();
        UpdateBottomText();
    }

    /// <summary>
    /// Cancels closing only in bonus mode with unsaved, ready bonus values. Close calls from
    /// BottomAsync pass through here too, so leaving from the correction tab is also blocked while
    /// such bonuses exist.
    /// </summary>
    private void ScoresEditorWindow_Closing(object? sender, CancelEventArgs e)
    {
        if (!_isBonus || _bonusSaved || !_scores.Any(row => row.BonusReady))
        {
            return;
        }
        e.Cancel = true;
        _status.Text = "Bonus points entered but not saved!";
        MessageBox.Show(this, "Bonus points entered but not saved!", "Drarino", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// Correction tab with ready rows gives "Save Adjustments", otherwise "Close"; on the entry tab
    /// it reads "Save" only in bonus mode while unsaved, matching the branches in BottomAsync.
    /// </summary>
    private void UpdateBottomText()
    {
        _bottom.Content = CorrectionsActive && _corrections.Any(x => x.CorrectionReady)
            ? "Save Adjustments"
            : CorrectionsActive || !_isBonus || _bonusSaved ? "Close" : "Save";
    }

    private void ChangeFont(double amount)
    {
        // Clamped to 14..34; from 15, one decrease gives 14 (13 clamped), and increases run 17,
        // 19, … 33, then stop at 34.
        SessionFontSize = Math.Clamp(SessionFontSize + amount, 14, 34);
        FontSize = SessionFontSize;
        // The grids get the size directly as well as through the window's FontSize.
        _standardGrid.FontSize = _bonusGrid.FontSize = _correctionGrid.FontSize = SessionFontSize;
    }
}
