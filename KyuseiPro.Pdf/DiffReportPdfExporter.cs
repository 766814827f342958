/*
 * Builds the cockpit change report PDF: what changed in a person's yearly and monthly fortune since
 * the last reading and what changes in the coming months. Export checks the request, registers the
 * bundled Mincho font and builds one PdfReportContext for both pages. The first page gives the
 * comparison window, the current status line and, when there was a prior reading, the change
 * points since then; the second page gives the upcoming change points as a timeline table and the
 * disclaimer. Each page calls ConfigurePage first and AddFooter last and takes its colours from the
 * context palette. A failure while rendering or saving comes back as a result with an empty path.
 */
using FortuneKit.Pdf;
using KyuseiPro.Application.Operations;
using KyuseiPro.Core.Domain;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace KyuseiPro.Pdf;

/// <summary>
/// コックピット差分レポートPDF（前回からの変化と、これからの変化点タイムライン）。
/// </summary>
public sealed class DiffReportPdfExporter : IDiffReportPdfExporter
{
    /// <summary>
    /// The font family name given both to PdfFonts.EnsureRegistered and to PdfReportContext, so the
    /// registered Shippori Mincho faces and the text on the pages use the same name.
    /// </summary>
    private const string FontName = "KyuseiMincho";
    private static readonly string[] BundledFontFiles = { "ShipporiMincho-Medium.ttf", "ShipporiMincho-SemiBold.ttf", "ShipporiMincho-Bold.ttf" };
    /// <summary>
    /// Indexed by (int)DayOfWeek, which runs from Sunday at 0 to Saturday at 6, so a date falling
    /// on a Saturday is printed with 土.
    /// </summary>
    private static readonly string[] Weekdays = ["日", "月", "火", "水", "木", "金", "土"];

    /// <summary>
    /// A blank customer name or output directory throws before anything is written. Creating the
    /// folder and registering the font happen outside the try block, so their errors propagate;
    /// only rendering and saving errors become a failed result.
    /// </summary>
    public DiffReportPdfResult Export(DiffReportPdfRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.CustomerName)) throw new ArgumentException("Customer name is required.", nameof(request));
        if (string.IsNullOrWhiteSpace(request.OutputDirectory)) throw new ArgumentException("Output directory is required.", nameof(request));
        Directory.CreateDirectory(request.OutputDirectory);
        PdfFonts.EnsureRegistered(FontName, Path.Combine(AppContext.BaseDirectory, "resources", "fonts"), BundledFontFiles);
        // Falls back to the default branding profile when the request carries none, and resolves
        // the design theme from its id. The two trial labels go to the context together with
        // IsTrial.
        var ctx = new PdfReportContext(
            request.Profile ?? KyuseiBranding.DefaultProfile,
            request.IsTrial,
            FontName,
            KyuseiPremiumDesignThemes.Resolve(request.DesignThemeId),
            "体験版\u3000SAMPLE",
            "【体験版・SAMPLE】 ");

        // The pages appear in the PDF in call order, so the summary page comes first and the
        // timeline page second.
        var document = Document.Create(container =>
        {
            AddSummaryPage(container, ctx, request);
            AddTimelinePage(container, ctx, request);
        });

        // A timestamp to the second keeps repeated exports for one customer apart. The whole name
        // goes through MakeSafeFileName because it begins with the customer name as typed.
        var fileName = PdfReportComponents.MakeSafeFileName($"{request.CustomerName}_{DateTime.Now:yyyyMMdd_HHmmss}_運気の変化レポート.pdf");
        var path = Path.Combine(request.OutputDirectory, fileName);
        try
        {
            // GeneratePdf lays out the whole document in memory, so layout errors are raised here,
            // inside the try, before WriteAllBytes runs.
            File.WriteAllBytes(path, document.GeneratePdf());
        }
        catch (Exception ex)
        {
            // A failed result has an empty path, zero size and zero pages, and its message
            // includes the exception text.
            return new DiffReportPdfResult(string.Empty, 0L, 0, DateTimeOffset.Now, $"運気の変化レポートの作成に失敗しました。詳細: {ex.Message}");
        }

        // The count in the message adds both lists, even when the summary page left out the
        // since-last table because there was no prior reading.
        var eventCount = request.SinceLastEvents.Count + request.UpcomingEvents.Count;
        // The size is read back from the saved file, and PdfPageCounter is given the same path.
        return new DiffReportPdfResult(path, new FileInfo(path).Length, PdfPageCounter.Count(path), DateTimeOffset.Now,
            $"運気の変化レポート（変化点{eventCount}件）を作成しました。");
    }

    private static void AddSummaryPage(IDocumentContainer container, PdfReportContext ctx, DiffReportPdfRequest request)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "運気の変化レポート", $"{request.CustomerName}　様　{ctx.Profile.Brand}");
                // The label column is fixed at 130 points, and the value column takes the rest of
                // the page width.
                column.Item().PaddingTop(8).Table(table =>
                {
                    table.ColumnsDefinition(c =>
                    {
                        c.ConstantColumn(130);
                        c.RelativeColumn();
                    });
                    PdfReportComponents.AddKeyValueRow(table, ctx, "お名前", $"{request.CustomerName}　様");
                    // Without a prior reading both dates are the report day, so only that day is shown.
                    PdfReportComponents.AddKeyValueRow(table, ctx, "比較期間", request.HasPriorReading
                        ? $"{request.FromDate:yyyy年M月d日}（前回）〜 {request.ToDate:yyyy年M月d日}（今回）"
                        : $"{request.ToDate:yyyy年M月d日}（前回の鑑定記録はありません）");
                    // A null, empty or blank status line is shown as a dash, so the row is never
                    // left empty.
                    PdfReportComponents.AddKeyValueRow(table, ctx, "現在の運気", string.IsNullOrWhiteSpace(request.CurrentStatusLine) ? "―" : request.CurrentStatusLine);
                    // This is the export time, which is separate from request.ToDate.
                    PdfReportComponents.AddKeyValueRow(table, ctx, "作成日", $"{DateTime.Now:yyyy年M月d日}");
                });

                column.Item().PaddingTop(18).Text("前回からの変化").FontSize(12).SemiBold().FontColor(p.Navy);
                // There are three cases. With no prior reading, a first-report note is shown. With
                // a prior reading but no events, a no-change sentence is shown. Otherwise the
                // count is printed, followed by the event table.
                if (!request.HasPriorReading)
                {
                    column.Item().PaddingTop(6).Text("今回が初めての変化レポートです。次回以降、前回の鑑定日からの変化をここにまとめます。").FontSize(9.8f).LineHeight(1.6f).FontColor(p.SubInk);
                }
                else if (request.SinceLastEvents.Count == 0)
                {
                    column.Item().PaddingTop(6).Text("前回の鑑定日から今日までに、年運・月運・吉方位の大きな変化点はありませんでした。").FontSize(9.8f).LineHeight(1.6f);
                }
                else
                {
                    column.Item().PaddingTop(6).Text($"前回の鑑定日から今日までに、{request.SinceLastEvents.Count}件の変化点がありました。").FontSize(9.8f);
                    AddEventTable(column, ctx, request.SinceLastEvents);
                }

                // The note on 立春 and 節入り is printed in every case, because it explains the dates
                // in both tables.
                column.Item().PaddingTop(18).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(12)
                    .Text("九星気学の年運は立春、月運は節入りを境に切り替わります。変化点の日付は、その切り替わりの日です。").FontSize(9.4f).LineHeight(1.6f);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    private static void AddTimelinePage(IDocumentContainer container, PdfReportContext ctx, DiffReportPdfRequest request)
    {
        var p = ctx.Palette;
        var upcoming = request.UpcomingEvents;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "これからの変化点",
                    upcoming.Count == 0 ? $"{request.ToDate:yyyy年M月d日}以降" : $"{request.ToDate:yyyy年M月d日}〜{upcoming[^1].Date:yyyy年M月d日}　{upcoming.Count}件");
                if (upcoming.Count == 0)
                {
                    column.Item().PaddingTop(6).Text("この期間に大きな変化点はありません。今の流れを大切にお過ごしください。").FontSize(9.8f).LineHeight(1.6f);
                }
                else
                {
                    AddEventTable(column, ctx, upcoming);
                }

                // The disclaimer text comes from the branding profile, with a fixed line about
                // copying added after it.
                column.Item().PaddingTop(16).Text("免責事項").FontSize(11).SemiBold().FontColor(p.Enji);
                column.Item().PaddingTop(4).Text($"{ctx.Profile.Disclaimer}\n・本書の内容を許可なく複製・転載することはご遠慮ください。").FontSize(9.5f).LineHeight(1.6f);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>日付・区分・変化・内容の表。区分が年運の行は強調する。</summary>
    private static void AddEventTable(ColumnDescriptor column, PdfReportContext ctx, IReadOnlyList<ChangeEvent> events)
    {
        var p = ctx.Palette;
        // Both pages share this table. The line height is set once for all of its cells. Date and
        // category have fixed widths of 82 and 48 points, and title and detail split the rest 1.5
        // : 1. For example, 300 points left over gives 180 and 120.
        column.Item().PaddingTop(8).DefaultTextStyle(x => x.LineHeight(1.3f)).Table(table =>
        {
            table.ColumnsDefinition(c =>
            {
                c.ConstantColumn(82);
                c.ConstantColumn(48);
                c.RelativeColumn(1.5f);
                c.RelativeColumn(1f);
            });
            // QuestPDF repeats a table header on each page the table spreads over, so a long event
            // list keeps its column labels.
            table.Header(header =>
            {
                foreach (var label in new[] { "日付", "区分", "変化", "内容" })
                {
                    header.Cell().Background(p.Navy).Padding(4).Text(label).FontColor(Colors.White).FontSize(8.6f).SemiBold();
                }
            });
            for (var i = 0; i < events.Count; i++)
            {
                var e = events[i];
                // Rows alternate by index: row 0 is white, row 1 is washi, row 2 is white again.
                var back = i % 2 == 1 ? p.Washi : "#FFFFFF";
                table.Cell().Background(back).BorderBottom(0.7f).BorderColor(p.Line).Padding(4).Text($"{e.Date:yyyy/M/d}（{Weekdays[(int)e.Date.DayOfWeek]}）").FontSize(8.4f);
                // The category must equal 年運 exactly to be shown in the Enji colour; every other
                // category is shown in navy.
                table.Cell().Background(back).BorderBottom(0.7f).BorderColor(p.Line).Padding(4).Text(e.Category).FontSize(8.4f).SemiBold().FontColor(e.Category == "年運" ? p.Enji : p.Navy);
                table.Cell().Background(back).BorderBottom(0.7f).BorderColor(p.Line).Padding(4).Text(e.Title).FontSize(8.6f).SemiBold();
                table.Cell().Background(back).BorderBottom(0.7f).BorderColor(p.Line).Padding(4).Text(e.Detail).FontSize(8.2f).FontColor(p.SubInk);
            }
        });
    }
}
