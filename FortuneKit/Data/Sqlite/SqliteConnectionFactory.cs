/*
 * Opens connections to the database file named by SqliteDataOptions. The folder is created on the
 * first open, so a fresh install needs no setup step. Pooling is off: every connection closes its
 * file handle on dispose, which lets a backup restore replace the file between operations.
 */
using Microsoft.Data.Sqlite;

namespace FortuneKit.Data.Sqlite;

public interface ISqliteConnectionFactory
{
    Task<SqliteConnection> OpenAsync();
}

public sealed class SqliteConnectionFactory : ISqliteConnectionFactory
{
    private readonly string _databasePath;
    private readonly string _connectionString;

    public SqliteConnectionFactory(SqliteDataOptions options)
    {
        _databasePath = Path.GetFullPath(options.DatabasePath);
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = _databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false
        }.ToString();
    }

    public async Task<SqliteConnection> OpenAsync()
    {
        var folder = Path.GetDirectoryName(_databasePath);
        if (!string.IsNullOrEmpty(folder))
            Directory.CreateDirectory(folder);

        var connection = new SqliteConnection(_connectionString);
        try
        {
            await connection.OpenAsync().ConfigureAwait(false);
            return connection;
        }
        catch
        {
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }
}
