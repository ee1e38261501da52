/*
 * Immutable record holding one question with its answer, category, notes, image name, round and
 * bonus flag.
 */
namespace Drarino.Data;

public sealed record DrarinoQuestion(
    string Id,
    string Question,
    string Answer,
    string Category,
    string Notes,
    string ImageName,
    int Round,
    bool IsBonus);
