/*
 * The three licence use cases the app resolves from the container: the manual-activation request
 * code (--license-request and the activation screen), activating a pasted token
 * (--license-activate and the activation screen) and the current state the shell starts from.
 */
using FortuneKit.Licensing.Models;

namespace FortuneKit.Licensing;

public sealed class CreateManualActivationRequestUseCase(ILicenseManager manager)
{
    public ManualActivationRequestDto Execute(string productId, string serial) => manager.CreateRequest(productId, serial);
}

public sealed class ActivateLicenseUseCase(ILicenseManager manager)
{
    public LicenseStatusDto Execute(string token) => manager.Activate(token);
}

public sealed class GetLicenseStatusUseCase(ILicenseManager manager)
{
    public LicenseStatusDto Execute() => manager.GetStatus();
}
