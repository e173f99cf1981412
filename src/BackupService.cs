using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;

namespace TaskReminder;

/// <summary>
/// Owns the location of the database file and copies it to and from backups with SQLite's online
/// backup. Its own connections are not pooled, so no file stays open after a call.
/// </summary>
public static class BackupService
{
    public static string DatabasePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TaskReminder",
        "TaskReminder.db");

    public static void PrepareDatabaseLocation()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(DatabasePath)!);
    }

    /// <summary>
    /// Checks soundness only, so it holds both before and after InitializeDatabase upgrades the
    /// schema.
    /// </summary>
    public static void ValidateCurrentDatabase()
    {
        ValidateDatabase(DatabasePath);
    }

    public static void CreateBackup(string path)
    {
        // The save dialog has already asked about overwriting. The old file is removed because the
        // online backup cannot write into a file that is not a database.
        File.Delete(path);

        using var source = OpenConnection(DatabasePath, SqliteOpenMode.ReadOnly);
        using var target = OpenConnection(path, SqliteOpenMode.ReadWriteCreate);
        source.BackupDatabase(target);
    }

    /// <summary>
    /// The chosen file is checked before anything is replaced, and the current data is saved to a
    /// safety copy beside the database. The copy's data is then written into the open database
    /// rather than over its file, so pooled connections of the window do not block it. Returns the
    /// safety copy's path.
    /// </summary>
    public static string RestoreBackup(string path)
    {
        ValidateDatabase(path, "Tasks", "RecurrenceSeries", "AppSettings");

        var safetyCopyPath = Path.Combine(
            Path.GetDirectoryName(DatabasePath)!,
            "TaskReminder-przed-przywroceniem-" +
            DateTime.Now.ToString("yyyy-MM-dd-HHmmss-fff", CultureInfo.InvariantCulture) +
            ".db");
        CreateBackup(safetyCopyPath);

        using var source = OpenConnection(path, SqliteOpenMode.ReadOnly);
        using var target = OpenConnection(DatabasePath, SqliteOpenMode.ReadWrite);
        source.BackupDatabase(target);

        return safetyCopyPath;
    }

    private static void ValidateDatabase(string path, params string[] requiredTables)
    {
        try
        {
            using var connection = OpenConnection(path, SqliteOpenMode.ReadOnly);

            using (var check = connection.CreateCommand())
            {
                check.CommandText = "PRAGMA integrity_check;";

                if (check.ExecuteScalar() as string != "ok")
                    throw new InvalidOperationException("Plik bazy danych jest uszkodzony.");
            }

            foreach (var table in requiredTables)
            {
                using var command = connection.CreateCommand();
                command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = $name;";
                command.Parameters.AddWithValue("$name", table);

                if (Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) == 0)
                    throw new InvalidOperationException($"Plik nie jest kopią TaskReminder (brak tabeli {table}).");
            }
        }
        catch (SqliteException exception)
        {
            throw new InvalidOperationException("Plik nie jest poprawną bazą danych SQLite.", exception);
        }
    }

    private static SqliteConnection OpenConnection(string path, SqliteOpenMode mode)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = mode,
            Pooling = false
        };

        var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        return connection;
    }
}
