/*
 * One team's base score, double-points choice and optional answer, keyed by TeamId.
 */
namespace Drarino.Data;

public sealed record DrarinoScoreEntry(
    string TeamId,
    int BaseScore,
    bool DoublePoints,
    string? Answer);
