/*
 * Licence stack (FortuneKit.Licensing): request codes, activation against the shipped public key,
 * the unlicensed start and the seller's CLI. Every test works in its own temp folder; none holds
 * a key that passes the shipped public key.
 */
using FortuneKit.Licensing;

namespace KyuseiPro.Tests;

public sealed class LicensingTests : IDisposable
{
    // App.xaml.cs ConfigureServices の埋め込み公開鍵。
    private const string ShippedPem = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEZS0ESarpzaUQv5PHQO+XGeTJR86P\ndgizjQ8HmKbYgJj5+hAdC2DeuS/mcLdtBrEfcJLiwjlSGI7SILLzw2oF0A==\n-----END PUBLIC KEY-----\n";
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own fresh temporary
    /// folder, and Dispose removes it with everything in it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("kyp-lic-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// The state folder does not exist until something writes the token, so the File.Exists checks
    /// below show whether an activation stored anything.
    /// </summary>
    private string TokenPath => Path.Combine(_dir, "state", "license.token");

    /// <summary>
    /// Each call builds a new manager, by default verifying against the shipped public key, so a
    /// status read after an activation comes from a separate instance rather than the one that
    /// activated.
    /// </summary>
    private LicenseManager Manager(string pem = ShippedPem, LicenseOptions? options = null) =>
        new(new LicenseService(), pem, TokenPath, options);

    /// <summary>
    /// The key pair comes from the CLI, not from the shipped key, so its tokens pass only a manager
    /// given the matching public key file.
    /// </summary>
    private string IssueWithFreshKey(string requestCode)
    {
        Assert.True(LicenseCli.GenerateKeys(_dir));
        var outPath = Path.Combine(_dir, "token.txt");
        // The token is written for the given request code with "purchase" as its kind; the
        // activation detail later echoes that word.
        Assert.True(LicenseCli.IssueToken(Path.Combine(_dir, LicenseCli.PrivateKeyFileName), requestCode, "purchase", outPath));
        return File.ReadAllText(outPath);
    }

    [Fact]
    public void RequestCode_IsStablePerProductAndSerial()
    {
        var useCase = new CreateManualActivationRequestUseCase(Manager());
        var code = useCase.Execute("PRO-LICENSE", "PC1|taro").RequestCode;
        // Four groups of four uppercase letters or digits joined by hyphens, for example
        // "AB12-CD34-EF56-GH78".
        Assert.Matches("^[0-9A-Z]{4}(-[0-9A-Z]{4}){3}$", code);
        Assert.Equal(code, useCase.Execute("PRO-LICENSE", "PC1|taro").RequestCode);
        // The code depends on both inputs: changing only the serial or only the product gives a
        // different code.
        Assert.NotEqual(code, useCase.Execute("PRO-LICENSE", "PC2|taro").RequestCode);
        Assert.NotEqual(code, useCase.Execute("OTHER", "PC1|taro").RequestCode);
    }

    [Fact]
    public void TokenFromFreshKey_IsRefusedByShippedKey_AndNothingIsStored()
    {
        // The serial takes the same machine|user shape as "PC1|taro".
        var request = new CreateManualActivationRequestUseCase(Manager()).Execute("PRO-LICENSE", Environment.MachineName + "|" + Environment.UserName);
        var token = IssueWithFreshKey(request.RequestCode);

        var status = new ActivateLicenseUseCase(Manager()).Execute(token.Trim());
        // The test folds the outcome into one string, so a failed assertion shows whether
        // activation succeeded and with what detail.
        var line = status.IsActivated ? "ACTIVATED: " + status.Detail : "FAILED: " + status.Detail;
        Assert.StartsWith("FAILED: 署名が一致しません", line);
        Assert.False(File.Exists(TokenPath));

        // A token file put in place by hand is re-verified and does not count either.
        Directory.CreateDirectory(Path.GetDirectoryName(TokenPath)!);
        // The raw token is placed where an activation would store it; the status read must verify
        // it again rather than trust the file.
        File.WriteAllText(TokenPath, token);
        var stored = new GetLicenseStatusUseCase(Manager()).Execute();
        Assert.True(stored.IsTrial);
        Assert.False(stored.IsActivated);
        Assert.Contains("署名", stored.Detail);
    }

    [Fact]
    public void Token_IsCheckedForSignatureContentAndMachine()
    {
        // Round trip with a test key pair handed to a test manager (never the shipped key): it shows
        // the CLI's token format is what the manager verifies, and what each check refuses.
        var own = Manager().CreateRequest("PRO-LICENSE", "PC1|taro").RequestCode;
        var token = IssueWithFreshKey(own);
        var testPem = File.ReadAllText(Path.Combine(_dir, LicenseCli.PublicKeyFileName));
        // The serial matches the one the request code was made from, so only the deliberate
        // changes below cause refusals.
        var options = new LicenseOptions { Serial = "PC1|taro" };

        var parts = token.Split('.');
        // Flips the second-last character of the first dot-separated segment between 'A' and 'B',
        // so it always differs: "...xAz.sig" becomes "...xBz.sig", and the second segment stays as
        // it was.
        var tampered = parts[0][..^2] + (parts[0][^2] == 'A' ? 'B' : 'A') + parts[0][^1] + "." + parts[1];
        Assert.Contains("署名", Manager(testPem, options).Activate(tampered).Detail);
        // The copy differs only in its serial, so the signature is valid but the request code
        // derived on this "machine" no longer matches the token's.
        var otherPc = Manager(testPem, options with { Serial = "PC2|taro" }).Activate(token);
        Assert.False(otherPc.IsActivated);
        Assert.Contains("要求コード", otherPc.Detail);
        Assert.False(File.Exists(TokenPath));

        var ok = new ActivateLicenseUseCase(Manager(testPem, options)).Execute(token);
        Assert.True(ok.IsActivated);
        Assert.Contains("purchase", ok.Detail);
        // A new manager reads the stored token and reports it activated, which shows that the
        // successful activation wrote TokenPath.
        Assert.True(new GetLicenseStatusUseCase(Manager(testPem, options)).Execute().IsActivated);
    }

    /// <summary>
    /// The three inputs are empty, one segment with no dot, and a second segment that is not valid
    /// token text.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("not-a-token")]
    [InlineData("eyJ2IjoxfQ.!!!")]
    public void MalformedOrEmptyToken_IsRefused(string token)
    {
        var status = new ActivateLicenseUseCase(Manager()).Execute(token);
        Assert.False(status.IsActivated);
        // A refusal always carries a non-empty explanation.
        Assert.False(string.IsNullOrEmpty(status.Detail));
        Assert.False(File.Exists(TokenPath));
    }

    [Fact]
    public void NoStoredToken_StartsAsTrial()
    {
        var trial = new GetLicenseStatusUseCase(Manager()).Execute();
        Assert.True(trial.IsTrial);
        Assert.False(trial.IsActivated || trial.IsLocked);
    }

    [Fact]
    public void GenerateBatch_WritesPrefixedSerials()
    {
        Assert.True(LicenseCli.GenerateKeys(_dir));
        var outPath = Path.Combine(_dir, "batch", "serials.txt");
        // Requests 250 serials with the prefix "KYP", for example "KYP-AB12-CD34-EF56-GH78",
        // written into a folder that does not yet exist.
        Assert.True(LicenseCli.GenerateBatch(Path.Combine(_dir, LicenseCli.PrivateKeyFileName), 250, outPath, "KYP"));
        var lines = File.ReadAllLines(outPath);
        Assert.Equal(250, lines.Length);
        Assert.All(lines, l => Assert.Matches("^KYP-[0-9A-Z]{4}(-[0-9A-Z]{4}){3}$", l));
    }

    [Fact]
    public void Cli_ReportsErrors_AndWritesNothing()
    {
        var outPath = Path.Combine(_dir, "out.txt");
        var missingKey = Path.Combine(_dir, "nokey.pem");
        var error = new StringWriter();
        // Console.Error is redirected so the CLI's messages can be checked, and the finally block
        // restores it for the tests that follow.
        var previous = Console.Error;
        Console.SetError(error);
        try
        {
            Assert.False(LicenseCli.IssueToken(missingKey, "ABCD-EFGH-JKMN-PQRS", "purchase", outPath));
            Assert.Contains("秘密鍵が見つかりません", error.ToString());
            Assert.Contains(missingKey, error.ToString());

            Assert.True(LicenseCli.GenerateKeys(_dir));
            var key = Path.Combine(_dir, LicenseCli.PrivateKeyFileName);
            // A null request code and a code with only two groups must both be refused.
            Assert.False(LicenseCli.IssueToken(key, null, "purchase", outPath));
            Assert.False(LicenseCli.IssueToken(key, "ABCD-EFGH", "purchase", outPath));
        }
        finally
        {
            Console.SetError(previous);
        }
        // None of the failed calls may leave an output file behind.
        Assert.False(File.Exists(outPath));
    }
}
