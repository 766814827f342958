/*
 * What the licence stack hands to its callers: the licence state of this PC (activated, trial or
 * locked) with a readable detail line, and the manual-activation request code. The shell copies
 * IsActivated, IsTrial, IsLocked and StateText into its own properties; the --license-activate
 * mode prints Detail after ACTIVATED: or FAILED:.
 */
namespace FortuneKit.Licensing.Models;

public enum LicenseState
{
    /// <summary>No valid token; the program runs as the trial edition.</summary>
    Trial,
    /// <summary>A token signed by the product key and bound to this PC's request code is stored.</summary>
    Activated,
    /// <summary>No valid token and the trial is not allowed; only the activation screen is open.</summary>
    Locked
}

public sealed record LicenseStatusDto(LicenseState State, string Detail)
{
    public bool IsActivated => State == LicenseState.Activated;
    public bool IsTrial => State == LicenseState.Trial;
    public bool IsLocked => State == LicenseState.Locked;

    public string StateText => State switch
    {
        LicenseState.Activated => "製品版（認証済み）",
        LicenseState.Trial => "体験版（未認証）",
        _ => "未認証（ライセンス認証が必要です）"
    };
}

/// <summary>The code the user sends to the seller; the seller issues a token for exactly this code.</summary>
public sealed record ManualActivationRequestDto(string ProductId, string RequestCode);
