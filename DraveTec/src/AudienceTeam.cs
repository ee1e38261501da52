namespace DraveTec;

/// <summary>
/// One team on the scoreboard, as the host sends it. PreviousRank 999 means no rank was stored
/// before.
/// </summary>
internal sealed class AudienceTeam
{
    public string Name { get; set; }
    public int Score { get; set; }
    public int Rank { get; set; }
    public int PreviousRank { get; set; }
}
