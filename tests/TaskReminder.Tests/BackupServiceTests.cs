/*
 * Tests BackupService against real SQLite files. Each test instance gets its own temporary folder
 * and points XDG_DATA_HOME at it, so DatabasePath lands inside that folder. Dispose restores the
 * variable and deletes the folder. The tests cover a backup and restore round trip with its safety
 * copy, the refusal of unsuitable files before anything changes, and validation of an older but
 * sound database against a damaged one. The helpers open unpooled connections, so each file is
 * closed once its connection is disposed.
 */
using Microsoft.Data.Sqlite;

namespace TaskReminder.Tests;

/// <summary>
/// Runs on real SQLite files in a temporary folder. On Linux the local application data folder
/// follows XDG_DATA_HOME, so BackupService.DatabasePath points into that folder, never at the
/// user's own data.
/// </summary>
public sealed class BackupServiceTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "TaskReminder.Tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Kept so Dispose can put the variable back. If it was null, setting null removes the variable
    /// again.
    /// </summary>
    private readonly string? _previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public BackupServiceTests()
    {
        Directory.CreateDirectory(_folder);
        // This must be set before DatabasePath is read, because that path is computed on each
        // access.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _folder);
        // Where the folder does not follow XDG_DATA_HOME (on Windows), the tests stop here rather
        // than touch the user's database.
        Assert.StartsWith(_folder, BackupService.DatabasePath);
        BackupService.PrepareDatabaseLocation();
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previousDataHome);
        Directory.Delete(_folder, true);
    }

    [Fact]
    public void RestoreBackup_GivesBackTheBackedUpRows_AndKeepsTheReplacedDataInASafetyCopy()
    {
        CreateDatabase(BackupService.DatabasePath, "Zapłacić rachunek", "Zadzwonić do lekarza");
        var backupPath = Path.Combine(_folder, "kopia.db");

        // The backup is taken before the UPDATE, so the restore must bring back the original first
        // title, and the safety copy must hold the changed one.
        BackupService.CreateBackup(backupPath);
        Execute(BackupService.DatabasePath, "UPDATE Tasks SET Title = 'Zmienione' WHERE Id = 1;");
        var safetyCopyPath = BackupService.RestoreBackup(backupPath);

        Assert.Equal(new[] { "Zapłacić rachunek", "Zadzwonić do lekarza" }, ReadTitles(BackupService.DatabasePath));
        Assert.Equal(new[] { "Zmienione", "Zadzwonić do lekarza" }, ReadTitles(safetyCopyPath));
        // The safety copy lies beside the database, not beside the chosen backup.
        Assert.Equal(Path.GetDirectoryName(BackupService.DatabasePath), Path.GetDirectoryName(safetyCopyPath));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void RestoreBackup_RefusesAFileThatIsNotACopyOfTheProgram_BeforeAnythingIsReplaced(bool soundSqliteFile)
    {
        CreateDatabase(BackupService.DatabasePath, "Zapłacić rachunek");
        var chosenPath = Path.Combine(_folder, "wybrany.db");

        // There are two cases. A sound SQLite file lacking the three tables fails the table check.
        // A text file fails inside SQLite, and that error is rethrown as
        // InvalidOperationException.
        if (soundSqliteFile)
            Execute(chosenPath, "CREATE TABLE Notes (Text TEXT);");
        else
            File.WriteAllText(chosenPath, "To nie jest baza danych, tylko zwykły plik tekstowy z notatkami na cały tydzień.");

        Assert.Throws<InvalidOperationException>(() => BackupService.RestoreBackup(chosenPath));

        Assert.Equal(new[] { "Zapłacić rachunek" }, ReadTitles(BackupService.DatabasePath));
        // The only file in the database folder is the database itself, so no safety copy was
        // written. This shows validation ran before any replacing. The chosen file lies in the
        // outer test folder.
        Assert.Equal(new[] { BackupService.DatabasePath }, Directory.GetFiles(Path.GetDirectoryName(BackupService.DatabasePath)!));
    }

    [Fact]
    public void ValidateCurrentDatabase_AcceptsAnOlderSoundDatabase_AndRefusesADamagedFile()
    {
        // A database from before the program's tables is still sound, so it can be upgraded.
        Execute(BackupService.DatabasePath, "CREATE TABLE Tasks (Id INTEGER PRIMARY KEY, Title TEXT NOT NULL);");
        // Passes with only a bare Tasks table, because this check requires no tables.
        BackupService.ValidateCurrentDatabase();

        File.WriteAllText(BackupService.DatabasePath, "Uszkodzony plik, który nie jest już bazą danych SQLite ani jej kopią.");
        Assert.Throws<InvalidOperationException>(BackupService.ValidateCurrentDatabase);
    }

    /// <summary>
    /// Creates the three tables that RestoreBackup requires. Each title gets its own insert, so Ids
    /// run 1, 2, … in the order given, and the UPDATE on Id 1 relies on this.
    /// </summary>
    private static void CreateDatabase(string path, params string[] titles)
    {
        Execute(path, """
            CREATE TABLE Tasks (Id INTEGER PRIMARY KEY AUTOINCREMENT, Title TEXT NOT NULL);
            CREATE TABLE RecurrenceSeries (Id INTEGER PRIMARY KEY AUTOINCREMENT, Title TEXT NOT NULL);
            CREATE TABLE AppSettings (SettingKey TEXT PRIMARY KEY, SettingValue TEXT NOT NULL);
            """);

        foreach (var title in titles)
            Execute(path, "INSERT INTO Tasks (Title) VALUES ($title);", title);
    }

    /// <summary>
    /// Binds only $title. No open mode is given, so a missing file is created, which is how the
    /// test files come into being.
    /// </summary>
    private static void Execute(string path, string sql, string? title = null)
    {
        using var connection = Open(path);
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        if (title is not null)
            command.Parameters.AddWithValue("$title", title);
        command.ExecuteNonQuery();
    }

    private static List<string> ReadTitles(string path)
    {
        using var connection = Open(path);
        using var command = connection.CreateCommand();
        // Ordering by Id makes the list match insertion order for the comparisons.
        command.CommandText = "SELECT Title FROM Tasks ORDER BY Id;";
        using var reader = command.ExecuteReader();

        var titles = new List<string>();
        while (reader.Read())
            titles.Add(reader.GetString(0));
        return titles;
    }

    private static SqliteConnection Open(string path)
    {
        var connection = new SqliteConnection($"Data Source={path};Pooling=False");
        connection.Open();
        return connection;
    }
}
