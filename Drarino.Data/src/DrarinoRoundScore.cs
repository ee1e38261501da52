namespace Drarino.Data;

/// <summary>
/// One team's result in one round. HasResult is true when a Results row exists, even a placeholder
/// made by double points; AnswerEntered only when an answer was saved.
/// </summary>
public sealed record DrarinoRoundScore(
    string TeamId,
    string TeamName,
    int TeamNumber,
    bool HasResult,
    int Score,
    bool DoublePoints,
    string Answer,
    bool AnswerEntered,
    bool DoublePointsAvailable);
