/*
 * Builds a default PNG file name from a card's template, date, size and color theme. Each value
 * becomes a fixed lowercase slug. For example, MonthlyKippou, Portrait and Navy give
 * sns_monthly-kippou_<yyyyMMdd>_portrait_navy.png.
 */
namespace KyuseiPro.Application.Operations;

/// <summary>
/// SNSカードの既定ファイル名 <c>sns_&lt;template&gt;_&lt;yyyyMMdd&gt;_&lt;size&gt;_&lt;color&gt;.png</c> を組み立てる。
/// </summary>
public static class SnsCardFileNaming
{
    public static string BuildFileName(SnsCardTemplateKind template, DateOnly date, SnsCardSizeKind size, SnsCardColorThemeKind colorTheme)
    {
        // Any template value not listed, including an undefined enum value, falls back to
        // today-nichiban.
        var templateSlug = template switch
        {
            SnsCardTemplateKind.DailyNichiban => "today-nichiban",
            SnsCardTemplateKind.MonthlyKippou => "monthly-kippou",
            SnsCardTemplateKind.YearlyStarThemes => "yearly-star-themes",
            _ => "today-nichiban",
        };

        // Every size other than Portrait becomes square.
        var sizeSlug = size == SnsCardSizeKind.Portrait ? "portrait" : "square";

        // Unlisted color values fall back to white, as the template does.
        var colorSlug = colorTheme switch
        {
            SnsCardColorThemeKind.White => "white",
            SnsCardColorThemeKind.Navy => "navy",
            SnsCardColorThemeKind.Kinari => "kinari",
            _ => "white",
        };

        return $"sns_{templateSlug}_{date:yyyyMMdd}_{sizeSlug}_{colorSlug}.png";
    }
}
