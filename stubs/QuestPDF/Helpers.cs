/*
 * Stand-in for QuestPDF (not available as a package), written from its callers in
 * KyuseiPro.Pdf and the FortuneKit.Pdf page helpers. Colour and page-size helpers: colours are
 * "#RRGGBB" strings everywhere, page sizes are in points (1/72 inch).
 */
namespace QuestPDF.Helpers;

public static class Colors
{
    public const string White = "#FFFFFF";
}

/// <summary>A page size in points.</summary>
public sealed record PageSize(float Width, float Height);

public static class PageSizes
{
    /// <summary>ISO A4, 210 × 297 mm.</summary>
    public static readonly PageSize A4 = new(210 / 25.4f * 72, 297 / 25.4f * 72);
}
