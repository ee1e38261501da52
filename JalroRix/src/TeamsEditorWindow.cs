/*
 * Builds a WPF dialog for entering a game's teams. It has a form for name, number, players, league
 * and hide; a grid of current teams; and a footer with totals and a status line. Every change is
 * sent through the injected request delegate as a command with a string payload, and the HostState
 * it returns goes to Apply, which rebuilds rows, saved names, status and totals. Form and grid are
 * linked by _selectedId: picking a row fills the form, and Apply reselects that id after each
 * refresh.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace JalroRix;

internal sealed class TeamsEditorWindow : Window
{
    /// <summary>
    /// Called with the area "teams", a command name and a payload string, and returns the new
    /// HostState; every change in this window goes through it instead of editing the collections
    /// directly.
    /// </summary>
    private readonly Func<string, string, string, Task<HostState>> _request;
    private readonly ObservableCollection<TeamRow> _teams = new();
    private readonly ObservableCollection<string> _teamNames = new();
    private readonly DataGrid _grid = new();
    /// <summary>
    /// Editable so a name that is not in the saved list can be typed; text search is off so typing
    /// is not auto-completed to a saved name.
    /// </summary>
    private readonly ComboBox _name = new() { IsEditable = true, IsTextSearchEnabled = false };
    private readonly TextBox _number = NumericBox("1", 105), _players = NumericBox("0", 105), _league = NumericBox("0", 90);
    private readonly CheckBox _hidden = new() { Content = "Hide", VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _status = new() { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap }, _totals = new();
    /// <summary>
    /// Latest state from the host, read for EventVenueReady and NextTeamNumber between refreshes.
    /// </summary>
    private HostState _state;
    /// <summary>
    /// Id of the team being edited; empty means the form describes a new team, and that empty id is
    /// what an add sends.
    /// </summary>
    private string _selectedId = string.Empty;

    internal TeamsEditorWindow(HostState state, Func<string, string, string, Task<HostState>> request)
    {
        _state = state; _request = request;
        Title = "Teams Entry"; Width = 1220; Height = 760; MinWidth = 1100; MinHeight = 580;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; Background = Brushes.White;
        FontSize = SessionFontSize;
        ConfigureGrid();
        var root = new Grid { Margin = new Thickness(14) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var header = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(new TextBlock { Text = "Add, update, or remove teams for this game.", FontSize = 17, Foreground = Brushes.DimGray, VerticalAlignment = VerticalAlignment.Center });
        var font = new StackPanel { Orientation = Orientation.Horizontal };
        var smaller = DialogButton("Font−", false); smaller.Click += (_, _) => ChangeFont(-2);
        var larger = DialogButton("Font+", false); larger.Click += (_, _) => ChangeFont(2);
        font.Children.Add(smaller); font.Children.Add(larger);
        Grid.SetColumn(font, 1); header.Children.Add(font);
        root.Children.Add(header);
        var form = BuildForm(); Grid.SetRow(form, 1); root.Children.Add(form);
        Grid.SetRow(_grid, 2); root.Children.Add(_grid);
        var footer = new Grid { Margin = new Thickness(0, 8, 0, 4) };
        footer.ColumnDefinitions.Add(new ColumnDefinition()); footer.ColumnDefinitions.Add(new ColumnDefinition());
        footer.Children.Add(_totals); Grid.SetColumn(_status, 1); footer.Children.Add(_status);
        Grid.SetRow(footer, 3); root.Children.Add(footer);
        var close = DialogButton("Close", true); close.IsCancel = true; close.Margin = new Thickness(0, 4, 0, 0); Grid.SetRow(close, 4); root.Children.Add(close);
        Content = root;
        Apply(state);
    }

    private static TextBox NumericBox(string text, double width = 105) => new() { Text = text, Width = width, Padding = new Thickness(8, 5, 8, 5), VerticalContentAlignment = VerticalAlignment.Center };
    /// <summary>
    /// The named styles are looked up with FindResource, which throws if they are not in the
    /// window's or application's resources.
    /// </summary>
    private Button DialogButton(string text, bool primary) => new() { Content = text, Style = (Style)FindResource(primary ? "PrimaryDialogButton" : "RoundedButton") };

    private Grid BuildForm()
    {
        Grid g = new() { Margin = new Thickness(0, 0, 0, 10) };
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid row = new();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(118) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(104) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(118) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        AddField(row, 0, "Team Name", BuildNameSelector()); AddField(row, 1, "Team Number", _number); AddField(row, 2, "Players", _players); AddField(row, 3, "League Number", _league); AddField(row, 4, "Hide Score", _hidden);
        g.Children.Add(row);
        StackPanel buttons = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        var add = DialogButton("Add", true); add.Click += async (_, _) => await SaveTeamAsync("team_add");
        var update = DialogButton("Update", false); update.Click += async (_, _) => await SaveTeamAsync("team_update");
        var clear = DialogButton("Clear", false); clear.Click += (_, _) => ClearForm();
        var delete = new Button { Content = "Delete", Style = (Style)FindResource("DangerDialogButton") };
        delete.Click += async (_, _) => await SaveTeamAsync("team_delete");
        buttons.Children.Add(add); buttons.Children.Add(update); buttons.Children.Add(clear); buttons.Children.Add(delete);
        Grid.SetRow(buttons, 1); g.Children.Add(buttons);
        return g;
    }

    private Grid BuildNameSelector()
    {
        Grid grid = new();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _name.ItemsSource = _teamNames; _name.Padding = new Thickness(8, 5, 8, 5);

        Button add = DialogButton("+", false);
        add.Width = add.MinWidth = 52; add.Height = add.MinHeight = 42;
        add.FontSize = 22; add.Padding = new Thickness(0); add.HorizontalContentAlignment = HorizontalAlignment.Center;
        add.VerticalContentAlignment = VerticalAlignment.Center;
        add.ToolTip = "Add a team name to the saved list";
        add.Click += async (_, _) => await LibraryAddAsync();

        Button remove = DialogButton("−", false);
        remove.Width = remove.MinWidth = 52; remove.Height = remove.MinHeight = 42;
        remove.FontSize = 22; remove.Padding = new Thickness(0); remove.HorizontalContentAlignment = HorizontalAlignment.Center;
        remove.VerticalContentAlignment = VerticalAlignment.Center;
        remove.ToolTip = "Remove this team name from the saved list";
        remove.Click += async (_, _) => await LibraryRemoveAsync();

        Grid.SetColumn(add, 1); Grid.SetColumn(remove, 2);
        grid.Children.Add(_name); grid.Children.Add(add); grid.Children.Add(remove);
        return grid;
    }

    private static void AddField(Grid grid, int column, string label, UIElement control)
    {
        // The first column gets no left margin so the form lines up with the window edge; other
        // fields get 5 on each side.
        StackPanel p = new() { Margin = new Thickness(column == 0 ? 0 : 5, 0, column == 5 ? 0 : 5, 0) };
        p.Children.Add(new TextBlock { Text = label, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 5) });
        p.Children.Add(control); Grid.SetColumn(p, column); grid.Children.Add(p);
    }

    private void ConfigureGrid()
    {
        _grid.ItemsSource = _teams; _grid.Margin = new Thickness(0);
        // Selecting a row copies it into the form; when selection becomes null SelectRow returns
        // without touching the form.
        _grid.SelectionChanged += (_, _) => SelectRow();
        _grid.Columns.Add(new DataGridTextColumn { Header = "Team Name", Binding = new Binding("Name"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Number", Binding = new Binding("Number"), Width = 100 });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Players", Binding = new Binding("Players"), Width = 100 });
        _grid.Columns.Add(CreateTeamToggleColumn("Hide", nameof(TeamRow.Hidden), false, 90));
    }
    private DataGridTemplateColumn CreateTeamToggleColumn(string header, string property, bool bonus, double width)
    {
        var cell = new FrameworkElementFactory(typeof(CheckBox));
        cell.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        cell.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        // Two-way binding writes the checkbox state straight into the row's Hidden property, and
        // the Click handler then sends that row to the host.
        cell.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty,
            new Binding(property) { Mode = BindingMode.TwoWay });
        cell.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent,
            new RoutedEventHandler(async (sender, _) => await RowToggleAsync(sender, bonus)));
        return new DataGridTemplateColumn { Header = header, CellTemplate = new DataTemplate { VisualTree = cell }, Width = width };
    }

    private void Apply(HostState state)
    {
        // The selected id is copied first so the same team can be found again after the rows are
        // rebuilt; the new rows are different objects, so the match is by Id, not by reference.
        _state = state; string selected = _selectedId; _teams.Clear();
        foreach (TeamRow row in state.TeamRows ?? [])
            _teams.Add(row);
        _teamNames.Clear();
        // Blank names are dropped and names differing only in case are collapsed, keeping the
        // first spelling, so "Owls" and "owls" show once.
        foreach (string value in (state.TeamNames ?? []).Where(static x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase))
            _teamNames.Add(value);
        // A host error message wins; otherwise the prompt appears only while the event and venue
        // are not ready.
        _status.Text = state.ErrorMessage ?? (state.EventVenueReady ? string.Empty : "Set the host, event, and venue before adding teams.");
        _totals.Text = $"Teams: {_teams.Count}     Players: {_teams.Sum(static x => x.Players)}";
        // Setting SelectedItem raises SelectionChanged, so SelectRow refills the form from the
        // fresh data; if the team was deleted the lookup gives null and the form is cleared below.
        if (!string.IsNullOrWhiteSpace(selected)) _grid.SelectedItem = _teams.FirstOrDefault(x => x.Id == selected);
        if (_grid.SelectedItem is null) ClearForm();
    }
    private void SelectRow() { if (_grid.SelectedItem is not TeamRow row) return; _selectedId = row.Id; _name.Text = row.Name; _number.Text = row.Number.ToString(); _players.Text = row.Players.ToString(); _hidden.IsChecked = row.Hidden; _league.Text = row.LeagueNumber.ToString(); }
    /// <summary>
    /// The suggested number is the host's next team number but at least 1, so a NextTeamNumber of 0
    /// shows "1".
    /// </summary>
    private void ClearForm() { _selectedId = string.Empty; _grid.SelectedItem = null; _name.SelectedIndex = -1; _name.Text = string.Empty; _number.Text = Math.Max(1, _state.NextTeamNumber).ToString(); _players.Text = "0"; _hidden.IsChecked = false; _league.Text = "0"; }
    /// <summary>
    /// Static, so a font size chosen with Font−/Font+ carries over to the next window opened in the
    /// same process.
    /// </summary>
    private static double SessionFontSize = 16;

    /// <summary>
    /// With a row, its own values are sent; without one, the form fields are read, with unparsable
    /// numbers becoming 0 through ParseNumber.
    /// </summary>
    private object TeamPayload(TeamRow? row = null) => new { Id = row?.Id ?? _selectedId, Name = row?.Name ?? _name.Text.Trim(), Number = row?.Number ?? ParseNumber(_number.Text), Players = row?.Players ?? ParseNumber(_players.Text), Hidden = row?.Hidden ?? _hidden.IsChecked == true, LeagueNumber = row?.LeagueNumber ?? ParseNumber(_league.Text) };
    private async Task SaveTeamAsync(string command)
    {
        string name = _name.Text.Trim();
        // Add and update are blocked until the event and venue are ready; delete is allowed
        // regardless.
        if (!_state.EventVenueReady && command is "team_add" or "team_update")
        { _status.Text = "Set the host, event, and venue before adding teams."; return; }
        // Delete skips the name check because the host receives the selected id; for add and
        // update a trimmed name of 1 to 30 characters is required.
        if (command != "team_delete" && (name.Length is 0 or > 30)) { _status.Text = "Team names must contain 1 to 30 characters."; return; }
        await RunAsync(command, JsonSerializer.Serialize(TeamPayload()));
    }

    private async Task RowToggleAsync(object sender, bool bonus)
    {
        if (sender is not FrameworkElement { DataContext: TeamRow team }) return;
        // Awaits an empty job queued at DataBind priority so pending binding work runs before the
        // row's values are read into the payload.
        await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.DataBind);
        var payload = new { team.Id, team.Name, team.Number, team.Players, team.Hidden, team.LeagueNumber };
        // Keeps the toggled row selected after the refresh that RunAsync triggers.
        _selectedId = team.Id;
        await RunAsync("team_update", JsonSerializer.Serialize(payload));
    }
    private async Task LibraryAddAsync()
    {
        ValuePromptWindow prompt = new("Add Team Name", "Team Name") { Owner = this };
        if (prompt.ShowDialog() != true) return;
        string name = prompt.Value;
        // The prompt's value is checked untrimmed, with the same 1 to 30 character limit as the
        // form.
        if (name.Length is 0 or > 30) { _status.Text = "Team names must contain 1 to 30 characters."; return; }
        await RunAsync("team_library_add", name);
        // Set after the refresh because Apply clears the form when no row is selected, which would
        // otherwise wipe the new name.
        _name.Text = name;
    }

    private async Task LibraryRemoveAsync()
    {
        string name = _name.Text.Trim();
        // An empty name sends nothing to the host.
        if (name.Length == 0) return;
        await RunAsync("team_library_remove", name);
    }

    private async Task RunAsync(string command, string payload)
    {
        // The whole window is disabled while the request runs so no second command starts; finally
        // re-enables it even if the request throws, and in that case Apply is skipped and the old
        // state stays.
        IsEnabled = false; try { Apply(await _request("teams", command, payload)); } finally { IsEnabled = true; }
    }
    private void ChangeFont(double delta)
    {
        // Steps of 2 within 14 to 26, so Font+ from 26 stays at 26 and Font− from 16 gives 14.
        SessionFontSize = Math.Clamp(SessionFontSize + delta, 14d, 26d);
        FontSize = SessionFontSize;
        _grid.FontSize = SessionFontSize;
    }
    /// <summary>
    /// Surrounding spaces are ignored and anything that is not an integer becomes 0, so " 12 "
    /// gives 12 and "abc" gives 0.
    /// </summary>
    private static int ParseNumber(string text) => int.TryParse(text.Trim(), out int value) ? value : 0;
}
