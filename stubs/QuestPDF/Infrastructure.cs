/*
 * Stand-in for QuestPDF (not available as a package), written from its callers in
 * KyuseiPro.Pdf and the FortuneKit.Pdf page helpers. The infrastructure types: the container
 * interfaces the fluent calls hang on, the inherited text style, the raster settings of
 * GenerateImages, and FontManager, which registers font files under a family name.
 */
using QuestPDF.Fluent;

namespace QuestPDF.Infrastructure;

/// <summary>A place in the layout that takes exactly one child (built by the fluent extensions).</summary>
public interface IContainer
{
}

/// <summary>The document under composition; each Page call defines pages that share one layout.</summary>
public interface IDocumentContainer
{
    void Page(Action<PageDescriptor> handler);
}

/// <summary>
/// A text style. Unset values are inherited from the enclosing DefaultTextStyle and finally from
/// <see cref="Default"/> (12pt, black, regular, the font's natural line height).
/// </summary>
public sealed record TextStyle
{
    internal string? Family { get; init; }
    internal float? Size { get; init; }
    internal string? Color { get; init; }
    internal float? LineHeight { get; init; }
    internal int? Weight { get; init; }
    internal bool? Italic { get; init; }

    internal static readonly TextStyle Default = new() { Size = 12, Color = "#000000", Weight = 400, Italic = false };

    /// <summary>This style's values, with the parent's where this one has none.</summary>
    internal TextStyle Over(TextStyle parent) => new()
    {
        Family = Family ?? parent.Family,
        Size = Size ?? parent.Size,
        Color = Color ?? parent.Color,
        LineHeight = LineHeight ?? parent.LineHeight,
        Weight = Weight ?? parent.Weight,
        Italic = Italic ?? parent.Italic,
    };
}

public enum ImageFormat
{
    Png,
}

/// <summary>Kept for callers; PNG output is lossless, so the quality does not change it.</summary>
public enum ImageCompressionQuality
{
    High,
}

public sealed class ImageGenerationSettings
{
    /// <summary>Pixels per inch; an A4 page at 150 dpi is 1240 × 1754 px.</summary>
    public int RasterDpi { get; set; } = 150;
    public ImageFormat ImageFormat { get; set; } = ImageFormat.Png;
    public ImageCompressionQuality ImageCompressionQuality { get; set; } = ImageCompressionQuality.High;
}

public static class FontManager
{
    /// <summary>
    /// Registers a TrueType font (.ttf, not a .ttc collection) under <paramref name="fontName"/>. The
    /// weight is read from the font's OS/2 table, so Medium/SemiBold/Bold files of one family can all
    /// be registered under the same name; text then uses the file nearest the weight it asks for.
    /// A family with no registered file is drawn with the IPAex/IPA Mincho fallback.
    /// </summary>
    public static void RegisterFontWithCustomName(string fontName, Stream stream)
    {
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        Fonts.Register(fontName, buffer.ToArray());
    }
}
