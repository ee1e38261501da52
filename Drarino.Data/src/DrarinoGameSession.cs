/*
 * Runs one game as a strict phase sequence: load a question, show it, enter scores, show the
 * answer, then the next load moves on. `Start` or `Recover` must be called first; each checks the
 * question set through the database, resets its used flags and leaves the session ready to load. A
 * round has five questions, and the fifth is the bonus wager. A question is marked used in the
 * database only when it is shown, so a question that is loaded but never shown stays available.
 */
namespace Drarino.Data;

public sealed class DrarinoGameSession
{
    /// <summary>
    /// Points per standard question by round: round 3 gives `PointValues[2]`, which is 5.
    /// </summary>
    private static readonly int[] PointValues = [1, 3, 5, 7, 9, 12];
    private readonly DrarinoLegacyDatabase _database;

    public DrarinoGameSession(DrarinoLegacyDatabase database)
    {
        _database = database;
        // Before any `Start`, this keeps `PointValue` and `RoundLabel` inside the array.
        // `SelectedRounds` stays 0 until a game starts.
        Round = 1;
    }

    public DrarinoGamePhase Phase { get; private set; }
    public int SelectedRounds { get; private set; }
    public int Round { get; private set; }
    public int QuestionInRound { get; private set; }
    public DrarinoQuestion? CurrentQuestion { get; private set; }
    public int PointValue => PointValues[Round - 1];
    /// <summary>
    /// The point value of any round from 1 to 6, for screens that work on a round other than the
    /// current one.
    /// </summary>
    public static int GetPointValue(int round) => PointValues[round - 1];
    public bool IsBonus => QuestionInRound == 5;
    /// <summary>
    /// For round 2, question 3 this gives "R2-Q3 - 3 Points". In round 1 the label drops the "s"
    /// and reads "1 Point".
    /// </summary>
    public string RoundLabel => IsBonus ? $"R{Round} Bonus Wager" : $"R{Round}-Q{QuestionInRound} - {PointValue} Point{(PointValue == 1 ? string.Empty : "s")}";

    public GameSetupValidation Start(int rounds)
    {
        var validation = _database.ValidateGameSetup(rounds);
        // When validation fails, no state changes and no used flags are reset.
        if (!validation.IsValid) return validation;

        _database.ResetUsedQuestions();
        SelectedRounds = rounds;
        Round = 1;
        QuestionInRound = 0;
        CurrentQuestion = null;
        Phase = DrarinoGamePhase.ReadyToLoad;
        return validation;
    }

    public GameSetupValidation Recover(int rounds, int startingRound, int startingQuestion)
    {
        var validation = _database.ValidateGameSetup(rounds);
        if (!validation.IsValid) return validation;
        if (startingRound is < 1 or > 6 || startingRound > rounds)
            throw new InvalidOperationException("The starting round must be within the previous game.");
        if (startingQuestion is < 1 or > 5)
            throw new InvalidOperationException("The starting question must be 1, 2, 3, 4, or 5.");

        _database.PrepareRecovery(startingRound, startingQuestion);
        SelectedRounds = rounds;
        Round = startingRound;
        // The counter is set one below the requested question because `LoadQuestion` adds one. A
        // starting question of 1 gives 0, so question 1 loads next.
        QuestionInRound = startingQuestion - 1;
        CurrentQuestion = null;
        Phase = DrarinoGamePhase.ReadyToLoad;
        return validation;
    }

    public DrarinoQuestion LoadQuestion()
    {
        if (SelectedRounds == 0) throw new InvalidOperationException("Start a game before loading a question.");
        // Moving past a shown answer happens here rather than in `ShowAnswer`. After question 5 of
        // the last round, `Advance` sets `Complete` and the next line throws.
        if (Phase == DrarinoGamePhase.AnswerShown) Advance();
        if (Phase == DrarinoGamePhase.Complete) throw new InvalidOperationException("The game has ended.");
        if (Phase != DrarinoGamePhase.ReadyToLoad)
            throw new InvalidOperationException("Show the answer before loading another question.");

        var questionInRound = QuestionInRound + 1;
        var question = _database.SelectUnusedQuestion(Round, questionInRound == 5)
                       ?? throw new InvalidOperationException("No unused question is available for this round. Reset or replace the question set.");
        // The question number is kept only after a question is found. When none is available, the
        // exception leaves the state as it was, so the load can be tried again.
        QuestionInRound = questionInRound;
        CurrentQuestion = question;
        Phase = DrarinoGamePhase.QuestionLoaded;
        return question;
    }

    public void ShowQuestion()
    {
        Require(DrarinoGamePhase.QuestionLoaded, "Load a question first.");
        _database.MarkQuestionUsed(CurrentQuestion!.Id);
        Phase = DrarinoGamePhase.QuestionShown;
    }

    public void EnterScores()
    {
        Require(DrarinoGamePhase.QuestionShown, "Show the question before entering scores.");
        Phase = DrarinoGamePhase.ScoresEntered;
    }

    public void ShowAnswer()
    {
        Require(DrarinoGamePhase.ScoresEntered, "Enter scores before showing the answer.");
        Phase = DrarinoGamePhase.AnswerShown;
    }

    /// <summary>
    /// At question 5 of round 2 in a four-round game, this moves to round 3 with the counter back
    /// at 0.
    /// </summary>
    private void Advance()
    {
        if (QuestionInRound == 5)
        {
            if (Round == SelectedRounds)
            {
                Phase = DrarinoGamePhase.Complete;
                return;
            }

            Round++;
            QuestionInRound = 0;
        }

        CurrentQuestion = null;
        Phase = DrarinoGamePhase.ReadyToLoad;
    }

    private void Require(DrarinoGamePhase expected, string message)
    {
        if (Phase != expected) throw new InvalidOperationException(message);
    }
}
