/*
 * Exercises the score database end to end: each test builds teams and rounds through its public
 * methods, enters results, and checks stored fields, totals, ranks and error messages. Tests that
 * touch rounds call CreateGameRounds first, because a round name such as "Round 1-1" only resolves
 * to a round that was created. The private Score helper reduces one team's row in a round to the
 * three values the clearing test compares.
 */
using Drarino.Data;

namespace DrarinoData.Tests;

public sealed class ScoreDatabaseTests : IDisposable
{
    /// <summary>
    /// Disposed in Dispose; xUnit builds a new instance of this class for every test, so each test
    /// gets its own files and database.
    /// </summary>
    private readonly TestFiles _files = new();
    private readonly DrarinoScoreDatabase _scores;

    /// <summary>
    /// Field initializers run before this constructor body, so _files already exists when the
    /// database is taken from it.
    /// </summary>
    public ScoreDatabaseTests() => _scores = _files.Scores();

    public void Dispose() => _files.Dispose();

    [Fact]
    public void Teams_AreNumberedAndKeptUnique()
    {
        // The name is expected back trimmed to "Owls". Numbers go 1, 2, 3; after Bats (2) is
        // deleted, Dogs is still expected to get 4, and its negative player count is expected to
        // be stored as 0.
        var owls = _scores.AddTeam(" Owls ", players: 4, leagueNumber: 7);
        var bats = _scores.AddTeam("Bats");
        var cats = _scores.AddTeam("Cats");
        _scores.DeleteTeam(bats.Id);
        var dogs = _scores.AddTeam("Dogs", players: -2);

        Assert.Equal(("Owls", 1, 4, 7), (owls.Name, owls.Number, owls.PlayerCount, owls.LeagueNumber));
        Assert.Equal((3, 4, 0), (cats.Number, dogs.Number, dogs.PlayerCount));
        Assert.Equal(["Owls", "Cats", "Dogs"], _scores.GetTeams().Select(team => team.Name));

        // Name clashes ignore case, and the stored trimmed "Owls" is what "owls" collides with.
        Assert.Equal("That team name is already in the game.", Assert.Throws<InvalidOperationException>(() => _scores.AddTeam("owls")).Message);
        // Number 3 already belongs to Cats, so this update is rejected even though the name is
        // unchanged.
        Assert.Equal("That team number is already in the game.", Assert.Throws<InvalidOperationException>(() => _scores.UpdateTeam(dogs.Id, "Dogs", 3, 0, false, 0)).Message);
        Assert.Equal("That team name is already in the game.", Assert.Throws<InvalidOperationException>(() => _scores.UpdateTeam(dogs.Id, "CATS", 4, 0, false, 0)).Message);
        Assert.Throws<ArgumentException>(() => _scores.AddTeam("  "));
        // Split drops the parameter suffix that ArgumentException appends to its message, leaving
        // only the text under test.
        Assert.Equal("Select a team first.", Assert.Throws<ArgumentException>(() => _scores.DeleteTeam("")).Message.Split(" (")[0]);
        Assert.Equal("The selected team was not found.", Assert.Throws<InvalidOperationException>(() => _scores.UpdateTeam("unknown", "Elks", 9, 0, false, 0)).Message);

        _scores.UpdateTeam(dogs.Id, "Dogs", 2, 5, true, 1);
        // Index 1 is Dogs because GetTeams is expected in number order: renumbering Dogs to 2 puts
        // it between Owls (1) and Cats (3).
        Assert.Equal(new DrarinoTeam(dogs.Id, "Dogs", 2, 5, true, 1), _scores.GetTeams()[1]);
        // Dogs was just marked hidden, so only the visible teams remain.
        Assert.Equal(["Owls", "Cats"], _scores.GetTeams(includeHidden: false).Select(team => team.Name));
    }

    [Fact]
    public void DeleteTeam_TakesItsResultsWithIt()
    {
        // Four is the smallest accepted count; three throws in the round-naming test.
        _scores.CreateGameRounds(4);
        var owls = _scores.AddTeam("Owls");
        _scores.EnterStandardResult("Round 1-1", owls.Id, 1, "Correct");
        // A saved result makes the game recoverable; once the team's results go with it, nothing
        // is left to recover.
        Assert.True(_scores.HasRecoverableGame());

        _scores.DeleteTeam(owls.Id);

        Assert.False(_scores.HasRecoverableGame());
        Assert.Empty(_scores.GetResultsView());
    }

    [Fact]
    public void CreateGameRounds_NamesFiveRoundsAPlayedRound()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => _scores.CreateGameRounds(3));
        _scores.CreateGameRounds(4);

        // "Bonus" names position 5 of a round, and surrounding spaces in a name are ignored.
        Assert.Equal(_scores.GetRoundId("Round 4-Bonus"), _scores.GetRoundId(4, 5));
        Assert.Equal(_scores.GetRoundId(" Round 2-3 "), _scores.GetRoundId(2, 3));
        Assert.Throws<InvalidOperationException>(() => _scores.GetRoundId("Round 5-1"));
        // Position 5 is reachable only as "Bonus", never as "-5".
        Assert.Throws<InvalidOperationException>(() => _scores.GetRoundId("Round 1-5"));
    }

    [Fact]
    public void StandardResult_IsEnteredOnceUntilCleared()
    {
        _scores.CreateGameRounds(4);
        var owls = _scores.AddTeam("Owls");
        // A team alone, with no results, does not count as a recoverable game.
        Assert.False(_scores.HasRecoverableGame());

        _scores.EnterStandardResult("Round 1-1", owls.Id, 3, "Correct");
        Assert.Equal("Result already entered! Press Clear to input again.",
            Assert.Throws<InvalidOperationException>(() => _scores.EnterStandardResult("Round 1-1", owls.Id, 0, "Incorrect")).Message);
        Assert.True(_scores.HasRecoverableGame());

        _scores.ClearResult("Round 1-1", owls.Id);
        // Clearing keeps a result row with score 0 and no answer, which is what lets the next
        // entry succeed.
        Assert.Equal((true, 0, false), Score("Round 1-1", owls.Id));
        _scores.EnterStandardResult("Round 1-1", owls.Id, 0, "Incorrect");

        var score = _scores.GetRoundScores("Round 1-1").Single();
        Assert.Equal(("Incorrect", true, 0), (score.Answer, score.AnswerEntered, score.Score));
        // A round never touched reports no result at all.
        Assert.Equal((false, 0, false), Score("Round 1-2", owls.Id));
    }

    [Fact]
    public void DoublePoints_OnceAGameAndDoublingTheTotal()
    {
        _scores.CreateGameRounds(4);
        var owls = _scores.AddTeam("Owls");
        _scores.SetDoublePoints("Round 1-2", owls.Id, true);
        // Setting the flag again on the same round is allowed; the once-a-game rule only blocks a
        // second round.
        _scores.SetDoublePoints("Round 1-2", owls.Id, true);
        _scores.EnterStandardResult("Round 1-2", owls.Id, 3, "Correct");
        _scores.EnterStandardResult("Round 1-3", owls.Id, 1, "Correct");

        // 3 doubled to 6, plus 1 from round 1-3, gives 7.
        Assert.Equal(7, _scores.GetResultsView().Single().Total);
        Assert.Equal(1, _scores.GetResultsView().Single().Doubles);
        Assert.True(_scores.GetRoundScores("Round 1-2").Single().DoublePoints);
        Assert.False(_scores.GetRoundScores("Round 1-3").Single().DoublePointsAvailable);
        Assert.Equal("Double Points has already been used by this team.",
            Assert.Throws<InvalidOperationException>(() => _scores.SetDoublePoints("Round 1-3", owls.Id, true)).Message);

        _scores.SetDoublePoints("Round 1-2", owls.Id, false);
        Assert.True(_scores.GetRoundScores("Round 1-3").Single().DoublePointsAvailable);
        _scores.SetDoublePoints("Round 1-3", owls.Id, true);
        // Now round 1-2 counts 3 and round 1-3 counts 1 doubled to 2, so 5.
        Assert.Equal(5, _scores.GetResultsView().Single().Total);
    }

    [Fact]
    public void BonusAndCorrections_AddToTheTotal()
    {
        _scores.CreateGameRounds(4);
        var owls = _scores.AddTeam("Owls");
        _scores.EnterStandardResult("Round 1-1", owls.Id, 7, "Correct");

        _scores.SaveBonusResult("Round 1-Bonus", owls.Id, -4);
        // A second bonus save replaces the first, so -4 leaves no trace and the answer text
        // becomes "5".
        _scores.SaveBonusResult("Round 1-Bonus", owls.Id, 5);
        _scores.AddScoreCorrection("Round 1-1", owls.Id, -2);
        _scores.AddScoreCorrection("Round 2-1", owls.Id, 10);
        _scores.AddScoreCorrection("Round 2-2", owls.Id, 0);

        var bonus = _scores.GetRoundScores("Round 1-Bonus").Single();
        Assert.Equal((5, "5", true), (bonus.Score, bonus.Answer, bonus.AnswerEntered));
        Assert.Equal(5, _scores.GetRoundScores("Round 1-1").Single().Score);
        // 7 - 2 in round 1-1, the bonus 5 and the correction 10 in round 2-1 sum to 20; the zero
        // correction adds no row.
        Assert.Equal(20, _scores.GetResultsView().Single().Total);
        Assert.False(_scores.GetRoundScores("Round 2-2").Single().HasResult);
        Assert.Throws<InvalidOperationException>(() => _scores.AddScoreCorrection("Round 9-1", owls.Id, 1));
    }

    [Fact]
    public void Standings_RankDenselyAndRememberTheLastRank()
    {
        _scores.CreateGameRounds(4);
        var owls = _scores.AddTeam("Owls");
        var bats = _scores.AddTeam("Bats");
        var cats = _scores.AddTeam("Cats");
        var elks = _scores.AddTeam("Elks");
        _scores.AddTeam("Dogs");
        _scores.EnterStandardResult("Round 1-1", owls.Id, 25, "Correct");
        _scores.EnterStandardResult("Round 1-1", bats.Id, 30, "Correct");
        _scores.EnterStandardResult("Round 1-1", cats.Id, 30, "Correct");
        _scores.EnterStandardResult("Round 1-1", elks.Id, 40, "Correct");
        _scores.UpdateTeam(elks.Id, "Elks", 4, 0, hidden: true, 0);

        // Hidden Elks is left out despite 40. Ranks are dense: Bats and Cats tie at 1, Owls is 2,
        // Dogs 3; 999 is the previous rank before any was stored.
        var first = _scores.GetStandings(updateLastScore: true);
        // Dogs has no result rows yet and still stands, with no points.
        Assert.Equal([("Bats", 30, 1, 999), ("Cats", 30, 1, 999), ("Owls", 25, 2, 999), ("Dogs", 0, 3, 999)],
            first.Select(s => (s.TeamName, s.Total, s.Rank, s.PreviousRank)));

        _scores.EnterStandardResult("Round 1-2", owls.Id, 10, "Correct");
        // Owls reaches 35 and rises from 2 to 1. The previous ranks come from the stored first
        // call, because this call does not update them.
        Assert.Equal([("Owls", 1, 2), ("Bats", 2, 1), ("Cats", 2, 1), ("Dogs", 3, 999)],
            _scores.GetStandings().Select(s => (s.TeamName, s.Rank, s.PreviousRank)));
    }

    [Fact]
    public void ResultsViewAndExport_ListTheRightTeams()
    {
        _scores.CreateGameRounds(4);
        var owls = _scores.AddTeam("Owls", players: 3, leagueNumber: 12);
        var bats = _scores.AddTeam("Bats", players: 2);
        var cats = _scores.AddTeam("Cats");
        _scores.EnterStandardResult("Round 1-1", owls.Id, 3, "Correct");
        _scores.EnterStandardResult("Round 1-1", cats.Id, 3, "Correct");
        _scores.UpdateTeam(cats.Id, "Cats", 3, 0, hidden: true, 0);

        // Hidden Cats is dropped from the results view and the standings but stays in the legacy
        // export, which also carries Owls' league number 12.
        Assert.Equal([new DrarinoResultView(owls.Id, "Owls", 1, 3, 3, 1, 0), new DrarinoResultView(bats.Id, "Bats", 2, 2, 0, 2, 0)],
            _scores.GetResultsView());
        Assert.Equal([new DrarinoLegacyResultExportRow("Owls", 1, 3, 3, 12), new DrarinoLegacyResultExportRow("Bats", 2, 2, 0, 0), new DrarinoLegacyResultExportRow("Cats", 3, 0, 3, 0)],
            _scores.GetLegacyResultExportRows());
        Assert.Equal(["Owls", "Bats"], _scores.GetStandings().Select(s => s.TeamName));
    }

    /// <summary>
    /// Single throws unless exactly one row in the round belongs to the team.
    /// </summary>
    private (bool HasResult, int Score, bool AnswerEntered) Score(string round, string teamId)
    {
        var score = _scores.GetRoundScores(round).Single(s => s.TeamId == teamId);
        return (score.HasResult, score.Score, score.AnswerEntered);
    }
}
