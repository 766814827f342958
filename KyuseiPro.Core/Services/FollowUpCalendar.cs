/*
 * Defines one client follow-up record and the fixed labels for its kinds, with All listing every
 * kind in a set order.
 */
using KyuseiPro.Core.Domain;

namespace KyuseiPro.Core.Services;

/// <summary>1件の行動喚起（年運入替・吉方位入替・誕生日など）。</summary>
public sealed record FollowUpEvent(
    string CustomerId,
    string CustomerName,
    DateOnly Date,
    string Kind,
    string Title,
    string Detail);

/// <summary>対象イベント種別ラベル。</summary>
public static class FollowUpKinds
{
    /// <summary>
    /// The first three labels are the same strings that the timeline builder writes as ChangeEvent
    /// categories.
    /// </summary>
    public const string AnnualDoukai = "年運";
    public const string MonthlyDoukai = "月運";
    public const string Kippou = "吉方位";
    public const string Birthday = "誕生日";

    public static readonly IReadOnlyList<string> All = new[]
    {
        AnnualDoukai, MonthlyDoukai, Kippou, Birthday,
    };
}
