/*
 * Stand-in for QuestPDF (not available as a package), written from its callers in
 * KyuseiPro.Pdf and the FortuneKit.Pdf page helpers. The two painters of one layout: PDFsharp
 * writes the PDF (subset-embedded fonts, searchable text; SVG pictures become PNG images at three
 * pixels per point), SkiaSharp rasterises each page to a PNG for GenerateImages (SVG pictures drawn
 * directly). Svg.Skia has already turned the SVG markup into a picture during layout.
 */
using System.Globalization;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using SkiaSharp;

namespace QuestPDF.Infrastructure;

internal interface IPainter
{
    void Fill(float x, float y, float w, float h, string color);
    void Text(string text, FontFace font, float size, string color, float x, float baseline);
    void Svg(SKPicture picture, float x, float y, float w, float h);
}

internal static class Colour
{
    /// <summary>"#RRGGBB" or "#AARRGGBB".</summary>
    internal static (byte A, byte R, byte G, byte B) Parse(string color)
    {
        string hex = color.TrimStart('#');
        uint v = uint.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        return hex.Length == 8 ? ((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v) : ((byte)255, (byte)(v >> 16), (byte)(v >> 8), (byte)v);
    }

    internal static XColor ToX(string color) => Parse(color) is var (a, r, g, b) ? XColor.FromArgb(a, r, g, b) : default;
    internal static SKColor ToSk(string color) => Parse(color) is var (a, r, g, b) ? new SKColor(r, g, b, a) : default;
}

internal sealed class PdfPainter(XGraphics gfx) : IPainter
{
    private readonly Dictionary<(FontFace, float), XFont> _fonts = new();

    internal static byte[] Render(List<PageOut> pages)
    {
        using var document = new PdfDocument();
        foreach (PageOut page in pages)
        {
            PdfPage pdfPage = document.AddPage();
            pdfPage.Width = XUnit.FromPoint(page.Width);
            pdfPage.Height = XUnit.FromPoint(page.Height);
            using XGraphics gfx = XGraphics.FromPdfPage(pdfPage);
            var painter = new PdfPainter(gfx);
            painter.Fill(0, 0, page.Width, page.Height, page.Color);
            page.Draws.ForEach(draw => draw(painter));
        }

        using var output = new MemoryStream();
        document.Save(output);
        return output.ToArray();
    }

    public void Fill(float x, float y, float w, float h, string color) => gfx.DrawRectangle(new XSolidBrush(Colour.ToX(color)), x, y, w, h);

    public void Text(string text, FontFace font, float size, string color, float x, float baseline)
    {
        if (text.Length == 0)
        {
            return;
        }

        if (!_fonts.TryGetValue((font, size), out XFont? xfont))
        {
            _fonts[(font, size)] = xfont = new XFont(font.PdfFamily, size);
        }

        gfx.DrawString(text, xfont, new XSolidBrush(Colour.ToX(color)), x, baseline, XStringFormats.BaseLineLeft);
    }

    /// <summary>
    /// QuestPDF keeps SVG as vector content in the PDF. Here it becomes a bitmap that blurs when
    /// zoomed in: a 100 × 50 pt box is drawn from a 300 × 150 px PNG.
    /// </summary>
    public void Svg(SKPicture picture, float x, float y, float w, float h)
    {
        const float scale = 3;
        using var stream = new MemoryStream(SkiaPainter.Raster(Math.Max(1, (int)Math.Ceiling(w * scale)), Math.Max(1, (int)Math.Ceiling(h * scale)), SKColors.Transparent,
            canvas => DrawPicture(canvas, picture, 0, 0, w * scale, h * scale)));
        using XImage image = XImage.FromStream(stream);
        gfx.DrawImage(image, x, y, w, h);
    }

    internal static void DrawPicture(SKCanvas canvas, SKPicture picture, float x, float y, float w, float h)
    {
        SKRect bounds = picture.CullRect;
        canvas.Save();
        canvas.Translate(x, y);
        canvas.Scale(w / bounds.Width, h / bounds.Height);
        canvas.Translate(-bounds.Left, -bounds.Top);
        canvas.DrawPicture(picture);
        canvas.Restore();
    }
}

internal sealed class SkiaPainter(SKCanvas canvas) : IPainter
{
    internal static List<byte[]> Render(List<PageOut> pages, int dpi)
    {
        float scale = dpi / 72f;
        return pages.Select(page => Raster((int)Math.Round(page.Width * scale), (int)Math.Round(page.Height * scale), Colour.ToSk(page.Color), canvas =>
        {
            canvas.Scale(scale);
            var painter = new SkiaPainter(canvas);
            page.Draws.ForEach(draw => draw(painter));
        })).ToList();
    }

    internal static byte[] Raster(int width, int height, SKColor background, Action<SKCanvas> draw)
    {
        using var surface = SKSurface.Create(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul))
            ?? throw new InvalidOperationException($"Cannot create a {width}x{height} raster surface.");
        surface.Canvas.Clear(background);
        draw(surface.Canvas);
        using SKImage image = surface.Snapshot();
        using SKData png = image.Encode(SKEncodedImageFormat.Png, 100);
        return png.ToArray();
    }

    public void Fill(float x, float y, float w, float h, string color)
    {
        using var paint = new SKPaint { Color = Colour.ToSk(color), Style = SKPaintStyle.Fill };
        canvas.DrawRect(x, y, w, h, paint);
    }

    /// <summary>Glyphs are placed at the advances the layout measured, so lines match the PDF.</summary>
    public void Text(string text, FontFace font, float size, string color, float x, float baseline)
    {
        if (text.Length == 0)
        {
            return;
        }

        using var skFont = new SKFont(font.Data.Typeface, size)
        {
            Embolden = font.SimulateBold,
            SkewX = font.SimulateItalic ? -0.2f : 0,
            Subpixel = true,
            LinearMetrics = true,
            Hinting = SKFontHinting.None,
            Edging = SKFontEdging.Antialias,
        };
        var points = new List<SKPoint>();
        for (int i = 0; i < text.Length; i += char.IsSurrogatePair(text, i) ? 2 : 1)
        {
            points.Add(new SKPoint(x, baseline));
            x += font.Advance(char.ConvertToUtf32(text, i)) * size;
        }

        using var blob = SKTextBlob.CreatePositioned(text, skFont, points.ToArray());
        using var paint = new SKPaint { Color = Colour.ToSk(color), IsAntialias = true };
        if (blob is not null)
        {
            canvas.DrawText(blob, 0, 0, paint);
        }
    }

    public void Svg(SKPicture picture, float x, float y, float w, float h) => PdfPainter.DrawPicture(canvas, picture, x, y, w, h);
}
