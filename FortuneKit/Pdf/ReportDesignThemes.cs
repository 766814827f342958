/*
 * The report designs: a seven-colour palette (navy for headings, gold for rules, enji for accents,
 * a line colour, a washi tint for boxes, ink for body text and a grey sub-ink), and a design theme
 * that names a palette, a short description and the page colour. ReportDesignThemes holds the
 * standard design every edition offers (classic) and resolves an id to it, also for a null, blank
 * or unknown id.
 */
namespace FortuneKit.Pdf;

public sealed record PdfPalette(
    string Navy,
    string Gold,
    string Enji,
    string Line,
    string Washi,
    string Ink,
    string SubInk);

public sealed record ReportDesignTheme(
    string Id,
    string DisplayName,
    PdfPalette Palette,
    string Description,
    string PageBackground,
    bool IsPremium = false);

public static class ReportDesignThemes
{
    public static ReportDesignTheme Classic { get; } = new(
        "classic",
        "藍と金（既定）",
        new PdfPalette("#1F2A44", "#B08D57", "#9E3D3F", "#D9D2C3", "#F6F1E7", "#222222", "#5C5A55"),
        "紺の見出しと金の罫線、和紙色の囲み",
        "#FFFFFF");

    /// <summary>The standard designs in picker order; the first is the default.</summary>
    public static IReadOnlyList<ReportDesignTheme> All { get; } = [Classic];

    /// <summary>Matches the id ignoring case; anything else gives the default design.</summary>
    public static ReportDesignTheme Resolve(string? id) =>
        All.FirstOrDefault(t => string.Equals(t.Id, id?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? Classic;
}
