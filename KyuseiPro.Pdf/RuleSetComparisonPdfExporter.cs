/*
 * Builds the rule-set (school) comparison PDF for one person: the same birth data calculated under
 * each school of the catalog. Export checks the request, registers the bundled Mincho font and
 * builds one PdfReportContext for both pages. The first page is the comparison table, one row per
 * entry in the given order, with the cells that differ from the first entry's (the reference
 * school) drawn in the accent colour and a line naming the items on which the schools disagree.
 * The second page describes each school (id, category, description, settings memo) and ends with
 * the disclaimer. Each page calls ConfigurePage first and AddFooter last and takes its colours
 * from the context palette. A failure while rendering or saving comes back as a result with an
 * empty path.
 */
using FortuneKit.Pdf;
using KyuseiPro.Application.Operations;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace KyuseiPro.Pdf;

/// <summary>
/// 流派比較レポートPDF（プロ版）。流派ごとに計算した本命星・月命星・傾斜・最大吉方・定位対冲の違いを一覧する。
/// </summary>
public sealed class RuleSetComparisonPdfExporter : IRuleSetComparisonPdfExporter
{
    /// <summary>
    /// FontName is the family name that PdfFonts.EnsureRegistered registers for the three bundled
    /// files, looked up under resources/fonts in the application base directory. The same name goes
    /// into the PdfReportContext.
    /// </summary>
    private const string FontName = "KyuseiMincho";
    private static readonly string[] BundledFontFiles = { "ShipporiMincho-Medium.ttf", "ShipporiMincho-SemiBold.ttf", "ShipporiMincho-Bold.ttf" };

    /// <summary>Compared items: column label and the entry value it shows.</summary>
    private static readonly (string Label, Func<RuleSetComparisonPdfEntry, string> Value)[] Items =
    [
        ("本命星", e => e.Honmei),
        ("月命星", e => e.Getsumei),
        ("傾斜", e => e.Keisha),
        ("最大吉方", e => e.MaxKichi),
        ("定位対冲", e => e.TeiiTaichu),
    ];

    /// <summary>
    /// Input problems throw ArgumentException before any work is done. Only failures while
    /// generating or writing the PDF come back as a result.
    /// </summary>
    public RuleSetComparisonPdfResult Export(RuleSetComparisonPdfRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.CustomerName)) throw new ArgumentException("Customer name is required.", nameof(request));
        if (string.IsNullOrWhiteSpace(request.OutputDirectory)) throw new ArgumentException("Output directory is required.", nameof(request));
        // This non-empty check lets AddComparisonPage take entries[0] as the reference without a
        // guard of its own.
        if (request.Entries.Count == 0) throw new ArgumentException("At least one rule set entry is required.", nameof(request));
        // This runs before rendering and outside the try block, so a directory that cannot be
        // created throws to the caller instead of producing an empty-path result.
        Directory.CreateDirectory(request.OutputDirectory);
        PdfFonts.EnsureRegistered(FontName, Path.Combine(AppContext.BaseDirectory, "resources", "fonts"), BundledFontFiles);
        // A request without a profile falls back to KyuseiBranding.DefaultProfile. One context
        // carries the profile, trial flag, font, theme and the two trial strings, and both pages
        // share it.
        var ctx = new PdfReportContext(
            request.Profile ?? KyuseiBranding.DefaultProfile,
            request.IsTrial,
            FontName,
            KyuseiPremiumDesignThemes.Resolve(request.DesignThemeId),
            "体験版\u3000SAMPLE",
            "【体験版・SAMPLE】 ");

        // QuestPDF runs this handler when the document is generated, not here. Page builders that
        // throw are therefore caught by the try around GeneratePdf. Pages come out in call order:
        // comparison first, descriptions second.
        var document = Document.Create(container =>
        {
            AddComparisonPage(container, ctx, request);
            AddDescriptionPage(container, ctx, request);
        });

        // The name is the customer name, the local time to the second and a fixed suffix, passed
        // through MakeSafeFileName. File.WriteAllBytes replaces any existing file with the same
        // name.
        var fileName = PdfReportComponents.MakeSafeFileName($"{request.CustomerName}_{DateTime.Now:yyyyMMdd_HHmmss}_流派比較レポート.pdf");
        var path = Path.Combine(request.OutputDirectory, fileName);
        try
        {
            // The whole PDF is rendered to a byte array in memory before anything is written to
            // disk.
            File.WriteAllBytes(path, document.GeneratePdf());
        }
        catch (Exception ex)
        {
            // On failure the path is empty and the size and page count are 0, and the message
            // carries the exception text.
            return new RuleSetComparisonPdfResult(string.Empty, 0L, 0, DateTimeOffset.Now, $"流派比較レポートの作成に失敗しました。詳細: {ex.Message}");
        }

        // Size and page count are read back from the written file. These reads sit outside the try
        // block.
        return new RuleSetComparisonPdfResult(path, new FileInfo(path).Length, PdfPageCounter.Count(path), DateTimeOffset.Now,
            $"流派比較レポート（{request.Entries.Count}流派）を作成しました。");
    }

    private static void AddComparisonPage(IDocumentContainer container, PdfReportContext ctx, RuleSetComparisonPdfRequest request)
    {
        var p = ctx.Palette;
        var entries = request.Entries;
        var reference = entries[0];
        // Collects, in Items order, the label of each item for which at least one entry's string
        // differs ordinally from the reference. With a single entry the list is always empty. If
        // only the 傾斜 values differ, the list is ["傾斜"].
        var differing = Items.Where(item => entries.Any(e => item.Value(e) != item.Value(reference))).Select(item => item.Label).ToList();
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "流派比較レポート", $"{request.CustomerName}　様　{entries.Count}流派で計算した命式の違い");
                column.Item().PaddingTop(4).Text($"作成日\u3000{DateTime.Now:yyyy年M月d日}　基準：{reference.DisplayName}").FontSize(9.6f).FontColor(p.SubInk);
                column.Item().PaddingTop(10).DefaultTextStyle(x => x.LineHeight(1.3f)).Table(table =>
                {
                    // There is one column for the school name plus one per entry of Items, with
                    // the last item at a fixed 50pt. The header and each row emit exactly six
                    // cells, and QuestPDF fills them left to right, so adding an item means adding
                    // a column here.
                    table.ColumnsDefinition(c =>
                    {
                        c.RelativeColumn(1.8f);
                        c.RelativeColumn();
                        c.RelativeColumn();
                        c.RelativeColumn();
                        c.RelativeColumn();
                        c.ConstantColumn(50);
                    });
                    table.Header(header =>
                    {
                        foreach (var label in new[] { "流派" }.Concat(Items.Select(i => i.Label)))
                        {
                            header.Cell().Background(p.Navy).Padding(4).Text(label).FontColor(Colors.White).FontSize(8.6f).SemiBold();
                        }
                    });
                    for (var i = 0; i < entries.Count; i++)
                    {
                        var e = entries[i];
                        // Rows are striped: odd-indexed rows use Washi, so the reference row
                        // (index 0) is always white.
                        var back = i % 2 == 1 ? p.Washi : "#FFFFFF";
                        table.Cell().Background(back).BorderBottom(0.7f).BorderColor(p.Line).Padding(4).Text(e.DisplayName).FontSize(8.6f).SemiBold().FontColor(p.Navy);
                        foreach (var item in Items)
                        {
                            // A value other than the reference school's is what the reader looks for.
                            var differs = item.Value(e) != item.Value(reference);
                            // The reference row is compared with itself, so its cells are never
                            // drawn in Enji.
                            table.Cell().Background(back).BorderBottom(0.7f).BorderColor(p.Line).Padding(4).Text(item.Value(e)).FontSize(8.6f).FontColor(differs ? p.Enji : p.Ink);
                        }
                    }
                });
                // The wording and colour both depend only on whether any item differs.
                column.Item().PaddingTop(10).Text(differing.Count == 0
                        ? "どの流派で計算しても、本命星・月命星・傾斜・最大吉方・定位対冲の結果は同じです。"
                        : $"流派によって結果が分かれる項目：{string.Join("・", differing)}（基準と異なる値を色付きで示しています）")
                    .FontSize(9.8f).SemiBold().FontColor(differing.Count == 0 ? p.Navy : p.Enji);
                column.Item().PaddingTop(14).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(12)
                    .Text("九星気学は、年・月の切り替え（立春・節入りを日単位で扱うか時刻で扱うか）や、吉方位・凶方位の採り方が流派によって異なります。どの流派が正しいというものではなく、鑑定でどの考え方を採ったかを確かめるための資料としてご覧ください。")
                    .FontSize(9.4f).LineHeight(1.6f);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    private static void AddDescriptionPage(IDocumentContainer container, PdfReportContext ctx, RuleSetComparisonPdfRequest request)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "各流派の考え方", "計算条件と、基準からの違い");
                foreach (var e in request.Entries)
                {
                    column.Item().PaddingTop(10).Background(p.Washi).Border(0.8f).BorderColor(p.Line).Padding(10).Column(box =>
                    {
                        // The category is added in parentheses only when it is not blank.
                        box.Item().Text(string.IsNullOrWhiteSpace(e.Category) ? e.DisplayName : $"{e.DisplayName}（{e.Category}）").FontSize(10.5f).SemiBold().FontColor(p.Navy);
                        box.Item().PaddingTop(2).Text($"ID：{e.RuleSetId}").FontSize(8).FontColor(p.SubInk);
                        if (!string.IsNullOrWhiteSpace(e.Description))
                        {
                            box.Item().PaddingTop(4).Text(e.Description).FontSize(9.2f).LineHeight(1.55f);
                        }

                        // The settings memo line is always printed, even when DifferenceMemo is
                        // empty, whereas the description is skipped when blank.
                        box.Item().PaddingTop(4).Text($"計算条件：{e.DifferenceMemo}").FontSize(9f).FontColor(p.Enji);
                    });
                }

                column.Item().PaddingTop(16).Text("免責事項").FontSize(11).SemiBold().FontColor(p.Enji);
                // The disclaimer comes from the context profile, meaning the request's profile or
                // the default, followed by a fixed line about copying.
                column.Item().PaddingTop(4).Text($"{ctx.Profile.Disclaimer}\n・本書の内容を許可なく複製・転載することはご遠慮ください。").FontSize(9.5f).LineHeight(1.6f);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }
}
