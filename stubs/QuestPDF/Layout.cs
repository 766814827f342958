/*
 * Stand-in for QuestPDF (not available as a package), written from its callers in
 * KyuseiPro.Pdf and the FortuneKit.Pdf page helpers. The layout engine, in points with y going
 * down. Each element lays itself out in the space left on the current page and returns what fits
 * (a fragment with its natural size and a draw call that gets the box its parent assigns) plus what
 * is left for the next page. Columns split between items, tables between rows (repeating the
 * header), text between lines; rows and ShowEntire content move to the next page as a whole, and
 * the page loop throws when nothing fits on an empty page.
 */
using QuestPDF.Fluent;
using SkiaSharp;
using Svg.Skia;

namespace QuestPDF.Infrastructure;

/// <summary>Draws a laid-out fragment into the box (x, y, w, h) its parent assigns.</summary>
internal delegate void DrawFn(IPainter painter, float x, float y, float w, float h);

internal sealed record Frag(float W, float H, DrawFn Draw)
{
    internal static readonly Frag Empty = new(0, 0, (_, _, _, _, _) => { });
}

/// <summary>Frag null: nothing fits here. Rest null: everything was placed.</summary>
internal readonly record struct Result(Frag? Frag, Element? Rest)
{
    internal static readonly Result None = new(null, null);
}

internal sealed record PageOut(float Width, float Height, string Color, List<Action<IPainter>> Draws);

internal abstract class Element
{
    protected const float Eps = 0.01f;

    internal abstract Result Layout(float width, float height, TextStyle style);
}

/// <summary>The IContainer behind every fluent call: holds one child, or nothing (an empty spacer).</summary>
internal sealed class Slot : Element, IContainer
{
    internal Element? Child;
    internal Element? Owner;

    internal override Result Layout(float width, float height, TextStyle style) =>
        Child?.Layout(width, height, style) ?? new Result(Frag.Empty, null);
}

/// <summary>An element with one child; the part left for the next page keeps the same wrapper.</summary>
internal abstract class Wrapper : Element
{
    internal Element Inner;

    protected Wrapper() => Inner = new Slot { Owner = this };

    protected Result Map(Result r, Func<Frag, Frag> map)
    {
        if (r.Frag is null)
        {
            return r;
        }

        Wrapper? rest = null;
        if (r.Rest is not null)
        {
            rest = (Wrapper)MemberwiseClone();
            rest.Inner = r.Rest;
        }

        return new Result(map(r.Frag), rest);
    }
}

internal sealed class PaddingElement(float left, float top, float right, float bottom) : Wrapper
{
    internal override Result Layout(float width, float height, TextStyle style)
    {
        if (height < top + bottom - Eps)
        {
            return Result.None;
        }

        return Map(Inner.Layout(Math.Max(0, width - left - right), height - top - bottom, style),
            f => new Frag(f.W + left + right, f.H + top + bottom, (p, x, y, w, h) => f.Draw(p, x + left, y + top, w - left - right, h - top - bottom)));
    }
}

internal sealed class BackgroundElement(string color) : Wrapper
{
    internal override Result Layout(float width, float height, TextStyle style) =>
        Map(Inner.Layout(width, height, style), f => new Frag(f.W, f.H, (p, x, y, w, h) =>
        {
            p.Fill(x, y, w, h, color);
            f.Draw(p, x, y, w, h);
        }));
}

/// <summary>Edges drawn just inside the box, over the content; they take no layout space.</summary>
internal sealed class BorderElement(float left, float top, float right, float bottom) : Wrapper
{
    internal string Color = "#000000";

    internal override Result Layout(float width, float height, TextStyle style) =>
        Map(Inner.Layout(width, height, style), f => new Frag(f.W, f.H, (p, x, y, w, h) =>
        {
            f.Draw(p, x, y, w, h);
            if (top > 0) p.Fill(x, y, w, top, Color);
            if (bottom > 0) p.Fill(x, y + h - bottom, w, bottom, Color);
            if (left > 0) p.Fill(x, y, left, h, Color);
            if (right > 0) p.Fill(x + w - right, y, right, h, Color);
        }));
}

internal sealed class AlignCenterElement : Wrapper
{
    internal override Result Layout(float width, float height, TextStyle style) =>
        Map(Inner.Layout(width, height, style), f => new Frag(f.W, f.H, (p, x, y, w, h) => f.Draw(p, x + Math.Max(0, w - f.W) / 2, y, Math.Min(w, f.W), h)));
}

internal sealed class WidthElement(float value) : Wrapper
{
    internal override Result Layout(float width, float height, TextStyle style)
    {
        float w0 = Math.Min(value, width);
        return Map(Inner.Layout(w0, height, style), f => new Frag(w0, f.H, (p, x, y, w, h) => f.Draw(p, x, y, Math.Min(w0, w), h)));
    }
}

internal sealed class HeightElement(float value) : Wrapper
{
    internal override Result Layout(float width, float height, TextStyle style)
    {
        if (value > height + Eps)
        {
            return Result.None;
        }

        Result r = Inner.Layout(width, value, style);
        if (r.Frag is null || r.Rest is not null)
        {
            throw new InvalidOperationException($"The content does not fit in its fixed height of {value}pt.");
        }

        Frag f = r.Frag;
        return new Result(new Frag(f.W, value, (p, x, y, w, _) => f.Draw(p, x, y, w, value)), null);
    }
}

internal sealed class ShowEntireElement : Wrapper
{
    internal override Result Layout(float width, float height, TextStyle style)
    {
        Result r = Inner.Layout(width, height, style);
        return r.Frag is not null && r.Rest is null ? r : Result.None;
    }
}

internal sealed class StyleElement(Func<TextStyle, TextStyle> handler) : Wrapper
{
    internal override Result Layout(float width, float height, TextStyle style) => Map(Inner.Layout(width, height, handler(style)), f => f);
}

internal sealed class ColumnElement(List<Element> items) : Element
{
    internal override Result Layout(float width, float height, TextStyle style)
    {
        var placed = new List<(Frag Frag, float Y)>();
        float y = 0, w = 0;
        Element? rest = null;
        for (int i = 0; i < items.Count; i++)
        {
            Result r = items[i].Layout(width, height - y, style);
            if (r.Frag is null)
            {
                if (placed.Count == 0)
                {
                    return Result.None;
                }

                rest = new ColumnElement(items.GetRange(i, items.Count - i));
                break;
            }

            placed.Add((r.Frag, y));
            y += r.Frag.H;
            w = Math.Max(w, r.Frag.W);
            if (r.Rest is not null)
            {
                rest = new ColumnElement([r.Rest, .. items.Skip(i + 1)]);
                break;
            }
        }

        return new Result(new Frag(w, y, (p, x, y0, bw, _) =>
        {
            foreach (var (f, dy) in placed)
            {
                f.Draw(p, x, y0 + dy, bw, f.H);
            }
        }), rest);
    }
}

/// <summary>A row of items that always stays on one page; every item is stretched to the row height.</summary>
internal sealed class Row(List<Row.Item> items) : Element
{
    internal enum Kind { Relative, Constant, Auto }

    internal sealed record Item(Kind Kind, float Size, Slot Slot);

    internal override Result Layout(float width, float height, TextStyle style)
    {
        var widths = new float[items.Count];
        float used = 0, weights = 0;
        for (int i = 0; i < items.Count; i++)
        {
            widths[i] = items[i].Kind switch
            {
                Kind.Constant => items[i].Size,
                Kind.Auto => items[i].Slot.Layout(width, height, style).Frag?.W ?? 0,
                _ => 0,
            };
            used += widths[i];
            weights += items[i].Kind == Kind.Relative ? items[i].Size : 0;
        }

        var frags = new Frag[items.Count];
        float rowH = 0;
        for (int i = 0; i < items.Count; i++)
        {
            if (items[i].Kind == Kind.Relative)
            {
                widths[i] = Math.Max(0, width - used) * items[i].Size / weights;
            }

            Result r = items[i].Slot.Layout(widths[i], height, style);
            if (r.Frag is null || r.Rest is not null)
            {
                return Result.None;
            }

            frags[i] = r.Frag;
            rowH = Math.Max(rowH, r.Frag.H);
        }

        return new Result(new Frag(weights > 0 ? width : widths.Sum(), rowH, (p, x, y, _, h) =>
        {
            for (int i = 0; i < frags.Length; x += widths[i], i++)
            {
                frags[i].Draw(p, x, y, widths[i], h);
            }
        }), null);
    }
}

/// <summary>
/// Constant and relative columns, cells placed row by row; a row is as tall as its tallest cell and
/// every cell is stretched to it. Splits between body rows and repeats the header on each page.
/// </summary>
internal sealed class Table : Element
{
    internal readonly List<(bool Relative, float Size)> Columns = new();
    internal readonly List<Slot> HeaderCells = new(), Cells = new();
    private int _firstRow;

    internal static Slot Add(List<Slot> cells)
    {
        var slot = new Slot();
        cells.Add(slot);
        return slot;
    }

    internal override Result Layout(float width, float height, TextStyle style)
    {
        int n = Math.Max(1, Columns.Count);
        float constant = Columns.Where(c => !c.Relative).Sum(c => c.Size), weights = Columns.Where(c => c.Relative).Sum(c => c.Size);
        float[] widths = Columns.Select(c => c.Relative ? Math.Max(0, width - constant) * c.Size / weights : c.Size).DefaultIfEmpty(width).ToArray();

        var placed = new List<(Frag[] Cells, float Y, float H)>();
        float y = 0;
        // Every cell of a row must fit whole in the space left, or the entire row goes to the next
        // page. In QuestPDF, a cell's content can continue on the next page unless it is wrapped
        // in ShowEntire.
        bool PlaceRow(List<Slot> cells, int start)
        {
            int count = Math.Min(n, cells.Count - start);
            var frags = new Frag[count];
            float rowH = 0;
            for (int j = 0; j < count; j++)
            {
                Result r = cells[start + j].Layout(widths[j], height - y, style);
                if (r.Frag is null || r.Rest is not null)
                {
                    return false;
                }

                frags[j] = r.Frag;
                rowH = Math.Max(rowH, r.Frag.H);
            }

            placed.Add((frags, y, rowH));
            y += rowH;
            return true;
        }

        for (int start = 0; start < HeaderCells.Count; start += n)
        {
            if (!PlaceRow(HeaderCells, start))
            {
                return Result.None;
            }
        }

        Table? rest = null;
        for (int row = _firstRow; row * n < Cells.Count; row++)
        {
            if (!PlaceRow(Cells, row * n))
            {
                if (row == _firstRow)
                {
                    return Result.None;
                }

                rest = (Table)MemberwiseClone();
                rest._firstRow = row;
                break;
            }
        }

        return new Result(new Frag(width, y, (p, x, y0, _, _) =>
        {
            foreach (var (frags, dy, rowH) in placed)
            {
                float cx = x;
                for (int j = 0; j < frags.Length; cx += widths[j], j++)
                {
                    frags[j].Draw(p, cx, y0 + dy, widths[j], rowH);
                }
            }
        }), rest);
    }
}

internal sealed class TextElement(string text) : Element
{
    internal TextStyle Style = new();

    internal override Result Layout(float width, float height, TextStyle inherited)
    {
        TextStyle s = Style.Over(inherited);
        float size = s.Size!.Value;
        FontFace font = Fonts.Get(s.Family, s.Weight!.Value, s.Italic!.Value);
        float lineH = s.LineHeight is float factor ? size * factor : font.Height * size;
        float baseline = (lineH - font.Height * size) / 2 + font.Ascent * size;
        // Line breaks rest on summed single-character advances, with no shaping or kerning, unlike
        // QuestPDF, which shapes text with HarfBuzz before breaking it into lines.
        List<TextLine> lines = TextWrap.Wrap(text, font, size, width);
        int fit = Math.Min(lines.Count, (int)((height + Eps) / lineH));
        if (fit == 0)
        {
            return Result.None;
        }

        var shown = lines.Take(fit).ToList();
        string color = s.Color!;
        var frag = new Frag(shown.Max(l => l.Width), fit * lineH, (p, x, y, _, _) =>
        {
            for (int i = 0; i < shown.Count; i++)
            {
                p.Text(text[shown[i].Start..shown[i].End], font, size, color, x, y + i * lineH + baseline);
            }
        });
        return new Result(frag, fit < lines.Count ? new TextElement(text[lines[fit].Start..]) { Style = Style } : null);
    }
}

internal sealed class LineElement(float thickness) : Element
{
    internal string Color = "#000000";

    internal override Result Layout(float width, float height, TextStyle style) =>
        thickness > height + Eps ? Result.None : new Result(new Frag(width, thickness, (p, x, y, w, _) => p.Fill(x, y, w, thickness, Color)), null);
}

/// <summary>SVG markup at the full available width, the height following the viewBox; never split.</summary>
internal sealed class SvgElement(string markup) : Element
{
    private SKSvg? _svg;

    internal SKPicture Picture => (_svg ??= SKSvg.CreateFromSvg(markup)).Picture
        ?? throw new InvalidOperationException("The SVG markup could not be read.");

    internal override Result Layout(float width, float height, TextStyle style)
    {
        SKRect bounds = Picture.CullRect;
        float h = bounds.Width > 0 ? width * bounds.Height / bounds.Width : 0;
        return h > height + Eps ? Result.None : new Result(new Frag(width, h, (p, x, y, _, _) => p.Svg(Picture, x, y, width, h)), null);
    }
}
