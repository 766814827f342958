/*
 * What an application's encrypted backups look like: the ASCII tag at the start of every backup
 * file (also bound into the authentication tag, so a file of another product or format version is
 * refused), the file extension, and the passphrase and PBKDF2 iteration count the key is derived
 * from together with a random per-file salt. The desktop supplies one (KyuseiAppPlatform.BackupFormat).
 */
namespace FortuneKit.Security;

public sealed record BackupFormat(string Header, string FileExtension, string Passphrase, int KeyIterations = 200_000);
