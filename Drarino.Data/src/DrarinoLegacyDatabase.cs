/*
 * Reads and updates a password-protected SQLite file whose `data` table holds the questions.
 * `rank` is the round, a blank or null `question_type` marks a standard question, 'bonus' marks
 * the bonus, and `used` flags questions already shown. Each public method opens and disposes its
 * own connection, read-only for queries and writable for updates. The methods cover setup checks
 * (`ValidateGameSetup`, `GetLegacyValidationIssues`), random selection of an unused question,
 * marking a question used, and restoring used flags when a game is recovered part way through.
 */
using System.Data.SQLite;

namespace Drarino.Data;

public sealed class DrarinoLegacyDatabase
{
    private readonly string _databasePath;
    private readonly string _password;

    public DrarinoLegacyDatabase(string databasePath)
    {
        // Storing the full path makes the existence check and the connection's Data Source point
        // at the same file, even if the working directory changes later.
        _databasePath = Path.GetFullPath(databasePath);
        _password = "<legacy-database-password>";
    }

    public IReadOnlyList<string> GetDataColumns()
    {
        using var connection = Open(readOnly: true);
        using var command = new SQLiteCommand("PRAGMA table_info(data)", connection);
        using var reader = command.ExecuteReader();
        var columns = new List<string>();
        while (reader.Read()) columns.Add(reader["name"].ToString() ?? string.Empty);
        return columns;
    }

    public int GetQuestionCount()
    {
        using var connection = Open(readOnly: true);
        using var command = new SQLiteCommand("SELECT COUNT(*) FROM data", connection);
        return Convert.ToInt32(command.ExecuteScalar());
    }

    public IReadOnlyList<DrarinoQuestion> GetAllQuestions()
    {
        using var connection = Open(readOnly: true);
        // Rows with a null or blank rank are left out. Within each rank, standard questions (null
        // or '' type) sort before 'bonus', then by id.
        using var command = new SQLiteCommand("""
            SELECT id, question, a4, category, notes, image_name, rank, question_type
              FROM data
             WHERE rank IS NOT NULL AND TRIM(CAST(rank AS TEXT)) <> ''
             ORDER BY rank, question_type, id
            """, connection);
        using var reader = command.ExecuteReader();
        var questions = new List<DrarinoQuestion>();
        while (reader.Read()) questions.Add(ReadQuestion(reader));
        return questions;
    }

    public IReadOnlyDictionary<int, (int StandardCount, int BonusCount)> GetAvailableQuestionCounts()
    {
        using var connection = Open(readOnly: true);
        // A `question_type` other than blank, null or 'bonus' is counted in neither sum.
        using var command = new SQLiteCommand("""
            SELECT rank,
                   SUM(CASE WHEN question_type = '' OR question_type IS NULL THEN 1 ELSE 0 END) AS standard_count,
                   SUM(CASE WHEN question_type = 'bonus' THEN 1 ELSE 0 END) AS bonus_count
              FROM data
             WHERE rank IS NOT NULL AND TRIM(CAST(rank AS TEXT)) <> ''
             GROUP BY rank
             ORDER BY rank
            """, connection);
        using var reader = command.ExecuteReader();
        var counts = new Dictionary<int, (int StandardCount, int BonusCount)>();
        while (reader.Read())
        {
            counts[Convert.ToInt32(reader["rank"])] =
                (Convert.ToInt32(reader["standard_count"]), Convert.ToInt32(reader["bonus_count"]));
        }
        return counts;
    }

    public IReadOnlyList<string> GetLegacyValidationIssues()
    {
        using var connection = Open(readOnly: true);
        var issues = new List<string>();

        // The missing-question check below selects `image_name`, so the remaining checks are
        // skipped when that column is absent.
        if (!ColumnExists(connection, "data", "image_name"))
        {
            issues.Add("Error - missing new database field: 'image_name'");
            return issues;
        }

        AddRecordIssues(connection, """
            SELECT id FROM data
             WHERE (question_type = '' OR question_type IS NULL)
               AND (question = '' OR question IS NULL OR a4 = '' OR a4 IS NULL)
            """, issues, "Suspect missing question and answer (Question - a4 Answer fields)");
        AddRecordIssues(connection, "SELECT id FROM data WHERE category = '' OR category IS NULL", issues, "Missing Category");

        using (var missingImageCommand = new SQLiteCommand(
            "SELECT id, image_name, question_type FROM data WHERE question = '' OR question IS NULL", connection))
        using (var missingImageReader = missingImageCommand.ExecuteReader())
        {
            // A row with no question text passes only when it is a bonus with an image name. A
            // standard row with an image, or a bonus without one, is reported. The 'bonus' match
            // here is case-sensitive.
            while (missingImageReader.Read())
            {
                var imageName = missingImageReader["image_name"]?.ToString();
                var questionType = missingImageReader["question_type"]?.ToString();
                if (string.IsNullOrWhiteSpace(imageName) ||
                    !string.Equals(questionType, "bonus", StringComparison.Ordinal))
                {
                    issues.Add($"Database record ID: {missingImageReader["id"]} - Missing Question");
                }
            }
        }

        AddRecordIssues(connection, """
            SELECT id FROM data
             WHERE (rank = '' OR rank IS NULL)
               AND (question_type = '' OR question_type IS NULL)
            """, issues, "Suspect question should have it's rank field set");
        AddRecordIssues(
            connection,
            "SELECT id FROM data WHERE question_type = 'bonus' AND (rank = '' OR rank IS NULL)",
            issues,
            "Warning, Bonus question does not have it's rank field set");

        // Duplicate bonus questions are reported for all six rounds. A missing bonus is reported
        // only for rounds 1 to 4, the minimum game length.
        for (var round = 1; round <= 6; round++)
        {
            var bonusCount = ScalarInt(connection,
                "SELECT COUNT(*) FROM data WHERE question_type = 'bonus' AND rank = @round", round);
            if (bonusCount > 1) issues.Add($"Warning, Duplicate round {round} bonus question");
            else if (bonusCount < 1 && round <= 4) issues.Add($"Warning, No round {round} bonus question");
        }

        // Only unused standard questions count, so a round whose questions were already played is
        // reported even when it has enough rows.
        for (var round = 1; round <= 4; round++)
        {
            var useable = ScalarInt(connection, """
                SELECT COUNT(*) FROM data
                 WHERE used = 0 AND (question_type = '' OR question_type IS NULL) AND rank = @round
                """, round);
            if (useable < 4) issues.Add($"Warning, Not enough useable Round {round} questions");
        }

        AddRecordIssues(connection, "SELECT id FROM data WHERE length(question) > 180", issues,
            "Warning, question length very long (>180 chars)");

        // 16 is four rounds times the four standard questions in each.
        var standardCount = ScalarInt(connection,
            "SELECT COUNT(*) FROM data WHERE question_type = '' OR question_type IS NULL");
        if (standardCount < 16)
        {
            issues.Add($"Warning - There are only {standardCount} non bonus questions!");
            issues.Add("Check the database 'question_type' field to ensure it only contains the text 'bonus' or is blank.");
        }

        return issues;
    }

    public GameSetupValidation ValidateGameSetup(int rounds)
    {
        // A bad round count returns before the database is opened.
        if (rounds is < 4 or > 6)
            return new GameSetupValidation(rounds, ["Choose 4, 5, or 6 rounds."]);

        var counts = GetAvailableQuestionCounts();
        var issues = new List<string>();
        for (var round = 1; round <= rounds; round++)
        {
            // A round with no rows leaves `roundCounts` at (0, 0). That round then gets both the
            // "Not enough" and the "No bonus" issue.
            counts.TryGetValue(round, out var roundCounts);
            // Questions 1 to 4 of a round are standard and question 5 is the bonus, so each round
            // needs at least four standard questions and exactly one bonus. Used flags are not
            // considered here, because `Start` resets them.
            if (roundCounts.StandardCount < 4) issues.Add($"Not enough valid Round {round} questions.");
            if (roundCounts.BonusCount != 1)
                issues.Add(roundCounts.BonusCount == 0
                    ? $"No Round {round} bonus question."
                    : $"Duplicate Round {round} bonus question.");
        }

        return new GameSetupValidation(rounds, issues);
    }

    public int ResetUsedQuestions()
    {
        using var connection = Open(readOnly: false);
        using var command = new SQLiteCommand("UPDATE data SET used = '0'", connection);
        // Returns the number of rows updated, which is every row in the table.
        return command.ExecuteNonQuery();
    }

    public DrarinoQuestion? SelectUnusedQuestion(int round, bool bonus)
    {
        using var connection = Open(readOnly: true);
        // `ORDER BY RANDOM() LIMIT 1` picks one matching row at random. The method returns null
        // when nothing matches.
        using var command = new SQLiteCommand(bonus
            ? "SELECT id, question, a4, category, notes, image_name, rank, question_type FROM data WHERE used = 0 AND question_type = 'bonus' AND rank = @round ORDER BY RANDOM() LIMIT 1"
            : "SELECT id, question, a4, category, notes, image_name, rank, question_type FROM data WHERE used = 0 AND (question_type = '' OR question_type IS NULL) AND rank = @round ORDER BY RANDOM() LIMIT 1", connection);
        command.Parameters.AddWithValue("@round", round);
        using var reader = command.ExecuteReader();
        return reader.Read() ? ReadQuestion(reader) : null;
    }

    public void MarkQuestionUsed(string questionId)
    {
        using var connection = Open(readOnly: false);
        using var command = new SQLiteCommand("UPDATE data SET used = '1' WHERE id = @id", connection);
        command.Parameters.AddWithValue("@id", questionId);
        // Throws unless exactly one row has this id.
        if (command.ExecuteNonQuery() != 1)
            throw new InvalidOperationException("The selected question could not be marked as used.");
    }

    /// <summary>
    /// Restores used flags so play can resume at the given round and question. Bonus questions for
    /// this round and later rounds are unmarked, and so are standard questions of later rounds.
    /// Standard questions of this round are unmarked only as far as needed so that one is available
    /// for each remaining standard slot.
    /// </summary>
    public void PrepareRecovery(int startingRound, int startingQuestion)
    {
        if (startingRound is < 1 or > 6) throw new ArgumentOutOfRangeException(nameof(startingRound));
        if (startingQuestion is < 1 or > 5) throw new ArgumentOutOfRangeException(nameof(startingQuestion));

        using var connection = Open(readOnly: false);
        using var transaction = connection.BeginTransaction();

        using var resetBonus = new SQLiteCommand(
            "UPDATE data SET used = '0' WHERE rank >= @round AND question_type = 'bonus'", connection, transaction);
        resetBonus.Parameters.AddWithValue("@round", startingRound);
        resetBonus.ExecuteNonQuery();

        using var resetStandard = new SQLiteCommand(
            "UPDATE data SET used = '0' WHERE rank > @round AND (question_type = '' OR question_type IS NULL)",
            connection,
            transaction);
        resetStandard.Parameters.AddWithValue("@round", startingRound);
        resetStandard.ExecuteNonQuery();

        // Questions 1 to 4 are standard. Starting at question 2 needs 3 standard questions (2, 3
        // and 4), while starting at question 5 needs none, because only the bonus remains.
        var questionsToReset = 5 - startingQuestion;
        if (questionsToReset > 0)
        {
            using var unusedCommand = new SQLiteCommand("""
                SELECT COUNT(*) FROM data
                 WHERE rank = @round AND used = 0
                   AND (question_type = '' OR question_type IS NULL)
                """, connection, transaction);
            unusedCommand.Parameters.AddWithValue("@round", startingRound);
            var unused = Convert.ToInt32(unusedCommand.ExecuteScalar());
            // For example, 3 needed with 1 still unused gives a shortfall of 2, and two played
            // questions are unmarked.
            var shortfall = Math.Max(0, questionsToReset - unused);
            if (shortfall > 0)
            {
                // When a `date_used` column exists, the earliest-played questions are unmarked
                // first; otherwise the lowest ids are.
                var dateUsedOrdering = ColumnExists(connection, "data", "date_used")
                    ? "ORDER BY date_used ASC, id ASC"
                    : "ORDER BY id ASC";
                // The `$$` raw string splices in only the ordering clause. Round and count are
                // still bound as parameters.
                using var resetSeen = new SQLiteCommand($$"""
                    UPDATE data SET used = '0'
                     WHERE id IN (
                         SELECT id FROM data
                          WHERE rank = @round AND used <> 0
                            AND (question_type = '' OR question_type IS NULL)
                          {{dateUsedOrdering}} LIMIT @count
                     )
                    """, connection, transaction);
                resetSeen.Parameters.AddWithValue("@round", startingRound);
                resetSeen.Parameters.AddWithValue("@count", shortfall);
                resetSeen.ExecuteNonQuery();
            }
        }

        // All updates take effect together. If anything throws before this line, disposing the
        // uncommitted transaction rolls them back.
        transaction.Commit();
    }

    public bool IsQuestionUsed(string questionId)
    {
        using var connection = Open(readOnly: true);
        using var command = new SQLiteCommand("SELECT used FROM data WHERE id = @id", connection);
        command.Parameters.AddWithValue("@id", questionId);
        var value = command.ExecuteScalar();
        // An id that matches no row returns false.
        return value is not null && Convert.ToInt32(value) != 0;
    }

    private SQLiteConnection Open(bool readOnly)
    {
        // The check happens before connecting, so a missing file gives a `FileNotFoundException`
        // naming the path.
        if (!File.Exists(_databasePath))
            throw new FileNotFoundException("Drarino question set was not found.", _databasePath);

        var connection = new SQLiteConnection($"Data Source={_databasePath};Version=3;Password={_password};Read Only={readOnly};");
        connection.Open();

        return connection;
    }

    private static bool ColumnExists(SQLiteConnection connection, string table, string column)
    {
        using var command = new SQLiteCommand($"PRAGMA table_info({table})", connection);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            if (string.Equals(
                    reader["name"]?.ToString(),
                    column,
                    StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    private static void AddRecordIssues(
        SQLiteConnection connection,
        string sql,
        ICollection<string> issues,
        string message)
    {
        using var command = new SQLiteCommand(sql, connection);
        using var reader = command.ExecuteReader();
        while (reader.Read()) issues.Add($"Database record ID: {reader["id"]} - {message}");
    }

    private static int ScalarInt(SQLiteConnection connection, string sql, int? round = null)
    {
        using var command = new SQLiteCommand(sql, connection);
        if (round is not null) command.Parameters.AddWithValue("@round", round.Value);
        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>
    /// Text columns are trimmed, and a null value reads as an empty string. Every query that
    /// reaches here filters rank to a non-blank or matching value before it is converted. The bonus
    /// test here ignores case, unlike the SQL filters.
    /// </summary>
    private static DrarinoQuestion ReadQuestion(SQLiteDataReader reader) => new(
        reader["id"].ToString()?.Trim() ?? string.Empty,
        reader["question"].ToString()?.Trim() ?? string.Empty,
        reader["a4"].ToString()?.Trim() ?? string.Empty,
        reader["category"].ToString()?.Trim() ?? string.Empty,
        reader["notes"].ToString()?.Trim() ?? string.Empty,
        reader["image_name"].ToString()?.Trim() ?? string.Empty,
        Convert.ToInt32(reader["rank"]),
        string.Equals(reader["question_type"].ToString(), "bonus", StringComparison.OrdinalIgnoreCase));
}
