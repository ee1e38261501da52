using Drarino.Data;

namespace DrarinoData.Tests;

public sealed class GameSessionTests : IDisposable
{
    private readonly TestFiles _files = new();

    public void Dispose() => _files.Dispose();

    [Fact]
    public void Game_RunsEveryQuestionOfFourRoundsToComplete()
    {
        var database = _files.QuestionSet();
        database.MarkQuestionUsed("11");
        var session = new DrarinoGameSession(database);

        Assert.True(session.Start(4).IsValid);
        Assert.False(database.IsQuestionUsed("11"));

        var seen = new HashSet<string>();
        int[] points = [1, 3, 5, 7];
        for (var round = 1; round <= 4; round++)
        {
            for (var number = 1; number <= 5; number++)
            {
                var question = session.LoadQuestion();
                Assert.Equal(DrarinoGamePhase.QuestionLoaded, session.Phase);
                Assert.Equal((round, number), (session.Round, session.QuestionInRound));
                Assert.Equal(round, question.Round);
                Assert.Equal(number == 5, question.IsBonus);
                Assert.Equal(points[round - 1], session.PointValue);
                Assert.Equal(points[round - 1], DrarinoGameSession.GetPointValue(round));
                Assert.Equal(number == 5 ? $"R{round} Bonus Wager" : $"R{round}-Q{number} - {points[round - 1]} Point{(round == 1 ? "" : "s")}", session.RoundLabel);

                session.ShowQuestion();
                Assert.True(database.IsQuestionUsed(question.Id));
                Assert.True(seen.Add(question.Id));
                session.EnterScores();
                session.ShowAnswer();
                Assert.Same(question, session.CurrentQuestion);
            }
        }

        Assert.Equal("The game has ended.", Assert.Throws<InvalidOperationException>(session.LoadQuestion).Message);
        Assert.Equal(DrarinoGamePhase.Complete, session.Phase);
        Assert.Equal(20, seen.Count);
    }

    [Fact]
    public void Game_RefusesStepsOutOfOrder()
    {
        var database = _files.QuestionSet();
        var session = new DrarinoGameSession(database);
        Assert.Equal("Start a game before loading a question.", Assert.Throws<InvalidOperationException>(session.LoadQuestion).Message);
        session.Start(4);

        Assert.Equal("Load a question first.", Assert.Throws<InvalidOperationException>(session.ShowQuestion).Message);
        var question = session.LoadQuestion();
        Assert.Equal("Show the question before entering scores.", Assert.Throws<InvalidOperationException>(session.EnterScores).Message);
        session.ShowQuestion();
        Assert.Equal("Enter scores before showing the answer.", Assert.Throws<InvalidOperationException>(session.ShowAnswer).Message);
        Assert.Equal("Show the answer before loading another question.", Assert.Throws<InvalidOperationException>(session.LoadQuestion).Message);
        Assert.Equal("Load a question first.", Assert.Throws<InvalidOperationException>(session.ShowQuestion).Message);
        Assert.Equal(DrarinoGamePhase.QuestionShown, session.Phase);
        Assert.Same(question, session.CurrentQuestion);
    }

    [Fact]
    public void Game_WithNoUnusedQuestionStaysOnTheSameQuestion()
    {
        var database = _files.QuestionSet();
        var session = new DrarinoGameSession(database);
        session.Start(4);
        _files.Edit("UPDATE data SET used = 1 WHERE rank = 1");

        Assert.Throws<InvalidOperationException>(session.LoadQuestion);
        _files.Edit("UPDATE data SET used = 0 WHERE id = 13");

        Assert.Equal("13", session.LoadQuestion().Id);
        Assert.Equal(1, session.QuestionInRound);
    }

    [Fact]
    public void Recover_ReleasesJustWhatTheRestOfTheGameNeeds()
    {
        var database = _files.QuestionSet();
        _files.Edit("UPDATE data SET used = 1 WHERE rank <= 2 OR id IN (31, 39)");
        var session = new DrarinoGameSession(database);

        Assert.True(session.Recover(4, 2, 3).IsValid);

        // Questions 3 and 4 of round 2 need two standard questions: the two lowest ids come back.
        string[] ids = ["11", "12", "13", "14", "15", "19", "21", "22", "23", "24", "25", "29", "31", "39"];
        Assert.Equal([false, false, false, false, false, false, true, true, false, false, false, true, true, true],
            ids.Select(id => !database.IsQuestionUsed(id)));

        var question = session.LoadQuestion();
        Assert.Equal((2, 3), (session.Round, session.QuestionInRound));
        Assert.Contains(question.Id, new[] { "21", "22" });
        Assert.Throws<InvalidOperationException>(() => session.Recover(4, 5, 1));
        Assert.Throws<InvalidOperationException>(() => session.Recover(4, 1, 6));
    }
}
