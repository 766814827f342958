/*
 * Settings of one LicenseManager, passed as its fourth constructor argument; null takes the
 * defaults. ProductId and Serial give the request code a token must be bound to (the app builds
 * the same pair for --license-request: "PRO-LICENSE" and MachineName|UserName). AllowTrial only
 * decides whether an unlicensed PC runs as trial or stays locked; nothing here can activate.
 */
namespace FortuneKit.Licensing;

public sealed record LicenseOptions
{
    public string ProductId { get; init; } = "PRO-LICENSE";
    public string Serial { get; init; } = Environment.MachineName + "|" + Environment.UserName;
    public bool AllowTrial { get; init; } = true;
}
