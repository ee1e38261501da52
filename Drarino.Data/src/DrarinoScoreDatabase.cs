/*
 * Stores a quiz game's teams, rounds and per-team round results in a local SQLite file and derives
 * standings from them. Public methods start by running EnsureSchema, directly or through the
 * methods they call, which creates any missing tables and columns; each then opens its own
 * short-lived connection, so calls share no state beyond the resolved file path. CreateGameRounds
 * must run before round names can be resolved. Score writes then find or create one Results row
 * per round and team, keyed by generated identifiers. Scores are held as text and cast to integers
 * in queries, and a Joker flag doubles a row's score in every total.
 */
using System.Data.SQLite;

namespace Drarino.Data;

/// <summary>
/// Reads and updates the established Drarino master-score schema.
/// </summary>
public sealed class DrarinoScoreDatabase
{
    /// <summary>
    /// Absolute path, resolved once in the constructor against the process's current directory at
    /// that moment, so later changes to the current directory do not move the database.
    /// </summary>
    private readonly string _databasePath;

    public DrarinoScoreDatabase(string databasePath)
    {
        _databasePath = Path.GetFullPath(databasePath);
    }

    // ------------------------------------------------------------------
    // Game and team management
    // ------------------------------------------------------------------

    public bool HasRecoverableGame()
    {
        EnsureSchema();
        using var connection = Open();
        // True only when at least one result carries a nonzero score and the Rounds table is not
        // empty. Null or empty Score text counts as 0 through NULLIF and COALESCE, so placeholder
        // rows created by SetDoublePoints, or rows reset by ClearResult, do not make a game look
        // recoverable.
        using var command = new SQLiteCommand(@"
            SELECT CASE WHEN EXISTS (
                SELECT 1
                  FROM Results
                 WHERE CAST(COALESCE(NULLIF(Score, ''), '0') AS INTEGER) <> 0
            ) AND EXISTS (SELECT 1 FROM Rounds)
            THEN 1 ELSE 0 END", connection);
        return Convert.ToInt32(command.ExecuteScalar()) == 1;
    }

    /// <summary>
    /// Returns teams ordered by numeric team number, then name, and applies the hidden filter in C#
    /// after reading rather than in SQL. Columns go through ParseInt and Text, so a non-numeric
    /// TeamNumber or TeamNumberPlayers becomes 0 and a null name becomes an empty string.
    /// </summary>
    public IReadOnlyList<DrarinoTeam> GetTeams(bool includeHidden = true)
    {
        EnsureSchema();
        using var connection = Open();
        using var command = new SQLiteCommand(
            "SELECT TeamID, TeamName, TeamNumber, TeamNumberPlayers, TeamHide, LeagueNumber FROM Teams ORDER BY CAST(TeamNumber AS INTEGER), TeamName",
            connection);
        using var reader = command.ExecuteReader();
        var teams = new List<DrarinoTeam>();
        while (reader.Read())
        {
            var team = new DrarinoTeam(
                Text(reader, "TeamID"),
                Text(reader, "TeamName"),
                ParseInt(reader["TeamNumber"]),
                ParseInt(reader["TeamNumberPlayers"]),
                ParseInt(reader["TeamHide"]) != 0,
                ParseInt(reader["LeagueNumber"]));
            if (includeHidden || !team.Hidden)
                teams.Add(team);
        }

        return teams;
    }

    /// <summary>
    /// Checks the trimmed name against existing teams case-insensitively, then assigns the next
    /// number after the highest numeric TeamNumber. With teams numbered 1, 2 and 5 the new team
    /// gets 6, and an empty table yields 1. Negative player or league counts are clamped to 0, and
    /// the new team always starts visible.
    /// </summary>
    public DrarinoTeam AddTeam(string name, int players = 0, int leagueNumber = 0)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Enter a team name.", nameof(name));

        EnsureSchema();
        using var connection = Open();
        // Passing null as the number skips the number check, because the number is generated below
        // rather than supplied by the caller.
        EnsureUniqueTeam(connection, null, name.Trim(), null);
        using var numberCommand = new SQLiteCommand(
            "SELECT COALESCE(MAX(CAST(TeamNumber AS INTEGER)), 0) FROM Teams",
            connection);
        var number = Convert.ToInt32(numberCommand.ExecuteScalar()) + 1;
        // The identifier is a GUID in the 32-digit form without hyphens, the same format used for
        // rounds and results.
        var team = new DrarinoTeam(Guid.NewGuid().ToString("N"), name.Trim(), number, Math.Max(0, players), false, Math.Max(0, leagueNumber));
        using var command = new SQLiteCommand(
            "INSERT INTO Teams (TeamID, TeamName, TeamNumber, TeamNumberPlayers, TeamHide, LeagueNumber) VALUES (@id, @name, @number, @players, 0, @leagueNumber)",
            connection);
        command.Parameters.AddWithValue("@id", team.Id);
        command.Parameters.AddWithValue("@name", team.Name);
        command.Parameters.AddWithValue("@number", team.Number);
        command.Parameters.AddWithValue("@players", team.PlayerCount);
        command.Parameters.AddWithValue("@leagueNumber", team.LeagueNumber);
        command.ExecuteNonQuery();
        return team;
    }

    /// <summary>
    /// An unknown teamId matches no row and is ignored without an error, unlike UpdateTeam, which
    /// checks the affected row count.
    /// </summary>
    public void SetTeamHidden(string teamId, bool hidden)
    {
        EnsureSchema();
        using var connection = Open();
        using var command = new SQLiteCommand("UPDATE Teams SET TeamHide = @hidden WHERE TeamID = @id", connection);
        command.Parameters.AddWithValue("@id", teamId);
        command.Parameters.AddWithValue("@hidden", hidden ? 1 : 0);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Overwrites every editable column of one team. The number is clamped to at least 1 before
    /// both the uniqueness check and the write, so passing 0 stores 1 and fails if another team
    /// already has number 1. Players and league number are clamped to 0.
    /// </summary>
    public void UpdateTeam(string teamId, string name, int number, int players, bool hidden, int leagueNumber)
    {
        if (string.IsNullOrWhiteSpace(teamId))
            throw new ArgumentException("Select a team first.", nameof(teamId));
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Enter a team name.", nameof(name));

        EnsureSchema();
        using var connection = Open();
        // The team's own row is excluded, so saving it with its current name and number does not
        // collide with itself.
        EnsureUniqueTeam(connection, teamId, name.Trim(), Math.Max(1, number));

        using var command = new SQLiteCommand(
            "UPDATE Teams SET TeamName = @name, TeamNumber = @number, TeamNumberPlayers = @players, TeamHide = @hidden, LeagueNumber = @leagueNumber WHERE TeamID = @id",
            connection);
        command.Parameters.AddWithValue("@id", teamId);
        command.Parameters.AddWithValue("@name", name.Trim());
        command.Parameters.AddWithValue("@number", Math.Max(1, number));
        command.Parameters.AddWithValue("@players", Math.Max(0, players));
        command.Parameters.AddWithValue("@hidden", hidden ? 1 : 0);
        command.Parameters.AddWithValue("@leagueNumber", Math.Max(0, leagueNumber));

        // Exactly one row must change; zero means the identifier no longer exists in Teams.
        if (command.ExecuteNonQuery() != 1)
            throw new InvalidOperationException("The selected team was not found.");
    }

    /// <summary>
    /// Removes the team's results before the team row inside one transaction. If either command
    /// throws, disposing the uncommitted transaction rolls both back. An identifier that matches
    /// nothing deletes nothing and raises no error.
    /// </summary>
    public void DeleteTeam(string teamId)
    {
        if (string.IsNullOrWhiteSpace(teamId))
            throw new ArgumentException("Select a team first.", nameof(teamId));

        EnsureSchema();
        using var connection = Open();
        using var transaction = connection.BeginTransaction();

        using (var deleteResults = new SQLiteCommand("DELETE FROM Results WHERE TeamID = @id", connection, transaction))
        {
            deleteResults.Parameters.AddWithValue("@id", teamId);
            deleteResults.ExecuteNonQuery();
        }

        using (var deleteTeam = new SQLiteCommand("DELETE FROM Teams WHERE TeamID = @id", connection, transaction))
        {
            deleteTeam.Parameters.AddWithValue("@id", teamId);
            deleteTeam.ExecuteNonQuery();
        }

        transaction.Commit();
    }

    // ------------------------------------------------------------------
    // Legacy rounds and score entry service functions
    // ------------------------------------------------------------------

    public void CreateGameRounds(int rounds)
    {
        // Only 4, 5 or 6 rounds are accepted; anything else throws before the database is touched.
        if (rounds is < 4 or > 6)
            throw new ArgumentOutOfRangeException(nameof(rounds), "Choose 4, 5, or 6 rounds.");

        EnsureSchema();
        using var connection = Open();
        // Clearing and recreating run in one transaction, so a failure partway leaves the previous
        // game's rounds and results in place.
        using var transaction = connection.BeginTransaction();

        // Legacy behavior: each new game clears anything from the previous one.
        Execute(connection, transaction, "DELETE FROM Results");
        Execute(connection, transaction, "DELETE FROM Rounds");

        // Each round gets five rows named "Round N-1" to "Round N-4" plus "Round N-Bonus", so 4
        // rounds produce 20 Rounds rows. RoundNumber holds N and MaxScore starts at 0.
        for (var round = 1; round <= rounds; round++)
        {
            for (var question = 1; question <= 5; question++)
            {
                // GetRoundId(int, int) rebuilds names with this same pattern, so the two must
                // change together or lookups will fail.
                var roundName = $"Round {round}-{(question == 5 ? "Bonus" : question)}";
                using var command = new SQLiteCommand(
                    "INSERT INTO Rounds (RoundID, RoundName, RoundNumber, MaxScore) VALUES (@id, @name, @round, 0)",
                    connection,
                    transaction);
                command.Parameters.AddWithValue("@id", Guid.NewGuid().ToString("N"));
                command.Parameters.AddWithValue("@name", roundName);
                command.Parameters.AddWithValue("@round", round);
                command.ExecuteNonQuery();
            }
        }

        transaction.Commit();
    }

    /// <summary>
    /// Maps a round number and a question position to the stored round name and looks up its
    /// identifier. For example, round 2 question 5 becomes "Round 2-Bonus" and round 3 question 1
    /// becomes "Round 3-1". It throws when CreateGameRounds has not created that name; neither
    /// argument is range-checked.
    /// </summary>
    public string GetRoundId(int round, int questionInRound)
    {
        EnsureSchema();
        var roundName = $"Round {round}-{(questionInRound == 5 ? "Bonus" : questionInRound)}";
        using var connection = Open();
        using var command = new SQLiteCommand("SELECT RoundID FROM Rounds WHERE RoundName = @name", connection);
        command.Parameters.AddWithValue("@name", roundName);
        return command.ExecuteScalar()?.ToString()
               ?? throw new InvalidOperationException($"The legacy score round '{roundName}' was not created.");
    }

    /// <summary>
    /// Trims the name before matching. SQLite's default comparison is case-sensitive, so the case
    /// must match what CreateGameRounds stored.
    /// </summary>
    public string GetRoundId(string roundName)
    {
        if (string.IsNullOrWhiteSpace(roundName))
            throw new ArgumentException("Select a score round.", nameof(roundName));
        EnsureSchema();
        using var connection = Open();
        using var command = new SQLiteCommand("SELECT RoundID FROM Rounds WHERE RoundName = @name", connection);
        command.Parameters.AddWithValue("@name", roundName.Trim());
        return command.ExecuteScalar()?.ToString()
               ?? throw new InvalidOperationException($"The legacy score round '{roundName}' was not found.");
    }

    /// <summary>
    /// Returns one row per visible team for the named round, including teams without a result. For
    /// those, the LEFT JOIN leaves ResultID empty, Score falls back to "0", Joker to 0 and Answer
    /// to empty. If no round has that name, the inner join on Rounds yields no rows and the list is
    /// empty.
    /// </summary>
    public IReadOnlyList<DrarinoRoundScore> GetRoundScores(string roundName)
    {
        EnsureSchema();
        using var connection = Open();
        using var command = new SQLiteCommand(@"
            SELECT t.TeamID, t.TeamName, t.TeamNumber,
                   r.ResultID, COALESCE(r.Score, '0') AS Score,
                   COALESCE(r.Joker, 0) AS Joker, COALESCE(r.Answer, '') AS Answer,
                   CASE WHEN EXISTS (
                       SELECT 1 FROM Results other
                        WHERE other.TeamID = t.TeamID AND COALESCE(other.Joker, 0) = 1
                          AND other.RoundID <> selected.RoundID
                   ) THEN 1 ELSE 0 END AS JokerUsedElsewhere
              FROM Teams t
              JOIN Rounds selected ON selected.RoundName = @roundName
              LEFT JOIN Results r ON r.TeamID = t.TeamID AND r.RoundID = selected.RoundID
             WHERE COALESCE(t.TeamHide, 0) = 0
             ORDER BY CAST(t.TeamNumber AS INTEGER), t.TeamName", connection);
        command.Parameters.AddWithValue("@roundName", roundName.Trim());
        using var reader = command.ExecuteReader();
        var values = new List<DrarinoRoundScore>();
        while (reader.Read())
        {
            var resultId = Text(reader, "ResultID");
            var answer = Text(reader, "Answer");
            // The fourth argument is true when a Results row exists, and the eighth when its
            // trimmed answer is non-empty. The last is true when the team has no Joker result in
            // any other round, meaning Double Points is still available here; SetDoublePoints
            // enforces the same rule.
            values.Add(new DrarinoRoundScore(
                Text(reader, "TeamID"),
                Text(reader, "TeamName"),
                ParseInt(reader["TeamNumber"]),
                resultId.Length > 0,
                ParseInt(reader["Score"]),
                ParseInt(reader["Joker"]) != 0,
                answer,
                answer.Length > 0,
                ParseInt(reader["JokerUsedElsewhere"]) == 0));
        }
        return values;
    }

    /// <summary>
    /// Sets or clears the Joker flag for one team in one round inside a transaction. Enabling fails
    /// when the team already has Joker = 1 on another round, so each team can double at most one
    /// round; disabling is not checked. With no existing result, a placeholder row carries the flag
    /// (score 0, LastScore 999, empty answer). EnterStandardResult can later fill it because its
    /// answer is empty.
    /// </summary>
    public void SetDoublePoints(string roundName, string teamId, bool enabled)
    {
        EnsureSchema();
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        var roundId = GetRoundId(connection, transaction, roundName);
        if (enabled)
        {
            using var usageCommand = new SQLiteCommand(
                "SELECT COUNT(*) FROM Results WHERE TeamID = @team AND Joker = 1 AND RoundID <> @round",
                connection,
                transaction);
            usageCommand.Parameters.AddWithValue("@team", teamId);
            usageCommand.Parameters.AddWithValue("@round", roundId);
            if (Convert.ToInt32(usageCommand.ExecuteScalar()) > 0)
                throw new InvalidOperationException("Double Points has already been used by this team.");
        }

        var resultId = FindResultId(connection, transaction, roundId, teamId);
        if (resultId is null)
        {
            using var insert = new SQLiteCommand(
                "INSERT INTO Results (ResultID, RoundID, TeamID, Score, Joker, LastScore, Answer) VALUES (@id, @round, @team, 0, @joker, 999, '')",
                connection,
                transaction);
            insert.Parameters.AddWithValue("@id", Guid.NewGuid().ToString("N"));
            insert.Parameters.AddWithValue("@round", roundId);
            insert.Parameters.AddWithValue("@team", teamId);
            insert.Parameters.AddWithValue("@joker", enabled ? 1 : 0);
            insert.ExecuteNonQuery();
        }
        else
        {
            using var update = new SQLiteCommand("UPDATE Results SET Joker = @joker WHERE ResultID = @id", connection, transaction);
            update.Parameters.AddWithValue("@id", resultId);
            update.Parameters.AddWithValue("@joker", enabled ? 1 : 0);
            update.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    /// <summary>
    /// Writes a score and answer for one team and round, creating the row if needed. An existing
    /// row is updated only when its answer is blank, so a second entry fails until ClearResult
    /// empties the answer. The Joker flag on an existing row is left unchanged.
    /// </summary>
    public void EnterStandardResult(string roundName, string teamId, int score, string answer)
    {
        EnsureSchema();
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        var roundId = GetRoundId(connection, transaction, roundName);
        var resultId = FindResultId(connection, transaction, roundId, teamId);
        if (resultId is null)
        {
            using var insert = new SQLiteCommand(
                "INSERT INTO Results (ResultID, RoundID, TeamID, Score, Joker, LastScore, Answer) VALUES (@id, @round, @team, @score, 0, 999, @answer)",
                connection,
                transaction);
            insert.Parameters.AddWithValue("@id", Guid.NewGuid().ToString("N"));
            insert.Parameters.AddWithValue("@round", roundId);
            insert.Parameters.AddWithValue("@team", teamId);
            insert.Parameters.AddWithValue("@score", score);
            insert.Parameters.AddWithValue("@answer", answer);
            insert.ExecuteNonQuery();
        }
        else
        {
            using var existing = new SQLiteCommand("SELECT COALESCE(Answer, '') FROM Results WHERE ResultID = @id", connection, transaction);
            existing.Parameters.AddWithValue("@id", resultId);
            if (!string.IsNullOrWhiteSpace(existing.ExecuteScalar()?.ToString()))
                throw new InvalidOperationException("Result already entered! Press Clear to input again.");

            using var update = new SQLiteCommand(
                "UPDATE Results SET Score = @score, Answer = @answer WHERE ResultID = @id",
                connection,
                transaction);
            update.Parameters.AddWithValue("@id", resultId);
            update.Parameters.AddWithValue("@score", score);
            update.Parameters.AddWithValue("@answer", answer);
            update.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    /// <summary>
    /// Resets score and answer but keeps the row and its Joker flag, which reopens the result for
    /// EnterStandardResult. An unknown round name makes the subquery yield NULL, so no row matches
    /// and nothing changes.
    /// </summary>
    public void ClearResult(string roundName, string teamId)
    {
        EnsureSchema();
        using var connection = Open();
        using var command = new SQLiteCommand(@"
            UPDATE Results SET Score = 0, Answer = ''
             WHERE TeamID = @team
               AND RoundID = (SELECT RoundID FROM Rounds WHERE RoundName = @roundName)", connection);
        command.Parameters.AddWithValue("@team", teamId);
        command.Parameters.AddWithValue("@roundName", roundName.Trim());
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Stores the bonus score with the score's own text as the answer, for example 3 is stored with
    /// answer "3". Because SaveScores writes Joker from each entry, any Joker flag on this team's
    /// row for the round is reset to 0.
    /// </summary>
    public void SaveBonusResult(string roundName, string teamId, int score)
    {
        var roundId = GetRoundId(roundName);
        SaveScores(roundId, [new DrarinoScoreEntry(teamId, score, false, score.ToString())]);
    }

    /// <summary>
    /// Upserts each entry into the given round by identifier within one transaction, so the writes
    /// commit together or, on an exception, roll back together. The roundId is not checked against
    /// Rounds. Two entries for the same team leave the second one's values, because its lookup sees
    /// the row the first inserted in the same transaction. A null answer is stored as an empty
    /// string.
    /// </summary>
    public void SaveScores(string roundId, IEnumerable<DrarinoScoreEntry> entries)
    {
        EnsureSchema();
        using var connection = Open();
        using var transaction = connection.BeginTransaction();

        foreach (var entry in entries)
        {
            using var find = new SQLiteCommand(
                "SELECT ResultID FROM Results WHERE RoundID = @round AND TeamID = @team",
                connection,
                transaction);
            find.Parameters.AddWithValue("@round", roundId);
            find.Parameters.AddWithValue("@team", entry.TeamId);
            var resultId = find.ExecuteScalar();

            // ExecuteScalar returns null when no row matches, which selects the insert path.
            if (resultId is null)
            {
                using var insert = new SQLiteCommand(
                    "INSERT INTO Results (ResultID, RoundID, TeamID, Score, Joker, LastScore, Answer) VALUES (@id, @round, @team, @score, @joker, 999, @answer)",
                    connection,
                    transaction);
                insert.Parameters.AddWithValue("@id", Guid.NewGuid().ToString("N"));
                insert.Parameters.AddWithValue("@round", roundId);
                insert.Parameters.AddWithValue("@team", entry.TeamId);
                insert.Parameters.AddWithValue("@score", entry.BaseScore);
                insert.Parameters.AddWithValue("@joker", entry.DoublePoints ? 1 : 0);
                insert.Parameters.AddWithValue("@answer", entry.Answer ?? string.Empty);
                insert.ExecuteNonQuery();
            }
            else
            {
                using var update = new SQLiteCommand(
                    "UPDATE Results SET Score = @score, Joker = @joker, Answer = @answer WHERE ResultID = @id",
                    connection,
                    transaction);
                update.Parameters.AddWithValue("@id", resultId.ToString());
                update.Parameters.AddWithValue("@score", entry.BaseScore);
                update.Parameters.AddWithValue("@joker", entry.DoublePoints ? 1 : 0);
                update.Parameters.AddWithValue("@answer", entry.Answer ?? string.Empty);
                update.ExecuteNonQuery();
            }
        }

        transaction.Commit();
    }

    /// <summary>
    /// Removes the row entirely, including its Joker flag, unlike ClearResult, which keeps it. This
    /// method takes a round identifier rather than a round name.
    /// </summary>
    public void DeleteScore(string roundId, string teamId)
    {
        EnsureSchema();
        using var connection = Open();
        using var command = new SQLiteCommand("DELETE FROM Results WHERE RoundID = @round AND TeamID = @team", connection);
        command.Parameters.AddWithValue("@round", roundId);
        command.Parameters.AddWithValue("@team", teamId);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Totals each visible team's results, doubling rows with Joker = 1, and orders by total, then
    /// numeric team number, then name. SQLite casts empty or non-numeric Score text to 0, and a
    /// team with no results totals 0 through COALESCE. PreviousRank is the smallest LastScore
    /// across the team's rows, or 999 when it has no rows or none have been ranked yet.
    /// </summary>
    public IReadOnlyList<DrarinoStanding> GetStandings(bool updateLastScore = false)
    {
        EnsureSchema();
        using var connection = Open();
        using var command = new SQLiteCommand(@"
            SELECT t.TeamID, t.TeamName, t.TeamNumber,
                   COALESCE(SUM(CASE WHEN r.Joker = 1 THEN CAST(r.Score AS INTEGER) * 2 ELSE CAST(r.Score AS INTEGER) END), 0) AS Total,
                   MIN(COALESCE(r.LastScore, 999)) AS PreviousRank
              FROM Teams t
              LEFT JOIN Results r ON r.TeamID = t.TeamID
             WHERE COALESCE(t.TeamHide, 0) = 0
             GROUP BY t.TeamID, t.TeamName, t.TeamNumber
             ORDER BY Total DESC, CAST(t.TeamNumber AS INTEGER), t.TeamName",
            connection);
        using var reader = command.ExecuteReader();
        var standings = new List<DrarinoStanding>();
        var rank = 0;
        int? previousScore = null;
        while (reader.Read())
        {
            var total = ParseInt(reader["Total"]);
            // Rank advances only when the total differs from the previous row's, giving dense
            // ranks: totals 30, 30 and 25 rank 1, 1 and 2.
            if (previousScore != total) rank++;
            standings.Add(new DrarinoStanding(
                Text(reader, "TeamID"),
                Text(reader, "TeamName"),
                ParseInt(reader["TeamNumber"]),
                total,
                rank,
                ParseInt(reader["PreviousRank"])));
            previousScore = total;
        }
        // The reader is closed before any write, so the update commands run on a connection with
        // no open reader.
        reader.Close();

        // Copies each team's current rank into LastScore on all of its results, so the next call
        // reports it as PreviousRank. Teams without results have no rows to update and keep
        // reporting 999.
        if (updateLastScore)
        {
            using var transaction = connection.BeginTransaction();
            foreach (var standing in standings)
            {
                using var update = new SQLiteCommand(
                    "UPDATE Results SET LastScore = @rank WHERE TeamID = @team",
                    connection,
                    transaction);
                update.Parameters.AddWithValue("@rank", standing.Rank);
                update.Parameters.AddWithValue("@team", standing.TeamId);
                update.ExecuteNonQuery();
            }

            transaction.Commit();
        }

        return standings;
    }

    /// <summary>
    /// Uses the same doubled totals, ordering and dense ranking as GetStandings, and adds the
    /// player count and the number of rows with Joker = 1. It never writes LastScore.
    /// </summary>
    public IReadOnlyList<DrarinoResultView> GetResultsView()
    {
        EnsureSchema();
        using var connection = Open();
        using var command = new SQLiteCommand(@"
            SELECT t.TeamID, t.TeamName, t.TeamNumber, t.TeamNumberPlayers,
                   COALESCE(SUM(CASE WHEN r.Joker = 1 THEN CAST(r.Score AS INTEGER) * 2 ELSE CAST(r.Score AS INTEGER) END), 0) AS Total,
                   COALESCE(SUM(CASE WHEN r.Joker = 1 THEN 1 ELSE 0 END), 0) AS Doubles
              FROM Teams t
              LEFT JOIN Results r ON r.TeamID = t.TeamID
             WHERE COALESCE(t.TeamHide, 0) = 0
             GROUP BY t.TeamID, t.TeamName, t.TeamNumber, t.TeamNumberPlayers
             ORDER BY Total DESC, CAST(t.TeamNumber AS INTEGER), t.TeamName",
            connection);
        using var reader = command.ExecuteReader();
        var values = new List<DrarinoResultView>();
        var rank = 0;
        int? previousScore = null;
        while (reader.Read())
        {
            var total = ParseInt(reader["Total"]);
            if (previousScore != total) rank++;
            values.Add(new DrarinoResultView(
                Text(reader, "TeamID"),
                Text(reader, "TeamName"),
                ParseInt(reader["TeamNumber"]),
                ParseInt(reader["TeamNumberPlayers"]),
                total,
                rank,
                ParseInt(reader["Doubles"])));
            previousScore = total;
        }

        return values;
    }

    /// <summary>
    /// Unlike the standings queries, this includes hidden teams and orders by team number rather
    /// than total. It returns one row per team with the same doubled totals and computes no rank.
    /// </summary>
    public IReadOnlyList<DrarinoLegacyResultExportRow> GetLegacyResultExportRows()
    {
        EnsureSchema();
        using var connection = Open();
        using var command = new SQLiteCommand(@"
            SELECT t.TeamName, t.TeamNumber, t.TeamNumberPlayers, t.LeagueNumber,
                   COALESCE(SUM(CASE WHEN r.Joker = 1 THEN CAST(r.Score AS INTEGER) * 2 ELSE CAST(r.Score AS INTEGER) END), 0) AS Total
              FROM Teams t
              LEFT JOIN Results r ON r.TeamID = t.TeamID
            GROUP BY t.TeamID, t.TeamName, t.TeamNumber, t.TeamNumberPlayers, t.LeagueNumber
             ORDER BY CAST(t.TeamNumber AS INTEGER), t.TeamName", connection);
        using var reader = command.ExecuteReader();
        var rows = new List<DrarinoLegacyResultExportRow>();
        while (reader.Read())
        {
            rows.Add(new DrarinoLegacyResultExportRow(
                Text(reader, "TeamName"),
                ParseInt(reader["TeamNumber"]),
                ParseInt(reader["TeamNumberPlayers"]),
                ParseInt(reader["Total"]),
                ParseInt(reader["LeagueNumber"])));
        }
        return rows;
    }

    /// <summary>
    /// Adds a signed amount to a team's score for a round; zero returns before any database work.
    /// The round name is matched as given, without trimming. A missing result is created with the
    /// correction as its score and 'Score correction' as its answer, which makes
    /// EnterStandardResult refuse that row until it is cleared. An existing score is increased,
    /// treating null or empty text as 0, so "7" with -2 becomes 5.
    /// </summary>
    public void AddScoreCorrection(string roundName, string teamId, int correction)
    {
        if (correction == 0) return;

        EnsureSchema();
        using var connection = Open();
        using var findRound = new SQLiteCommand("SELECT RoundID FROM Rounds WHERE RoundName = @name", connection);
        findRound.Parameters.AddWithValue("@name", roundName);
        var roundId = findRound.ExecuteScalar()?.ToString()
                      ?? throw new InvalidOperationException($"The score round '{roundName}' was not found.");

        using var transaction = connection.BeginTransaction();
        var resultId = FindResultId(connection, transaction, roundId, teamId);

        if (resultId is null)
        {
            using var insert = new SQLiteCommand(
                "INSERT INTO Results (ResultID, RoundID, TeamID, Score, Joker, LastScore, Answer) VALUES (@id, @round, @team, @score, 0, 999, 'Score correction')",
                connection,
                transaction);
            insert.Parameters.AddWithValue("@id", Guid.NewGuid().ToString("N"));
            insert.Parameters.AddWithValue("@round", roundId);
            insert.Parameters.AddWithValue("@team", teamId);
            insert.Parameters.AddWithValue("@score", correction);
            insert.ExecuteNonQuery();
        }
        else
        {
            using var update = new SQLiteCommand(
                "UPDATE Results SET Score = CAST(COALESCE(NULLIF(Score, ''), '0') AS INTEGER) + @correction WHERE ResultID = @id",
                connection,
                transaction);
            update.Parameters.AddWithValue("@correction", correction);
            update.Parameters.AddWithValue("@id", resultId);
            update.ExecuteNonQuery();
        }

        transaction.Commit();
    }

    /// <summary>
    /// Clears results and round definitions but keeps teams. CreateGameRounds must therefore run
    /// again before scores can be entered, and HasRecoverableGame returns false afterwards.
    /// </summary>
    public void DeleteAllResults()
    {
        EnsureSchema();
        using var connection = Open();
        Execute(connection, null, "DELETE FROM Results");
        Execute(connection, null, "DELETE FROM Rounds");
    }

    /// <summary>
    /// Removes results together with teams in one transaction, so no result is left pointing at a
    /// deleted team. Round definitions are kept.
    /// </summary>
    public void DeleteAllTeams()
    {
        EnsureSchema();
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        Execute(connection, transaction, "DELETE FROM Results");
        Execute(connection, transaction, "DELETE FROM Teams");
        transaction.Commit();
    }

    /// <summary>
    /// Creates the database folder and any missing table, then adds LeagueNumber to a Teams table
    /// created without it; existing tables are otherwise left unchanged. It opens and closes its
    /// own connection, so callers open theirs afterwards.
    /// </summary>
    private void EnsureSchema()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_databasePath)!);
        using var connection = Open();
        Execute(connection, null, "CREATE TABLE IF NOT EXISTS Teams (TeamID TEXT PRIMARY KEY, TeamName TEXT, TeamNumber TEXT, TeamNumberPlayers TEXT, TeamHide INTEGER DEFAULT 0, LeagueNumber INTEGER DEFAULT 0)");
        // CREATE TABLE IF NOT EXISTS leaves an older Teams table unchanged, so the column is
        // checked separately and added with default 0.
        if (!ColumnExists(connection, "Teams", "LeagueNumber")) Execute(connection, null, "ALTER TABLE Teams ADD COLUMN LeagueNumber INTEGER DEFAULT 0");
        Execute(connection, null, "CREATE TABLE IF NOT EXISTS Rounds (RoundID TEXT PRIMARY KEY, RoundName TEXT, RoundNumber TEXT, MaxScore INTEGER DEFAULT 0)");
        Execute(connection, null, "CREATE TABLE IF NOT EXISTS Results (ResultID TEXT PRIMARY KEY, RoundID TEXT, TeamID TEXT, Joker INTEGER DEFAULT 0, LastScore INTEGER DEFAULT 999, Score TEXT, Answer TEXT)");
    }

    /// <summary>
    /// Returns an open connection that the caller owns and must dispose; each call creates a new
    /// one.
    /// </summary>
    private SQLiteConnection Open()
    {
        var connection = new SQLiteConnection($"Data Source={_databasePath};Version=3;");
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Runs a statement without parameters, enlisting it in the transaction when one is given and
    /// running it on its own when the transaction is null.
    /// </summary>
    private static void Execute(SQLiteConnection connection, SQLiteTransaction? transaction, string sql)
    {
        using var command = new SQLiteCommand(sql, connection, transaction);
        command.ExecuteNonQuery();
    }

    private static bool ColumnExists(SQLiteConnection connection, string table, string column)
    {
        using var command = new SQLiteCommand($"PRAGMA table_info({table})", connection);
        using var reader = command.ExecuteReader();
        while (reader.Read())
            if (string.Equals(reader["name"]?.ToString(), column, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Performs the same lookup as the public GetRoundId(string) but on the caller's connection and
    /// transaction. The round read and the writes that follow therefore share one transaction.
    /// </summary>
    private static string GetRoundId(
        SQLiteConnection connection,
        SQLiteTransaction transaction,
        string roundName)
    {
        using var command = new SQLiteCommand(
            "SELECT RoundID FROM Rounds WHERE RoundName = @name",
            connection,
            transaction);
        command.Parameters.AddWithValue("@name", roundName.Trim());
        return command.ExecuteScalar()?.ToString()
               ?? throw new InvalidOperationException($"The legacy score round '{roundName}' was not found.");
    }

    /// <summary>
    /// Returns a matching result identifier, or null when the team has no row for that round. LIMIT
    /// 1 picks a single row if more than one exists.
    /// </summary>
    private static string? FindResultId(
        SQLiteConnection connection,
        SQLiteTransaction transaction,
        string roundId,
        string teamId)
    {
        using var command = new SQLiteCommand(
            "SELECT ResultID FROM Results WHERE RoundID = @round AND TeamID = @team LIMIT 1",
            connection,
            transaction);
        command.Parameters.AddWithValue("@round", roundId);
        command.Parameters.AddWithValue("@team", teamId);
        return command.ExecuteScalar()?.ToString();
    }

    private static void EnsureUniqueTeam(
        SQLiteConnection connection,
        string? excludedTeamId,
        string name,
        int? number)
    {
        using (var nameCommand = new SQLiteCommand(
                   "SELECT COUNT(*) FROM Teams WHERE lower(trim(TeamName)) = lower(trim(@name)) AND (@excluded = '' OR TeamID <> @excluded)",
                   connection))
        {
            nameCommand.Parameters.AddWithValue("@name", name);
            nameCommand.Parameters.AddWithValue("@excluded", excludedTeamId ?? string.Empty);
            if (Convert.ToInt32(nameCommand.ExecuteScalar()) > 0)
                throw new InvalidOperationException("That team name is already in the game.");
        }

        if (number is null) return;
        using var numberCommand = new SQLiteCommand(
            "SELECT COUNT(*) FROM Teams WHERE CAST(TeamNumber AS INTEGER) = @number AND (@excluded = '' OR TeamID <> @excluded)",
            connection);
        numberCommand.Parameters.AddWithValue("@number", number.Value);
        numberCommand.Parameters.AddWithValue("@excluded", excludedTeamId ?? string.Empty);
        if (Convert.ToInt32(numberCommand.ExecuteScalar()) > 0)
            throw new InvalidOperationException("That team number is already in the game.");
    }

    /// <summary>
    /// Converts a column value to int, returning 0 for null, DBNull, empty, non-integer or
    /// out-of-range text. For example, "12" gives 12, while "" and "3.5" give 0.
    /// </summary>
    private static int ParseInt(object? value)
    {
        return int.TryParse(value?.ToString(), out var result) ? result : 0;
    }

    /// <summary>
    /// Returns the value's text with surrounding whitespace trimmed; null and DBNull both give an
    /// empty string.
    /// </summary>
    private static string Text(SQLiteDataReader reader, string column)
    {
        return reader[column]?.ToString()?.Trim() ?? string.Empty;
    }
}
