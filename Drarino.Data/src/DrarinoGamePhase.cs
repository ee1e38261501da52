/*
 * The phases of a game session; the main window checks QuestionShown before scoring.
 */
namespace Drarino.Data;

public enum DrarinoGamePhase
{
    ReadyToLoad,
    QuestionLoaded,
    QuestionShown,
    ScoresEntered,
    AnswerShown,
    Complete
}
