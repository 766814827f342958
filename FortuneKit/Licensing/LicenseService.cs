/*
 * The licence format. A request code is 16 Crockford base32 characters (four groups of four) taken
 * from SHA-256 over the product id and the serial, so one PC and account always give one code. A
 * token is base64url(payload JSON) "." base64url(ECDSA P-256 / SHA-256 signature, IEEE P1363) over
 * the encoded payload text; the payload names the request code, the reason (purchase or beta) and
 * the issue time. Verify checks the signature against a public key PEM first and only then reads
 * the payload and compares its request code with the expected one.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FortuneKit.Licensing;

public interface ILicenseService
{
    string CreateRequestCode(string productId, string serial);
    string IssueToken(ECDsa privateKey, string requestCode, string reason, DateTimeOffset issuedAt);
    LicenseVerification Verify(string? token, string publicKeyPem, string expectedRequestCode);
}

public sealed record LicenseTokenPayload(
    [property: JsonPropertyName("v")] int Version,
    [property: JsonPropertyName("req")] string RequestCode,
    [property: JsonPropertyName("reason")] string Reason,
    [property: JsonPropertyName("iat")] DateTimeOffset IssuedAt);

public sealed record LicenseVerification(bool IsValid, string Detail);

public sealed class LicenseService : ILicenseService
{
    internal const string Base32Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    public string CreateRequestCode(string productId, string serial)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes("KYP-REQ-v1\n" + productId + "\n" + serial));
        return Group(ToBase32(hash, 16));
    }

    /// <summary>
    /// Upper-cases the code and drops spaces and hyphens, then regroups it; null when what is left
    /// is not 16 base32 characters.
    /// </summary>
    public static string? NormalizeRequestCode(string? code)
    {
        if (code is null)
        {
            return null;
        }
        var chars = code.ToUpperInvariant().Where(c => c is not ('-' or ' ' or '\t' or '\r' or '\n')).ToArray();
        return chars.Length == 16 && chars.All(c => Base32Alphabet.Contains(c)) ? Group(new string(chars)) : null;
    }

    public string IssueToken(ECDsa privateKey, string requestCode, string reason, DateTimeOffset issuedAt)
    {
        var payload = new LicenseTokenPayload(1, requestCode, reason, issuedAt.ToUniversalTime());
        var encoded = Base64UrlEncode(JsonSerializer.SerializeToUtf8Bytes(payload));
        var signature = privateKey.SignData(Encoding.ASCII.GetBytes(encoded), HashAlgorithmName.SHA256);
        return encoded + "." + Base64UrlEncode(signature);
    }

    public LicenseVerification Verify(string? token, string publicKeyPem, string expectedRequestCode)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return new(false, "ライセンストークンが空です。");
        }
        var parts = token.Trim().Split('.');
        byte[]? payloadBytes = parts.Length == 2 ? Base64UrlDecode(parts[0]) : null;
        byte[]? signature = parts.Length == 2 ? Base64UrlDecode(parts[1]) : null;
        if (payloadBytes is null || signature is null || payloadBytes.Length == 0 || signature.Length == 0)
        {
            return new(false, "ライセンストークンの形式が正しくありません。");
        }

        bool signatureOk;
        try
        {
            using var key = ECDsa.Create();
            key.ImportFromPem(publicKeyPem);
            signatureOk = key.VerifyData(Encoding.ASCII.GetBytes(parts[0]), signature, HashAlgorithmName.SHA256);
        }
        catch (Exception ex) when (ex is CryptographicException or ArgumentException)
        {
            return new(false, "ライセンスの公開鍵を読み込めません: " + ex.Message);
        }
        if (!signatureOk)
        {
            return new(false, "署名が一致しません（本製品の鍵で発行されたトークンではありません）。");
        }

        LicenseTokenPayload? payload;
        try
        {
            payload = JsonSerializer.Deserialize<LicenseTokenPayload>(payloadBytes);
        }
        catch (JsonException)
        {
            payload = null;
        }
        if (payload is null || payload.Version != 1 || string.IsNullOrEmpty(payload.RequestCode))
        {
            return new(false, "ライセンストークンの内容を読み取れません。");
        }
        if (!string.Equals(NormalizeRequestCode(payload.RequestCode), NormalizeRequestCode(expectedRequestCode), StringComparison.Ordinal))
        {
            return new(false, "このPC用のトークンではありません（要求コードが一致しません）。");
        }
        return new(true, $"製品版ライセンス（{payload.Reason}、{payload.IssuedAt:yyyy-MM-dd} 発行）");
    }

    internal static string ToBase32(byte[] bytes, int length)
    {
        var sb = new StringBuilder(length);
        int buffer = 0, bits = 0, index = 0;
        while (sb.Length < length)
        {
            if (bits < 5)
            {
                buffer = (buffer << 8) | bytes[index++];
                bits += 8;
            }
            sb.Append(Base32Alphabet[(buffer >> (bits - 5)) & 31]);
            bits -= 5;
        }
        return sb.ToString();
    }

    internal static string Group(string text) => string.Join("-", text.Chunk(4).Select(c => new string(c)));

    private static string Base64UrlEncode(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[]? Base64UrlDecode(string text)
    {
        var s = text.Replace('-', '+').Replace('_', '/');
        s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
        var buffer = new byte[s.Length];
        return Convert.TryFromBase64String(s, buffer, out var written) ? buffer[..written] : null;
    }
}
