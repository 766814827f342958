/*
 * Backs up the database file as one AES-256-GCM encrypted file and restores it byte for byte.
 * Layout: header tag (ASCII) | salt (16) | nonce (12) | tag (16) | ciphertext. The key is
 * PBKDF2-SHA256 over the format's passphrase and the file's salt; the header is authenticated data.
 * A restore decrypts fully before touching the database and then swaps the file in one move, so a
 * damaged or foreign backup leaves the current database as it was.
 */
using System.Security.Cryptography;
using System.Text;

namespace FortuneKit.Security;

public interface IApplicationBackupService
{
    /// <summary>Writes a new backup into the folder and returns its full path.</summary>
    Task<string> CreateBackupAsync(string destinationFolder);

    /// <summary>Replaces the database with the backup's content; throws InvalidDataException for a damaged or foreign file.</summary>
    Task RestoreBackupAsync(string backupPath);
}

public sealed class EncryptedBackupService(string databasePath, BackupFormat format) : IApplicationBackupService
{
    private const int SaltSize = 16;
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public async Task<string> CreateBackupAsync(string destinationFolder)
    {
        if (!File.Exists(databasePath))
            throw new FileNotFoundException("バックアップするデータベースがまだありません。", databasePath);

        byte[] plain;
        // The repositories may hold the file open; reading with shared write access still gets the
        // committed content because their connections close after each operation.
        await using (var source = new FileStream(databasePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            plain = new byte[source.Length];
            await source.ReadExactlyAsync(plain).ConfigureAwait(false);
        }

        var header = Encoding.ASCII.GetBytes(format.Header);
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var tag = new byte[TagSize];
        var cipher = new byte[plain.Length];
        using (var aes = new AesGcm(DeriveKey(salt), TagSize))
            aes.Encrypt(nonce, plain, cipher, tag, header);

        Directory.CreateDirectory(destinationFolder);
        var path = Path.Combine(Path.GetFullPath(destinationFolder),
            $"backup_{DateTime.Now:yyyyMMdd_HHmmss_fff}{format.FileExtension}");
        await using (var target = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
        {
            foreach (var part in new[] { header, salt, nonce, tag, cipher })
                await target.WriteAsync(part).ConfigureAwait(false);
        }
        return path;
    }

    public async Task RestoreBackupAsync(string backupPath)
    {
        var data = await File.ReadAllBytesAsync(backupPath).ConfigureAwait(false);
        var header = Encoding.ASCII.GetBytes(format.Header);
        var fixedSize = header.Length + SaltSize + NonceSize + TagSize;
        if (data.Length < fixedSize || !data.AsSpan(0, header.Length).SequenceEqual(header))
            throw new InvalidDataException("このファイルはこのアプリのバックアップではありません。");

        var salt = data.AsSpan(header.Length, SaltSize);
        var nonce = data.AsSpan(header.Length + SaltSize, NonceSize);
        var tag = data.AsSpan(header.Length + SaltSize + NonceSize, TagSize);
        var cipher = data.AsSpan(fixedSize);
        var plain = new byte[cipher.Length];
        try
        {
            using var aes = new AesGcm(DeriveKey(salt.ToArray()), TagSize);
            aes.Decrypt(nonce, cipher, tag, plain, header);
        }
        catch (AuthenticationTagMismatchException ex)
        {
            throw new InvalidDataException("バックアップファイルが壊れているため復元できません。", ex);
        }

        var target = Path.GetFullPath(databasePath);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var staging = target + ".restoring";
        await File.WriteAllBytesAsync(staging, plain).ConfigureAwait(false);
        File.Move(staging, target, overwrite: true);
    }

    private byte[] DeriveKey(byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(format.Passphrase), salt, format.KeyIterations, HashAlgorithmName.SHA256, 32);
}
