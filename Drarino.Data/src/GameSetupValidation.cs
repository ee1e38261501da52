/*
 * Immutable result pairing a round count with the list of setup issues found.
 */
using System.Collections.Generic;

namespace Drarino.Data;

public sealed record GameSetupValidation(
    int Rounds,
    IReadOnlyList<string> Issues)
{
    /// <summary>
    /// Valid only when no issues were recorded.
    /// </summary>
    public bool IsValid => Issues.Count == 0;
}
