/*
 * Stand-in for QuestPDF (not available as a package), written from its callers in
 * KyuseiPro.Pdf and the FortuneKit.Pdf page helpers. Fonts and line wrapping. Families are
 * registered from TrueType data (FontManager); a family without a usable file is drawn with IPAex
 * Mincho, else IPA Mincho (Debian's fonts-ipaexfont-mincho / fonts-ipafont-mincho; PDFsharp cannot
 * read .ttc collections). Weights without their own file are simulated bold, italic is always
 * simulated. All measuring goes through PDFsharp, once per character, and both painters draw the
 * lines measured here.
 */
using System.Collections.Concurrent;
using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using SkiaSharp;

namespace QuestPDF.Infrastructure;

/// <summary>One font file's data.</summary>
internal sealed class FontData(int id, byte[] bytes)
{
    internal readonly int Id = id;
    internal readonly byte[] Bytes = bytes;
    internal readonly int Weight = ReadWeight(bytes);
    private SKTypeface? _typeface;

    internal SKTypeface Typeface => _typeface ??= SKTypeface.FromData(SKData.CreateCopy(Bytes));

    /// <summary>usWeightClass from the OS/2 table; 400 when there is none.</summary>
    private static int ReadWeight(byte[] b)
    {
        int U16(int at) => at + 2 <= b.Length ? b[at] << 8 | b[at + 1] : 0;
        for (int i = 0, tables = U16(4); i < tables; i++)
        {
            int record = 12 + 16 * i;
            if (record + 16 <= b.Length && Encoding.ASCII.GetString(b, record, 4) == "OS/2")
            {
                int weight = U16((b[record + 8] << 24 | b[record + 9] << 16 | b[record + 10] << 8 | b[record + 11]) + 4);
                return weight > 0 ? weight : 400;
            }
        }

        return 400;
    }
}

/// <summary>A font file plus the simulations one requested weight/style needs, with its metrics in em.</summary>
internal sealed class FontFace
{
    internal readonly FontData Data;
    internal readonly bool SimulateBold, SimulateItalic;
    internal readonly string PdfFamily;
    private readonly Lazy<(XFont Font, float Ascent, float Height)> _metrics;
    private readonly ConcurrentDictionary<int, float> _advances = new();

    /// <summary>Called under the registry lock, so PDFsharp is not entered here (its resolver takes that lock).</summary>
    internal FontFace(int id, FontData data, bool bold, bool italic)
    {
        (Data, SimulateBold, SimulateItalic, PdfFamily) = (data, bold, italic, "qpdf-face-" + id);
        _metrics = new(() =>
        {
            var font = new XFont(PdfFamily, 1000);
            XFontMetrics m = font.Metrics;
            float ascent = (float)m.Ascent / m.UnitsPerEm;
            return (font, ascent, ascent + (float)Math.Abs(m.Descent) / m.UnitsPerEm);
        });
    }

    internal float Ascent => _metrics.Value.Ascent;
    internal float Height => _metrics.Value.Height;

    /// <summary>The advance of one character (a code point) in em.</summary>
    internal float Advance(int rune) => _advances.GetOrAdd(rune, r =>
    {
        _ = _metrics.Value;
        lock (Fonts.MeasureLock)
        {
            return (float)Fonts.Measure.MeasureString(char.ConvertFromUtf32(r), _metrics.Value.Font).Width / 1000;
        }
    });

    internal float Measure(string text, int start, int end, float size)
    {
        float width = 0;
        for (int i = start; i < end; i += char.IsSurrogatePair(text, i) ? 2 : 1)
        {
            width += Advance(char.ConvertToUtf32(text, i));
        }

        return width * size;
    }
}

internal static class Fonts
{
    private static readonly string[] FallbackFiles =
    {
        "/usr/share/fonts/opentype/ipaexfont-mincho/ipaexm.ttf",
        "/usr/share/fonts/truetype/fonts-japanese-mincho.ttf",
        "/usr/share/fonts/opentype/ipafont-mincho/ipam.ttf",
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "yumin.ttf"),
    };

    private static readonly object Lock = new();
    private static readonly Dictionary<string, List<FontData>> Families = new(StringComparer.OrdinalIgnoreCase);
    private static readonly List<FontData> AllData = new();
    private static readonly Dictionary<(int, bool, bool), FontFace> Faces = new();
    private static readonly Dictionary<string, FontFace> FacesByFamily = new();
    private static FontData? _fallback;

    internal static readonly object MeasureLock = new();
    internal static readonly XGraphics Measure;

    static Fonts()
    {
        // PDFsharp takes one resolver per process; it reads this registry, which may still grow.
        GlobalFontSettings.FontResolver = new Resolver();
        Measure = XGraphics.CreateMeasureContext(new XSize(1000, 1000), XGraphicsUnit.Point, XPageDirection.Downwards);
    }

    internal static void Register(string family, byte[] bytes)
    {
        lock (Lock)
        {
            if (!Families.TryGetValue(family, out var files))
            {
                Families[family] = files = new List<FontData>();
            }

            files.Add(NewData(bytes));
        }
    }

    /// <summary>The registered file nearest the weight (bold simulated from 600 up when that file is lighter), else the fallback.</summary>
    internal static FontFace Get(string? family, int weight, bool italic)
    {
        lock (Lock)
        {
            FontData data = family is not null && Families.TryGetValue(family, out var files) && files.Count > 0
                ? files.MinBy(f => Math.Abs(f.Weight - weight))!
                : _fallback ??= NewData(File.ReadAllBytes(FallbackFiles.FirstOrDefault(File.Exists)
                    ?? throw new FileNotFoundException("No Japanese font file was found. Searched: " + string.Join(", ", FallbackFiles))));
            bool bold = weight >= 600 && data.Weight < 600;
            if (!Faces.TryGetValue((data.Id, bold, italic), out FontFace? face))
            {
                face = new FontFace(Faces.Count, data, bold, italic);
                Faces[(data.Id, bold, italic)] = face;
                FacesByFamily[face.PdfFamily] = face;
            }

            return face;
        }
    }

    private static FontData NewData(byte[] bytes)
    {
        var data = new FontData(AllData.Count, bytes);
        AllData.Add(data);
        return data;
    }

    private sealed class Resolver : IFontResolver
    {
        public FontResolverInfo? ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            lock (Lock)
            {
                return FacesByFamily.TryGetValue(familyName, out FontFace? face)
                    ? new FontResolverInfo("qpdf-data-" + face.Data.Id, face.SimulateBold, face.SimulateItalic)
                    : null;
            }
        }

        public byte[]? GetFont(string faceName)
        {
            lock (Lock)
            {
                return AllData[int.Parse(faceName["qpdf-data-".Length..])].Bytes;
            }
        }
    }
}

internal readonly record struct TextLine(int Start, int End, float Width);

/// <summary>
/// Greedy line breaking: Latin text breaks after spaces, Japanese between any two characters except
/// before closing marks and small kana and after opening brackets; "\n" always breaks.
/// </summary>
internal static class TextWrap
{
    private const string NoLineStart = "、。，．,.）)」』】〕〉》］]｝}・ー：:；;？?！!ゃゅょっぁぃぅぇぉャュョッァィゥェォ々〜…‥％”’";
    private const string NoLineEnd = "（(「『【〔〈《［[｛{“‘";

    internal static List<TextLine> Wrap(string text, FontFace font, float size, float maxWidth)
    {
        var lines = new List<TextLine>();
        int paragraph = 0;
        foreach (string part in text.Split('\n'))
        {
            int end = paragraph + part.TrimEnd('\r').Length;
            WrapParagraph(text, paragraph, end, font, size, maxWidth, lines);
            paragraph += part.Length + 1;
        }

        return lines;
    }

    private static void WrapParagraph(string text, int start, int end, FontFace font, float size, float maxWidth, List<TextLine> lines)
    {
        int lineStart = start, lastBreak = -1;
        float width = 0;
        for (int i = start; i < end;)
        {
            int step = char.IsSurrogatePair(text, i) ? 2 : 1;
            float advance = font.Advance(char.ConvertToUtf32(text, i)) * size;
            if (i > lineStart && CanBreakBefore(text, i))
            {
                lastBreak = i;
            }

            if (i > lineStart && width + advance > maxWidth + 0.01f)
            {
                int cut = text[i] == ' ' ? i : lastBreak > lineStart ? lastBreak : i;
                Add(text, lineStart, cut, font, size, lines);
                while (cut < end && text[cut] == ' ')
                {
                    cut++;
                }

                lineStart = cut;
                lastBreak = -1;
                width = font.Measure(text, lineStart, Math.Max(lineStart, i), size);
                i = Math.Max(i, lineStart);
                continue;
            }

            width += advance;
            i += step;
        }

        Add(text, lineStart, end, font, size, lines);
    }

    private static void Add(string text, int start, int end, FontFace font, float size, List<TextLine> lines)
    {
        while (end > start && text[end - 1] == ' ')
        {
            end--;
        }

        lines.Add(new TextLine(start, end, font.Measure(text, start, end, size)));
    }

    private static bool CanBreakBefore(string text, int i)
    {
        char before = text[i - 1], next = text[i];
        if (next == ' ' || char.IsLowSurrogate(next))
        {
            return false;
        }

        if (before == ' ')
        {
            return true;
        }

        return !NoLineStart.Contains(next) && !NoLineEnd.Contains(before) && (IsWide(before) || IsWide(next));
    }

    private static bool IsWide(char c) => c >= '\u2000' || c == '×' || char.IsSurrogate(c);
}
