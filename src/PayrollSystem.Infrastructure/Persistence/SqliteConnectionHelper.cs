using Microsoft.Data.Sqlite;

namespace PayrollSystem.Infrastructure.Persistence;

/// <summary>Resolves SQLite paths so installed builds are not tied to the build machine project folder.</summary>
public static class SqliteConnectionHelper
{
    /// <summary>Default database location under the user's local application data folder.</summary>
    public static string DefaultDatabasePath
    {
        get
        {
            var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(root, "HomePayroll", "HomePayroll.db");
        }
    }

    public static string DefaultConnectionString => new SqliteConnectionStringBuilder
    {
        DataSource = DefaultDatabasePath
    }.ToString();

    /// <summary>Returns a connection string with an absolute data source, creating the folder if needed.</summary>
    public static string Resolve(string? configuredConnectionString)
    {
        // Environment variables are expanded before parsing, so a configured string can name
        // per-user folders.
        var builder = new SqliteConnectionStringBuilder(string.IsNullOrWhiteSpace(configuredConnectionString)
            ? DefaultConnectionString
            : Environment.ExpandEnvironmentVariables(configuredConnectionString.Trim()));

        // A bare "HomePayroll.db" would otherwise resolve against the current working directory,
        // so it is treated like an empty data source and redirected to the default path.
        if (string.IsNullOrWhiteSpace(builder.DataSource)
            || builder.DataSource.Equals("HomePayroll.db", StringComparison.OrdinalIgnoreCase))
            builder.DataSource = DefaultDatabasePath;

        var path = Path.GetFullPath(builder.DataSource);
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);

        builder.DataSource = path;
        return builder.ToString();
    }

    public static string GetDatabaseFilePath(string? connectionString)
    {
        // Going through Resolve means this lookup also creates the database folder.
        var resolved = Resolve(connectionString);
        var builder = new SqliteConnectionStringBuilder(resolved);
        return Path.GetFullPath(builder.DataSource);
    }
}
