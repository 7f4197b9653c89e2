/*
 * Writes a copy of the current database to a chosen file, picking the method from the connection
 * string. When SqlConnectionStringBuilder finds an Initial Catalog, the SQL Server service backs
 * up that database with BACKUP DATABASE. Otherwise the string goes to the SQLite path, which
 * copies the open database into a new file through SqliteConnection.BackupDatabase. Both paths
 * return the path they were given.
 */
using System.IO;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;
using PayrollSystem.Infrastructure.Persistence;

namespace PayrollSystem.Presentation.Services;

/// <summary>
/// Backs up the current database using SQL Server's native BACKUP DATABASE
/// statement, writing a .bak file you can store anywhere. A connection string that
/// names no database is the program's SQLite file: it is copied with SQLite's online backup.
/// </summary>
public sealed class DatabaseBackupService
{
    public async Task<string> BackupAsync(string connectionString, string backupFilePath)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            throw new InvalidOperationException("Database connection string is missing.");
        }

        if (string.IsNullOrWhiteSpace(backupFilePath))
        {
            throw new InvalidOperationException("Choose a backup file path.");
        }

        // GetDirectoryName is empty for a bare name like "backup.bak", so a path that includes a
        // folder is required. The folder is created on this machine, while the TO DISK path below
        // is opened by the SQL Server service.
        var directory = Path.GetDirectoryName(backupFilePath);
        if (string.IsNullOrWhiteSpace(directory))
        {
            throw new InvalidOperationException("Invalid backup path.");
        }

        Directory.CreateDirectory(directory);

        var builder = new SqlConnectionStringBuilder(connectionString);
        var databaseName = builder.InitialCatalog;

        if (string.IsNullOrWhiteSpace(databaseName))
        {
            return await BackupSqliteAsync(connectionString, backupFilePath);
        }

        // A database name can't be a parameter, so it is bracket-quoted with any ] doubled, while
        // the file path is passed as a parameter. INIT overwrites existing backup sets in the
        // file, COPY_ONLY keeps this backup out of the regular backup sequence, and STATS reports
        // progress every 10 percent.
        var sql = $@"
BACKUP DATABASE [{databaseName.Replace("]", "]]")}]
TO DISK = @backupPath
WITH INIT, COPY_ONLY, COMPRESSION, STATS = 10;";

        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync();

        await using var command = new SqlCommand(sql, connection);
        command.Parameters.AddWithValue("@backupPath", backupFilePath);
        // Zero removes the command timeout, since a large backup can run well past the default 30
        // seconds.
        command.CommandTimeout = 0;

        await command.ExecuteNonQueryAsync();
        return backupFilePath;
    }

    private static async Task<string> BackupSqliteAsync(string connectionString, string backupFilePath)
    {
        // The configured string passes through SqliteConnectionHelper.Resolve before opening. The
        // destination has pooling off so disposing it really closes the backup file.
        await using var source = new SqliteConnection(SqliteConnectionHelper.Resolve(connectionString));
        await using var destination = new SqliteConnection(
            new SqliteConnectionStringBuilder { DataSource = backupFilePath, Pooling = false }.ToString());
        await source.OpenAsync();
        await destination.OpenAsync();
        source.BackupDatabase(destination);
        return backupFilePath;
    }
}
