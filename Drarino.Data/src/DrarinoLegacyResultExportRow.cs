/*
 * One team's line of the exported results CSV, fields in column order.
 */
namespace Drarino.Data;

public sealed record DrarinoLegacyResultExportRow(
    string TeamName,
    int TeamNumber,
    int Players,
    int Total,
    int LeagueNumber);
