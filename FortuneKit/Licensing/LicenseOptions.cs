/*
 * Settings of one LicenseManager, passed as its fourth constructor argument; null takes the
 * defaults. ProductId and Serial give the request code a token must be bound to (the app builds
 * the same pair for --license-request: "PRO-LICENSE" and MachineName|UserName).
 */
namespace FortuneKit.Licensing;

public sealed record LicenseOptions
{
    public string ProductId { get; init; } = "PRO-LICENSE";
    public string Serial { get; init; } = Environment.MachineName + "|" + Environment.UserName;
}
