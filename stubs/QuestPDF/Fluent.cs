/*
 * Stand-in for QuestPDF (not available as a package), written from its callers in
 * KyuseiPro.Pdf and the FortuneKit.Pdf page helpers. The fluent API: Document.Create stores the
 * composing handler and every Generate* call runs it afresh, lays the element tree out into pages
 * (Layout.cs) and hands the pages to PDFsharp (GeneratePdf) or SkiaSharp (GenerateImages).
 */
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class Document
{
    private readonly Action<IDocumentContainer> _handler;

    private Document(Action<IDocumentContainer> handler) => _handler = handler;

    /// <summary>Only stores the handler; it runs on each Generate* call.</summary>
    public static Document Create(Action<IDocumentContainer> handler) => new(handler);

    /// <summary>Writes the PDF to <paramref name="filePath"/>, replacing any file there, once the whole document has been laid out.</summary>
    public void GeneratePdf(string filePath) => File.WriteAllBytes(filePath, GeneratePdf());

    public byte[] GeneratePdf() => PdfPainter.Render(Compose());

    /// <summary>One PNG per page, page size × dpi / 72 pixels.</summary>
    public IEnumerable<byte[]> GenerateImages(ImageGenerationSettings settings) => SkiaPainter.Render(Compose(), settings.RasterDpi);

    private List<PageOut> Compose()
    {
        var container = new DocumentContainer();
        _handler(container);
        return container.Pages.SelectMany(p => p.Paginate()).ToList();
    }

    private sealed class DocumentContainer : IDocumentContainer
    {
        internal readonly List<PageDescriptor> Pages = new();

        public void Page(Action<PageDescriptor> handler)
        {
            var page = new PageDescriptor();
            handler(page);
            Pages.Add(page);
        }
    }
}

/// <summary>
/// One page definition. Its content flows over as many physical pages as it needs; the header,
/// footer and foreground repeat on each of them.
/// </summary>
public sealed class PageDescriptor
{
    private PageSize _size = PageSizes.A4;
    private float _margin;
    private string _color = Colors.White;
    private Func<TextStyle, TextStyle>? _style;
    private readonly Slot _header = new(), _content = new(), _footer = new(), _foreground = new();

    public void Size(PageSize size) => _size = size;
    public void Margin(float value) => _margin = value;
    public void PageColor(string color) => _color = color;
    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => _style = handler;
    public IContainer Header() => _header;
    public IContainer Content() => _content;
    public IContainer Footer() => _footer;
    /// <summary>Drawn over the content area of every page (e.g. a watermark).</summary>
    public IContainer Foreground() => _foreground;

    internal IEnumerable<PageOut> Paginate()
    {
        TextStyle style = _style?.Invoke(TextStyle.Default) ?? TextStyle.Default;
        float m = _margin, width = _size.Width - 2 * m, height = _size.Height - 2 * m;
        Element? rest = _content;
        do
        {
            var draws = new List<Action<IPainter>>();
            Frag header = Whole(_header, width, height, style), footer = Whole(_footer, width, height, style);
            float top = m + header.H, bottom = _size.Height - m - footer.H;
            Result r = rest.Layout(width, bottom - top, style);
            Frag body = r.Frag ?? throw new InvalidOperationException(
                "The content does not fit on the page even when it starts on an empty one (for example ShowEntire content or a table row taller than the page).");
            Frag foreground = Whole(_foreground, width, height, style);
            draws.Add(p => header.Draw(p, m, m, width, header.H));
            draws.Add(p => body.Draw(p, m, top, width, body.H));
            draws.Add(p => footer.Draw(p, m, bottom, width, footer.H));
            draws.Add(p => foreground.Draw(p, m, m, width, height));
            yield return new PageOut(_size.Width, _size.Height, _color, draws);
            rest = r.Rest;
        }
        while (rest is not null);
    }

    private static Frag Whole(Slot slot, float width, float height, TextStyle style)
    {
        Result r = slot.Layout(width, height, style);
        return r.Frag is not null && r.Rest is null ? r.Frag : throw new InvalidOperationException("The page header, footer or foreground does not fit on the page.");
    }
}

public sealed class ColumnDescriptor
{
    internal readonly List<Element> Items = new();

    /// <summary>A new item below the previous ones; items that do not fit move to the next page.</summary>
    public IContainer Item()
    {
        var slot = new Slot();
        Items.Add(slot);
        return slot;
    }
}

public sealed class RowDescriptor
{
    internal readonly List<Row.Item> Items = new();

    /// <summary>A share of the width left after constant and auto items.</summary>
    public IContainer RelativeItem(float size = 1) => Add(Row.Kind.Relative, size);
    /// <summary>A fixed width; left empty it is a spacer.</summary>
    public IContainer ConstantItem(float size) => Add(Row.Kind.Constant, size);
    /// <summary>The natural width of its content.</summary>
    public IContainer AutoItem() => Add(Row.Kind.Auto, 0);

    private Slot Add(Row.Kind kind, float size)
    {
        var slot = new Slot();
        Items.Add(new Row.Item(kind, size, slot));
        return slot;
    }
}

public sealed class TableDescriptor
{
    internal readonly Table Table = new();

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(new TableColumnsDefinitionDescriptor(Table));

    /// <summary>Header cells, repeated at the top of every page the table spans.</summary>
    public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(Table.HeaderCells));

    /// <summary>The next body cell, row by row (a new row starts after the last column).</summary>
    public IContainer Cell() => Table.Add(Table.Cells);
}

public sealed class TableColumnsDefinitionDescriptor
{
    private readonly Table _table;

    internal TableColumnsDefinitionDescriptor(Table table) => _table = table;

    public void ConstantColumn(float width) => _table.Columns.Add((false, width));
    public void RelativeColumn(float width = 1) => _table.Columns.Add((true, width));
}

public sealed class TableCellDescriptor
{
    private readonly List<Slot> _cells;

    internal TableCellDescriptor(List<Slot> cells) => _cells = cells;

    public IContainer Cell() => Table.Add(_cells);
}

public sealed class TextBlockDescriptor
{
    private readonly TextElement _text;

    internal TextBlockDescriptor(TextElement text) => _text = text;

    public TextBlockDescriptor FontSize(float value) => Set(_text.Style with { Size = value });
    public TextBlockDescriptor FontColor(string color) => Set(_text.Style with { Color = color });
    public TextBlockDescriptor SemiBold() => Set(_text.Style with { Weight = 600 });
    public TextBlockDescriptor Bold() => Set(_text.Style with { Weight = 700 });
    public TextBlockDescriptor Italic() => Set(_text.Style with { Italic = true });
    /// <summary>Line height as a multiple of the font size.</summary>
    public TextBlockDescriptor LineHeight(float? factor) => Set(_text.Style with { LineHeight = factor });

    private TextBlockDescriptor Set(TextStyle style)
    {
        _text.Style = style;
        return this;
    }
}

public sealed class LineDescriptor
{
    private readonly LineElement _line;

    internal LineDescriptor(LineElement line) => _line = line;

    public LineDescriptor LineColor(string color)
    {
        _line.Color = color;
        return this;
    }
}

public static class ContainerExtensions
{
    public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
    {
        var column = new ColumnDescriptor();
        handler(column);
        Put(container, new ColumnElement(column.Items));
    }

    public static void Row(this IContainer container, Action<RowDescriptor> handler)
    {
        var row = new RowDescriptor();
        handler(row);
        Put(container, new Row(row.Items));
    }

    public static void Table(this IContainer container, Action<TableDescriptor> handler)
    {
        var table = new TableDescriptor();
        handler(table);
        Put(container, table.Table);
    }

    /// <summary>Plain text; "\n" starts a new line, long lines wrap (Japanese between any characters).</summary>
    public static TextBlockDescriptor Text(this IContainer container, string? text) => new(Put(container, new TextElement(text ?? "")));

    /// <summary>SVG markup drawn at the full available width, its height from the viewBox aspect ratio.</summary>
    public static void Svg(this IContainer container, string svg) => Put(container, new SvgElement(svg));

    public static LineDescriptor LineHorizontal(this IContainer container, float thickness) => new(Put(container, new LineElement(thickness)));

    public static IContainer Padding(this IContainer container, float value) => Wrap(container, new PaddingElement(value, value, value, value));
    public static IContainer PaddingTop(this IContainer container, float value) => Wrap(container, new PaddingElement(0, value, 0, 0));
    public static IContainer PaddingVertical(this IContainer container, float value) => Wrap(container, new PaddingElement(0, value, 0, value));
    public static IContainer PaddingHorizontal(this IContainer container, float value) => Wrap(container, new PaddingElement(value, 0, value, 0));
    public static IContainer Background(this IContainer container, string color) => Wrap(container, new BackgroundElement(color));
    public static IContainer Border(this IContainer container, float value) => Wrap(container, new BorderElement(value, value, value, value));
    public static IContainer BorderBottom(this IContainer container, float value) => Wrap(container, new BorderElement(0, 0, 0, value));

    /// <summary>Sets the colour of the Border/BorderBottom this call follows.</summary>
    public static IContainer BorderColor(this IContainer container, string color)
    {
        if (((Slot)container).Owner is not BorderElement border)
        {
            throw new InvalidOperationException("BorderColor must follow Border or BorderBottom.");
        }

        border.Color = color;
        return container;
    }

    /// <summary>Centres the content horizontally at its natural (or fixed) width.</summary>
    public static IContainer AlignCenter(this IContainer container) => Wrap(container, new AlignCenterElement());
    /// <summary>Keeps the content on one page: it moves to the next page, and throws if no page can hold it.</summary>
    public static IContainer ShowEntire(this IContainer container) => Wrap(container, new ShowEntireElement());
    public static IContainer Width(this IContainer container, float value) => Wrap(container, new WidthElement(value));
    public static IContainer Height(this IContainer container, float value) => Wrap(container, new HeightElement(value));
    public static IContainer DefaultTextStyle(this IContainer container, Func<TextStyle, TextStyle> handler) => Wrap(container, new StyleElement(handler));

    private static T Put<T>(IContainer container, T element) where T : Element
    {
        var slot = (Slot)container;
        if (slot.Child is not null)
        {
            throw new InvalidOperationException("A container holds one child only.");
        }

        slot.Child = element;
        return element;
    }

    private static IContainer Wrap(IContainer container, Wrapper wrapper) => (Slot)Put(container, wrapper).Inner;
}

public static class TextStyleExtensions
{
    public static TextStyle FontFamily(this TextStyle style, string family) => style with { Family = family };
    public static TextStyle FontSize(this TextStyle style, float value) => style with { Size = value };
    public static TextStyle FontColor(this TextStyle style, string color) => style with { Color = color };
    /// <summary>Line height as a multiple of the font size; null means the font's natural height.</summary>
    public static TextStyle LineHeight(this TextStyle style, float? factor) => style with { LineHeight = factor };
}
