/*
 * Defines two premium report color themes, each with an id, a display name, a seven-color palette,
 * an empty string and a background color, and resolves a theme id. Lookup checks these premium
 * themes first, ignoring case, and hands every other id to the standard theme resolver.
 */
using System.Collections.Generic;
using FortuneKit.Pdf;

namespace KyuseiPro.Pdf;

public static class KyuseiPremiumDesignThemes
{
    private const bool IsPremiumBuild = true;

    public static ReportDesignTheme KikkyoAi { get; } = new(
        "kikkyo-ai",
        "桔梗藍（プレミアム限定）",
        new PdfPalette(
            "#33355E",
            "#8E7A4E",
            "#4A4576",
            "#D6D2E4",
            "#EDEBF4",
            "#1C1A2E",
            "#4A4568"),
        "",
        "#F5F4FA",
        IsPremium: true);

    public static ReportDesignTheme KinariCha { get; } = new(
        "kinari-cha",
        "生成り茶（プレミアム限定）",
        new PdfPalette(
            "#5B4630",
            "#A9824C",
            "#7A5C36",
            "#DDD0B8",
            "#F7F1E3",
            "#2E2416",
            "#5E4E38"),
        "",
        "#FAF5EA",
        IsPremium: true);

    /// <summary>
    /// Static property initializers run in declaration order, so this list must stay below both
    /// themes; declared above them it would capture nulls.
    /// </summary>
    public static IReadOnlyList<ReportDesignTheme> PremiumOnly { get; } = [KikkyoAi, KinariCha];

    /// <summary>IDから解決する。プレミアム限定テーマに該当しない場合は既定の解決へ戻る。</summary>
    public static ReportDesignTheme Resolve(string? id)
    {
        // Matching ignores case, so "KIKKYO-AI" also returns KikkyoAi; the first match in list
        // order wins.
        var premium = System.Linq.Enumerable.FirstOrDefault(
            PremiumOnly,
            t => string.Equals(t.Id, id, System.StringComparison.OrdinalIgnoreCase));
        if (premium != null)
        {
            return premium;
        }

        // Any id not matched above, including an unknown one, gets whatever the standard resolver
        // returns.
        return ReportDesignThemes.Resolve(id);
    }
}
