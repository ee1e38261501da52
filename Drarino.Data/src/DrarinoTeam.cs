/*
 * A stored team; the teams window shows PlayerCount in its Players column.
 */
namespace Drarino.Data;

public sealed record DrarinoTeam(
    string Id,
    string Name,
    int Number,
    int PlayerCount,
    bool Hidden,
    int LeagueNumber);
