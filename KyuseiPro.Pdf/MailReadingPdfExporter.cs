/*
 * Builds the mail-reading PDF: the reading draft laid out as a letter to print or attach to the
 * mail. Export checks the request, registers the bundled Mincho font and builds one
 * PdfReportContext. The single page (flowing over as many pages as the text needs) carries the
 * category, the character count against the target, the greeting, the draft body (lines beginning
 * with ■ become section headings), the closing, the practitioner's signature and the disclaimer
 * given in the request. The page calls ConfigurePage first and AddFooter last and takes its colours
 * from the context palette. The character count leaves out line breaks, as the draft builder
 * counts. A failure while rendering or saving comes back as a result with an empty path.
 */
using FortuneKit.Pdf;
using KyuseiPro.Application.Operations;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace KyuseiPro.Pdf;

/// <summary>
/// メール鑑定の読み物PDF（プロ版）。挨拶・本文・結び・免責をお手紙の体裁で組む。
/// </summary>
public sealed class MailReadingPdfExporter : IMailReadingPdfExporter
{
    private const string FontName = "KyuseiMincho";
    private static readonly string[] BundledFontFiles = { "ShipporiMincho-Medium.ttf", "ShipporiMincho-SemiBold.ttf", "ShipporiMincho-Bold.ttf" };

    public MailReadingPdfResult Export(MailReadingPdfRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.CustomerName)) throw new ArgumentException("Customer name is required.", nameof(request));
        if (string.IsNullOrWhiteSpace(request.OutputDirectory)) throw new ArgumentException("Output directory is required.", nameof(request));
        if (string.IsNullOrWhiteSpace(request.BodyText)) throw new ArgumentException("Body text is required.", nameof(request));
        Directory.CreateDirectory(request.OutputDirectory);
        PdfFonts.EnsureRegistered(FontName, Path.Combine(AppContext.BaseDirectory, "resources", "fonts"), BundledFontFiles);
        var ctx = new PdfReportContext(
            request.Profile ?? KyuseiBranding.DefaultProfile,
            request.IsTrial,
            FontName,
            KyuseiPremiumDesignThemes.Resolve(request.DesignThemeId),
            "体験版\u3000SAMPLE",
            "【体験版・SAMPLE】 ");
        var charCount = request.BodyText.Count(c => c is not ('\n' or '\r'));

        var document = Document.Create(container => AddLetterPage(container, ctx, request, charCount));

        var fileName = PdfReportComponents.MakeSafeFileName($"{request.CustomerName}_{DateTime.Now:yyyyMMdd_HHmmss}_メール鑑定_{request.CategoryLabel}.pdf");
        var path = Path.Combine(request.OutputDirectory, fileName);
        try
        {
            File.WriteAllBytes(path, document.GeneratePdf());
        }
        catch (Exception ex)
        {
            return new MailReadingPdfResult(string.Empty, 0L, 0, charCount, DateTimeOffset.Now, $"メール鑑定PDFの作成に失敗しました。詳細: {ex.Message}");
        }

        return new MailReadingPdfResult(path, new FileInfo(path).Length, PdfPageCounter.Count(path), charCount, DateTimeOffset.Now,
            $"メール鑑定PDF（{request.CategoryLabel}・本文{charCount}字）を作成しました。");
    }

    private static void AddLetterPage(IDocumentContainer container, PdfReportContext ctx, MailReadingPdfRequest request, int charCount)
    {
        var p = ctx.Palette;
        var profile = ctx.Profile;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "メール鑑定", $"{request.CategoryLabel}　{request.CustomerName}　様");
                column.Item().PaddingTop(4).Table(table =>
                {
                    table.ColumnsDefinition(c =>
                    {
                        c.ConstantColumn(120);
                        c.RelativeColumn();
                    });
                    PdfReportComponents.AddKeyValueRow(table, ctx, "鑑定テーマ", request.CategoryLabel);
                    PdfReportComponents.AddKeyValueRow(table, ctx, "本文の文字数", $"{charCount}字（目安 {request.TargetChars}字）");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "作成日", $"{DateTime.Now:yyyy年M月d日}");
                });

                column.Item().PaddingTop(16).Text(request.Greeting).FontSize(10.5f).LineHeight(1.7f);
                foreach (var line in request.BodyText.Replace("\r\n", "\n").Split('\n'))
                {
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        continue;
                    }

                    if (line.StartsWith('■'))
                    {
                        column.Item().PaddingTop(14).BorderBottom(0.7f).BorderColor(p.Gold).Padding(2).Text(line.TrimStart('■', ' ', '\u3000')).FontSize(11.5f).SemiBold().FontColor(p.Navy);
                    }
                    else
                    {
                        column.Item().PaddingTop(6).Text(line).FontSize(10.3f).LineHeight(1.75f);
                    }
                }

                column.Item().PaddingTop(16).Text(request.Closing).FontSize(10.5f).LineHeight(1.7f);
                column.Item().PaddingTop(12).Text(string.IsNullOrWhiteSpace(profile.PractitionerName) ? profile.Brand : $"{profile.Brand}\u3000{profile.PractitionerName}").FontSize(10.5f).SemiBold().FontColor(p.Navy);
                column.Item().PaddingTop(16).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(10).Text(request.Disclaimer).FontSize(9f).LineHeight(1.6f).FontColor(p.SubInk);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }
}
