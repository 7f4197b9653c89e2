using System.IO;
using Microsoft.Data.SqlClient;

namespace PayrollSystem.Presentation.Services;

/// <summary>
/// Backs up the current database using SQL Server's native BACKUP DATABASE
/// statement, writing a .bak file you can store anywhere.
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
            throw new InvalidOperationException("Database name missing from connection string.");
        }

        var sql = $@"
BACKUP DATABASE [{databaseName.Replace("]", "]]")}]
TO DISK = @backupPath
WITH INIT, COPY_ONLY, COMPRESSION, STATS = 10;";

        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync();

        await using var command = new SqlCommand(sql, connection);
        command.Parameters.AddWithValue("@backupPath", backupFilePath);
        command.CommandTimeout = 0;

        await command.ExecuteNonQueryAsync();
        return backupFilePath;
    }
}
