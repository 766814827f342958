/*
 * The seller's side of licensing, run headless by --license-keygen, --license-issue and
 * --license-batch. GenerateKeys writes a P-256 key pair (private key PKCS#8 PEM, public key PEM);
 * IssueToken signs a token for one request code with the private key; GenerateBatch writes sales
 * serials PREFIX-XXXX-XXXX-XXXX-CCCC whose last group is derived from the private key; no code
 * checks serials. Results go to the console, errors to stderr; on an error nothing is written.
 * The return value tells success (App ignores it).
 */
using System.Security.Cryptography;
using System.Text;

namespace FortuneKit.Licensing;

public static class LicenseCli
{
    public const string PrivateKeyFileName = "license-private.pem";
    public const string PublicKeyFileName = "license-public.pem";

    public static bool GenerateKeys(string dir)
    {
        var privatePath = Path.Combine(dir, PrivateKeyFileName);
        var publicPath = Path.Combine(dir, PublicKeyFileName);
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Directory.CreateDirectory(dir);
        File.WriteAllText(privatePath, key.ExportPkcs8PrivateKeyPem() + "\n");
        File.WriteAllText(publicPath, key.ExportSubjectPublicKeyInfoPem() + "\n");
        Console.WriteLine($"鍵ペアを生成しました: {privatePath} / {publicPath}");
        return true;
    }

    public static bool IssueToken(string? keyPath, string? requestCode, string reason, string? outPath)
    {
        var code = LicenseService.NormalizeRequestCode(requestCode);
        if (code is null)
        {
            Console.Error.WriteLine($"--request に要求コード（XXXX-XXXX-XXXX-XXXX）を指定してください。指定値: {requestCode}");
            return false;
        }
        using var key = LoadPrivateKey(keyPath);
        if (key is null)
        {
            return false;
        }
        var token = new LicenseService().IssueToken(key, code, reason, DateTimeOffset.UtcNow);
        return Emit(token, outPath, $"トークンを発行しました（{code}, {reason}）");
    }

    public static bool GenerateBatch(string? keyPath, int count, string? outPath, string prefix)
    {
        using var key = LoadPrivateKey(keyPath);
        if (key is null)
        {
            return false;
        }
        using var hmac = new HMACSHA256(SHA256.HashData(key.ExportParameters(true).D!));
        var lead = string.IsNullOrWhiteSpace(prefix) ? "" : prefix.Trim() + "-";
        var serials = new List<string>();
        for (var i = 0; i < count; i++)
        {
            var body = LicenseService.ToBase32(RandomNumberGenerator.GetBytes(8), 12);
            var check = LicenseService.ToBase32(hmac.ComputeHash(Encoding.ASCII.GetBytes(body)), 4);
            serials.Add(lead + LicenseService.Group(body + check));
        }
        return Emit(string.Join(Environment.NewLine, serials) + Environment.NewLine, outPath, $"シリアルを{count}件生成しました");
    }

    /// <summary>Loads a P-256 private key PEM; null after an error line. A missing path means license-private.pem in the current folder.</summary>
    private static ECDsa? LoadPrivateKey(string? keyPath)
    {
        var path = keyPath ?? Path.Combine(Environment.CurrentDirectory, PrivateKeyFileName);
        if (!File.Exists(path))
        {
            Console.Error.WriteLine($"秘密鍵が見つかりません: {path}（--key で指定してください）");
            return null;
        }
        var key = ECDsa.Create();
        try
        {
            key.ImportFromPem(File.ReadAllText(path));
            return key;
        }
        catch (Exception ex) when (ex is CryptographicException or ArgumentException)
        {
            key.Dispose();
            Console.Error.WriteLine($"秘密鍵を読み込めません: {path}（{ex.Message}）");
            return null;
        }
    }

    private static bool Emit(string text, string? outPath, string message)
    {
        if (outPath is null)
        {
            Console.WriteLine(text.TrimEnd());
            return true;
        }
        var dir = Path.GetDirectoryName(Path.GetFullPath(outPath));
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }
        File.WriteAllText(outPath, text);
        Console.WriteLine($"{message}: {outPath}");
        return true;
    }
}
