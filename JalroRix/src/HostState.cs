namespace JalroRix;

/// <summary>
/// The whole state of one editor window, as the host app answers each request. A window reads
/// only the members of its own area; MessageType "music" with CurrentTrack is an audio update.
/// </summary>
public sealed class HostState
{
    public string? ErrorMessage { get; set; }
    public bool EventVenueReady { get; set; }
    public int NextTeamNumber { get; set; }
    public TeamRow[]? TeamRows { get; set; }
    public string[]? TeamNames { get; set; }
    public ScoreRow[]? ScoreRows { get; set; }
    public string[]? Rounds { get; set; }
    public string? SelectedRound { get; set; }
    public bool UtilityIsBonus { get; set; }
    public int PointValue { get; set; }
    public string? UtilityCorrectAnswer { get; set; }
    public string? MusicTrack { get; set; }
    public string? CurrentTrack { get; set; }
    public string? MessageType { get; set; }
}
