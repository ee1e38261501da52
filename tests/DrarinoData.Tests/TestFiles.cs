using System.Data.SQLite;
using Drarino.Data;

namespace DrarinoData.Tests;

/// <summary>
/// A temporary folder for one test, with a question set and a score database inside it.
/// </summary>
public sealed class TestFiles : IDisposable
{
    // The same placeholder value DrarinoLegacyDatabase opens the question set with.
    private const string Password = "<legacy-database-password>";

    public string Folder { get; } = Directory.CreateTempSubdirectory("drarino-tests-").FullName;
    public string QuestionSetPath => Path.Combine(Folder, "questions.db");

    public DrarinoScoreDatabase Scores() => new(Path.Combine(Folder, "scores", "DrarinoScores.db"));

    /// <summary>
    /// Six rounds, each with five standard questions (ids round*10+1 to +5) and one bonus (id
    /// round*10+9), all unused.
    /// </summary>
    public DrarinoLegacyDatabase QuestionSet(bool withImageName = true)
    {
        // Touching a Drarino.Data type first runs its module initializer, which maps the native
        // library onto the encrypting build.
        var database = new DrarinoLegacyDatabase(QuestionSetPath);
        using var connection = Open();
        Execute(connection, $"CREATE TABLE data (id INTEGER PRIMARY KEY, question TEXT, a4 TEXT, category TEXT, notes TEXT, {(withImageName ? "image_name TEXT, " : string.Empty)}rank INTEGER, question_type TEXT, used INTEGER)");
        for (var round = 1; round <= 6; round++)
        {
            for (var id = round * 10 + 1; id <= round * 10 + 5; id++) Insert(connection, id, round, string.Empty, withImageName);
            Insert(connection, round * 10 + 9, round, "bonus", withImageName);
        }
        return database;
    }

    /// <summary>
    /// Runs SQL of the test's own on the question set.
    /// </summary>
    public void Edit(string sql)
    {
        using var connection = Open();
        Execute(connection, sql);
    }

    private SQLiteConnection Open()
    {
        var connection = new SQLiteConnection($"Data Source={QuestionSetPath};Version=3;Password={Password};");
        connection.Open();
        return connection;
    }

    private static void Insert(SQLiteConnection connection, int id, int round, string type, bool withImageName)
    {
        using var command = new SQLiteCommand(withImageName
            ? "INSERT INTO data VALUES (@id, @question, @answer, 'Cat', '', '', @rank, @type, 0)"
            : "INSERT INTO data VALUES (@id, @question, @answer, 'Cat', '', @rank, @type, 0)", connection);
        command.Parameters.AddWithValue("@id", id);
        command.Parameters.AddWithValue("@question", $"Question {id}?");
        command.Parameters.AddWithValue("@answer", $"Answer {id}");
        command.Parameters.AddWithValue("@rank", round);
        command.Parameters.AddWithValue("@type", type);
        command.ExecuteNonQuery();
    }

    private static void Execute(SQLiteConnection connection, string sql)
    {
        using var command = new SQLiteCommand(sql, connection);
        command.ExecuteNonQuery();
    }

    public void Dispose()
    {
        SQLiteConnection.ClearAllPools();
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }
}
