namespace Drarino.Data;

/// <summary>
/// PreviousRank is 999 while no rank has been stored for the team.
/// </summary>
public sealed record DrarinoStanding(
    string TeamId,
    string TeamName,
    int TeamNumber,
    int Total,
    int Rank,
    int PreviousRank);
