namespace JalroRix;

/// <summary>
/// One team in the teams grid. Hidden is bound two-way to the grid's Hide checkbox.
/// </summary>
public sealed class TeamRow
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int Number { get; set; }
    public int Players { get; set; }
    public bool Hidden { get; set; }
    public int LeagueNumber { get; set; }
}
