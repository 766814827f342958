/*
 * Where KyuseiPro keeps its state on this PC: one data folder, %LOCALAPPDATA%\KyuseiPro, or the
 * folder named by the environment variable KYUSEIPRO_DATA_DIR (so a run on another machine can use
 * a temporary folder). The licence token, the JSON stores, the SQLite database and the local AI
 * model (LocalAiOptions.FromSettings, models/ below the folder) all live there. Also the product's
 * encrypted backup format (header, extension, passphrase).
 */
using System.IO;
using FortuneKit.Data.Sqlite;
using FortuneKit.LocalAi;
using FortuneKit.Security;

namespace KyuseiPro.Desktop;

public static class KyuseiAppPlatform
{
    public const string DataFolderVariable = "KYUSEIPRO_DATA_DIR";

    public static string DataFolder { get; } =
        Environment.GetEnvironmentVariable(DataFolderVariable) is { Length: > 0 } dir
            ? Path.GetFullPath(dir)
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "KyuseiPro");

    public static LocalAiOptions LocalAi { get; } = LocalAiOptions.FromSettings(DataFolder);

    public static string LicenseTokenPath => Path.Combine(DataFolder, "license.token");
    public static string ReportLayoutPath => Path.Combine(DataFolder, "report-layout.json");
    public static string CockpitNoteStorePath => Path.Combine(DataFolder, "cockpit-notes.json");
    public static string MailTemplateStorePath => Path.Combine(DataFolder, "mail-templates.json");
    public static string PractitionerProfilePath => Path.Combine(DataFolder, "practitioner-profile.json");
    public static string AppStatePath => Path.Combine(DataFolder, "app-state.json");
    public static string DatabasePath => Path.Combine(DataFolder, "kyusei.db");

    public static BackupFormat BackupFormat { get; } =
        new("KYUSEIPRO-BACKUP-1", ".kpbak", "KyuseiPro/backup/v1/9f3c2a", 200_000);

    public static SqliteDataOptions CreateDataOptions() => new(DatabasePath);
}
