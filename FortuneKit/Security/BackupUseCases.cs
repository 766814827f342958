/*
 * Settings-screen backup and restore, as use cases over IApplicationBackupService.
 */
namespace FortuneKit.Security;

public sealed class CreateBackupUseCase(IApplicationBackupService backupService)
{
    /// <summary>Returns the path of the backup file written into the folder.</summary>
    public Task<string> ExecuteAsync(string destinationFolder) => backupService.CreateBackupAsync(destinationFolder);
}

public sealed class RestoreBackupUseCase(IApplicationBackupService backupService)
{
    public Task ExecuteAsync(string backupPath) => backupService.RestoreBackupAsync(backupPath);
}
