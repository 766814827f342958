/*
 * Builds the follow-up letter PDF sent to a customer after a visit: a greeting, this year's fortune
 * (doukai palace, phase and mark) and this month's line, the turning points coming up for that
 * customer, the closing, the practitioner's signature and the disclaimer given in the request.
 * Export checks the request, registers the bundled Mincho font and builds one PdfReportContext; the
 * single page flows over as many pages as the events need, calls ConfigurePage first and AddFooter
 * last and takes its colours from the context palette. The customer id, when there is one, is
 * printed small as the letter's reference. A failure while rendering or saving comes back as a
 * result with an empty path.
 */
using FortuneKit.Pdf;
using KyuseiPro.Application.Operations;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace KyuseiPro.Pdf;

/// <summary>
/// 来店後フォローのお便りPDF（プロ版）。今年・今月の運気と、これからの転機をお知らせする。
/// </summary>
public sealed class FollowUpLetterPdfExporter : IFollowUpLetterPdfExporter
{
    /// <summary>
    /// The same font name is used for registration and for the context, so the letter text is set
    /// in the bundled Mincho faces.
    /// </summary>
    private const string FontName = "KyuseiMincho";
    private static readonly string[] BundledFontFiles = { "ShipporiMincho-Medium.ttf", "ShipporiMincho-SemiBold.ttf", "ShipporiMincho-Bold.ttf" };
    private static readonly string[] Weekdays = ["日", "月", "火", "水", "木", "金", "土"];

    /// <summary>
    /// Blank name or directory throws at once. Folder creation and font registration sit outside
    /// the try, so their errors propagate; rendering and saving errors come back as a failed
    /// result.
    /// </summary>
    public FollowUpLetterPdfResult Export(FollowUpLetterPdfRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.CustomerName)) throw new ArgumentException("Customer name is required.", nameof(request));
        if (string.IsNullOrWhiteSpace(request.OutputDirectory)) throw new ArgumentException("Output directory is required.", nameof(request));
        Directory.CreateDirectory(request.OutputDirectory);
        PdfFonts.EnsureRegistered(FontName, Path.Combine(AppContext.BaseDirectory, "resources", "fonts"), BundledFontFiles);
        // The default branding profile is used when the request has none. The two trial labels go
        // to the context along with IsTrial.
        var ctx = new PdfReportContext(
            request.Profile ?? KyuseiBranding.DefaultProfile,
            request.IsTrial,
            FontName,
            KyuseiPremiumDesignThemes.Resolve(request.DesignThemeId),
            "体験版\u3000SAMPLE",
            "【体験版・SAMPLE】 ");

        // There is one page definition, and QuestPDF carries the column onto further pages when
        // the events do not fit on one.
        var document = Document.Create(container => AddLetterPage(container, ctx, request));

        // The timestamp to the second keeps letters for one customer apart, and MakeSafeFileName
        // handles the customer name inside the file name.
        var fileName = PdfReportComponents.MakeSafeFileName($"{request.CustomerName}_{DateTime.Now:yyyyMMdd_HHmmss}_フォローのお便り.pdf");
        var path = Path.Combine(request.OutputDirectory, fileName);
        try
        {
            // Layout happens inside GeneratePdf, so its errors are caught here along with write
            // errors.
            File.WriteAllBytes(path, document.GeneratePdf());
        }
        catch (Exception ex)
        {
            // On failure the result has an empty path, zero size and zero pages, and its message
            // carries the exception text.
            return new FollowUpLetterPdfResult(string.Empty, 0L, 0, DateTimeOffset.Now, $"お便りPDFの作成に失敗しました。詳細: {ex.Message}");
        }

        // The size and page count are taken from the saved file, and the count in the message is
        // the number of events.
        return new FollowUpLetterPdfResult(path, new FileInfo(path).Length, PdfPageCounter.Count(path), DateTimeOffset.Now,
            $"{request.CustomerName} 様へのお便り（転機{request.Events.Count}件）を作成しました。");
    }

    private static void AddLetterPage(IDocumentContainer container, PdfReportContext ctx, FollowUpLetterPdfRequest request)
    {
        var p = ctx.Palette;
        var profile = ctx.Profile;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "運気のお便り", $"{request.CustomerName}　様　{DateTime.Now:yyyy年M月d日}");
                column.Item().PaddingTop(8).Text(request.Greeting).FontSize(10.5f).LineHeight(1.7f);

                // The label column is fixed at 120 points, and the value takes the remaining
                // width.
                column.Item().PaddingTop(14).Table(table =>
                {
                    table.ColumnsDefinition(c =>
                    {
                        c.ConstantColumn(120);
                        c.RelativeColumn();
                    });
                    // The palace name is followed by an ideographic space; the phase name and the
                    // symbol follow with no separator between them.
                    PdfReportComponents.AddKeyValueRow(table, ctx, "今年の運気", $"{request.YearPalaceName}　{request.YearPhaseName}{request.YearSymbol}");
                    // Only null becomes a dash. An empty or blank month line is printed as it is.
                    PdfReportComponents.AddKeyValueRow(table, ctx, "今月の運気", request.MonthLine ?? "―");
                });

                column.Item().PaddingTop(16).Text("これからの転機").FontSize(12).SemiBold().FontColor(p.Navy);
                if (request.Events.Count == 0)
                {
                    column.Item().PaddingTop(6).Text("この先しばらくは大きな転機はありません。今の流れを大切にお過ごしください。").FontSize(10).LineHeight(1.6f);
                }
                else
                {
                    // Three columns are used. The title and detail share the last column, stacked,
                    // rather than having a column each.
                    column.Item().PaddingTop(6).DefaultTextStyle(x => x.LineHeight(1.3f)).Table(table =>
                    {
                        table.ColumnsDefinition(c =>
                        {
                            c.ConstantColumn(82);
                            c.ConstantColumn(50);
                            c.RelativeColumn();
                        });
                        table.Header(header =>
                        {
                            foreach (var label in new[] { "日付", "種類", "内容" })
                            {
                                header.Cell().Background(p.Navy).Padding(4).Text(label).FontColor(Colors.White).FontSize(8.6f).SemiBold();
                            }
                        });
                        for (var i = 0; i < request.Events.Count; i++)
                        {
                            var e = request.Events[i];
                            // Rows alternate by index: even rows are white and odd rows are washi.
                            var back = i % 2 == 1 ? p.Washi : "#FFFFFF";
                            // (int)DayOfWeek indexes Weekdays from Sunday at 0, so a Wednesday
                            // date shows 水.
                            table.Cell().Background(back).BorderBottom(0.7f).BorderColor(p.Line).Padding(4).Text($"{e.Date:yyyy/M/d}（{Weekdays[(int)e.Date.DayOfWeek]}）").FontSize(8.6f);
                            // Every kind is printed in Enji; there is no per-kind colouring.
                            table.Cell().Background(back).BorderBottom(0.7f).BorderColor(p.Line).Padding(4).Text(e.Kind).FontSize(8.6f).SemiBold().FontColor(p.Enji);
                            table.Cell().Background(back).BorderBottom(0.7f).BorderColor(p.Line).Padding(4).Column(cell =>
                            {
                                cell.Item().Text(e.Title).FontSize(9f).SemiBold();
                                cell.Item().Text(e.Detail).FontSize(8.4f).FontColor(p.SubInk);
                            });
                        }
                    });
                }

                column.Item().PaddingTop(16).Text(request.Closing).FontSize(10.5f).LineHeight(1.7f);
                // Shows the brand alone when the practitioner name is blank; otherwise the brand
                // and the name are joined by an ideographic space.
                column.Item().PaddingTop(12).Text(string.IsNullOrWhiteSpace(profile.PractitionerName) ? profile.Brand : $"{profile.Brand}\u3000{profile.PractitionerName}").FontSize(10.5f).SemiBold().FontColor(p.Navy);
                // The contact line is left out entirely when blank, so no empty line is drawn.
                if (!string.IsNullOrWhiteSpace(profile.Contact))
                {
                    column.Item().PaddingTop(2).Text(profile.Contact).FontSize(9.4f).FontColor(p.SubInk);
                }

                // The disclaimer is taken from the request as given, not from the branding
                // profile.
                column.Item().PaddingTop(16).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(10).Text(request.Disclaimer).FontSize(9f).LineHeight(1.6f).FontColor(p.SubInk);
                // The customer reference appears only when an id is present, printed small below
                // the disclaimer.
                if (!string.IsNullOrWhiteSpace(request.CustomerId))
                {
                    column.Item().PaddingTop(8).Text($"お客様番号　{request.CustomerId}").FontSize(7.6f).FontColor(p.SubInk);
                }
            });
            // The footer is added after the content, as on the other report pages.
            PdfReportComponents.AddFooter(page, ctx);
        });
    }
}
