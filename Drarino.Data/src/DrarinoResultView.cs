/*
 * A team's results summary; the results window reads only Total, keyed by TeamId.
 */
namespace Drarino.Data;

public sealed record DrarinoResultView(
    string TeamId,
    string TeamName,
    int TeamNumber,
    int Players,
    int Total,
    int Rank,
    int Doubles);
