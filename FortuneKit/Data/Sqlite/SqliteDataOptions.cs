/*
 * Where the program's SQLite database lives. The desktop creates one instance at startup
 * (KyuseiAppPlatform.CreateDataOptions) and the connection factory and the backup service read the
 * same path, so a backup always covers the file the repositories write.
 */
namespace FortuneKit.Data.Sqlite;

public sealed record SqliteDataOptions(string DatabasePath);
