using Drarino.Data;

namespace DrarinoData.Tests;

public sealed class QuestionSetTests : IDisposable
{
    private readonly TestFiles _files = new();

    public void Dispose() => _files.Dispose();

    [Fact]
    public void CheckQuestions_CleanSetHasNoIssues()
    {
        Assert.Empty(_files.QuestionSet().GetLegacyValidationIssues());
    }

    [Fact]
    public void CheckQuestions_ReportsEachBrokenRule()
    {
        var database = _files.QuestionSet();
        _files.Edit("""
            UPDATE data SET category = '' WHERE id = 12;
            UPDATE data SET question_type = 'bonus' WHERE id = 21;
            UPDATE data SET used = 1 WHERE id IN (31, 32);
            UPDATE data SET question = '' WHERE id = 43;
            UPDATE data SET question = '', image_name = 'picture.png' WHERE id = 49;
            """);

        var issues = database.GetLegacyValidationIssues();

        Assert.Contains("Database record ID: 12 - Missing Category", issues);
        Assert.Contains("Warning, Duplicate round 2 bonus question", issues);
        Assert.Contains("Warning, Not enough useable Round 3 questions", issues);
        Assert.Contains("Database record ID: 43 - Missing Question", issues);
        Assert.Contains("Database record ID: 43 - Suspect missing question and answer (Question - a4 Answer fields)", issues);
        // A bonus that is only a picture needs no question text.
        Assert.DoesNotContain("Database record ID: 49 - Missing Question", issues);
        Assert.Equal(5, issues.Count);
    }

    [Fact]
    public void CheckQuestions_SetWithoutImageNameGivesOnlyThatIssue()
    {
        var database = _files.QuestionSet(withImageName: false);
        _files.Edit("UPDATE data SET category = ''");

        Assert.Equal(["Error - missing new database field: 'image_name'"], database.GetLegacyValidationIssues());
    }

    [Fact]
    public void ValidateGameSetup_RefusesBadRoundCountsShortRoundsAndDuplicateBonuses()
    {
        var database = _files.QuestionSet();
        Assert.Equal(["Choose 4, 5, or 6 rounds."], database.ValidateGameSetup(3).Issues);
        Assert.True(database.ValidateGameSetup(6).IsValid);

        _files.Edit("DELETE FROM data WHERE id IN (21, 22); UPDATE data SET question_type = 'bonus' WHERE id = 31; DELETE FROM data WHERE rank = 5; UPDATE data SET question_type = 'Bonus' WHERE id IN (41, 42)");

        // A type other than blank or "bonus" is never picked, so it doesn't count as a standard question.
        Assert.Equal(["Not enough valid Round 2 questions.", "Duplicate Round 3 bonus question.", "Not enough valid Round 4 questions."], database.ValidateGameSetup(4).Issues);
        Assert.Contains("No Round 5 bonus question.", database.ValidateGameSetup(5).Issues);
    }

    [Fact]
    public void Start_ThatFailsLeavesTheUsedFlags()
    {
        var database = _files.QuestionSet();
        database.MarkQuestionUsed("11");
        _files.Edit("UPDATE data SET question_type = 'bonus' WHERE id = 45");
        var session = new DrarinoGameSession(database);

        Assert.False(session.Start(4).IsValid);

        Assert.True(database.IsQuestionUsed("11"));
        Assert.Throws<InvalidOperationException>(session.LoadQuestion);
    }
}
