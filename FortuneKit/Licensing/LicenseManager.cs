/*
 * Holds this PC's licence: the embedded public key, the token file and the options naming the
 * product and serial the token must be bound to. GetStatus re-verifies the stored token on every
 * call, so a copied, edited or foreign token file never counts. Activate verifies a pasted token
 * and stores it only when it is valid; a refused token leaves the stored file as it was.
 */
using FortuneKit.Licensing.Models;

namespace FortuneKit.Licensing;

public interface ILicenseManager
{
    ManualActivationRequestDto CreateRequest(string productId, string serial);
    LicenseStatusDto GetStatus();
    LicenseStatusDto Activate(string token);
}

public sealed class LicenseManager : ILicenseManager
{
    private readonly ILicenseService _service;
    private readonly string _publicKeyPem;
    private readonly string _tokenPath;
    private readonly LicenseOptions _options;

    public LicenseManager(ILicenseService service, string publicKeyPem, string tokenPath, LicenseOptions? options)
    {
        _service = service;
        _publicKeyPem = publicKeyPem;
        _tokenPath = tokenPath;
        _options = options ?? new LicenseOptions();
    }

    private string OwnRequestCode => _service.CreateRequestCode(_options.ProductId, _options.Serial);

    public ManualActivationRequestDto CreateRequest(string productId, string serial) =>
        new(productId, _service.CreateRequestCode(productId, serial));

    public LicenseStatusDto GetStatus()
    {
        if (!File.Exists(_tokenPath))
        {
            return Unlicensed("ライセンスは未認証です。");
        }
        string token;
        try
        {
            token = File.ReadAllText(_tokenPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Unlicensed("保存済みライセンスを読み込めません: " + ex.Message);
        }
        var result = _service.Verify(token, _publicKeyPem, OwnRequestCode);
        return result.IsValid
            ? new LicenseStatusDto(LicenseState.Activated, result.Detail)
            : Unlicensed("保存済みライセンスが無効です: " + result.Detail);
    }

    public LicenseStatusDto Activate(string token)
    {
        var result = _service.Verify(token, _publicKeyPem, OwnRequestCode);
        if (!result.IsValid)
        {
            return Unlicensed(result.Detail);
        }
        try
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(_tokenPath));
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            File.WriteAllText(_tokenPath, token.Trim());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Unlicensed("ライセンスを保存できません: " + ex.Message);
        }
        return new LicenseStatusDto(LicenseState.Activated, result.Detail);
    }

    private LicenseStatusDto Unlicensed(string detail) => new(LicenseState.Trial, detail);
}
