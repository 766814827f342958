/*
 * Builds the visitor prep sheet PDF for one day: the practitioner's crib sheet before the day's
 * readings. Export checks the request, registers the bundled Mincho font and builds one
 * PdfReportContext. The page opens with the day and the appointment count and then gives one block
 * per appointment in time order: time, name and, for a customer linked in the ledger, the core
 * stars, this year's, this month's and the day's fortune, this month's lucky directions, the last
 * session and the last cockpit note; an unlinked or ambiguous appointment shows its notice instead
 * of the chart lines. Each block stays whole on a page and ends with a small memo box. The page
 * calls ConfigurePage first and AddFooter last and takes its colours from the context palette. A
 * failure while rendering or saving comes back as a result with an empty path.
 */
using FortuneKit.Pdf;
using KyuseiPro.Application.Operations;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace KyuseiPro.Pdf;

/// <summary>
/// 鑑定準備シートPDF（プロ版）。指定日の予約ごとに、命式の要点・今年/今月/今日の運気・前回の記録をまとめる。
/// </summary>
public sealed class PrepSheetPdfExporter : IPrepSheetPdfExporter
{
    private const string FontName = "KyuseiMincho";
    private static readonly string[] BundledFontFiles = { "ShipporiMincho-Medium.ttf", "ShipporiMincho-SemiBold.ttf", "ShipporiMincho-Bold.ttf" };
    private static readonly string[] Weekdays = ["日", "月", "火", "水", "木", "金", "土"];

    public PrepSheetPdfResult Export(PrepSheetPdfRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.OutputDirectory)) throw new ArgumentException("Output directory is required.", nameof(request));
        Directory.CreateDirectory(request.OutputDirectory);
        PdfFonts.EnsureRegistered(FontName, Path.Combine(AppContext.BaseDirectory, "resources", "fonts"), BundledFontFiles);
        var ctx = new PdfReportContext(
            request.Profile ?? KyuseiBranding.DefaultProfile,
            request.IsTrial,
            FontName,
            KyuseiPremiumDesignThemes.Resolve(request.DesignThemeId),
            "体験版\u3000SAMPLE",
            "【体験版・SAMPLE】 ");
        var entries = request.Entries.OrderBy(e => e.ScheduledAt).ToList();

        var document = Document.Create(container => AddSheetPage(container, ctx, request.TargetDate, entries));

        var fileName = PdfReportComponents.MakeSafeFileName($"鑑定準備シート_{request.TargetDate:yyyyMMdd}_{DateTime.Now:yyyyMMdd_HHmmss}.pdf");
        var path = Path.Combine(request.OutputDirectory, fileName);
        try
        {
            File.WriteAllBytes(path, document.GeneratePdf());
        }
        catch (Exception ex)
        {
            return new PrepSheetPdfResult(string.Empty, 0L, 0, DateTimeOffset.Now, $"鑑定準備シートの作成に失敗しました。詳細: {ex.Message}");
        }

        return new PrepSheetPdfResult(path, new FileInfo(path).Length, PdfPageCounter.Count(path), DateTimeOffset.Now,
            $"{request.TargetDate:yyyy年M月d日}の鑑定準備シート（予約{entries.Count}件）を作成しました。");
    }

    private static void AddSheetPage(IDocumentContainer container, PdfReportContext ctx, DateOnly date, IReadOnlyList<PrepSheetEntry> entries)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "鑑定準備シート", $"{date:yyyy年M月d日}（{Weekdays[(int)date.DayOfWeek]}）　ご予約 {entries.Count}件");
                if (entries.Count == 0)
                {
                    column.Item().PaddingTop(8).Text("この日のご予約はありません。").FontSize(10.5f);
                }

                foreach (var entry in entries)
                {
                    column.Item().PaddingTop(12).ShowEntire().Border(0.8f).BorderColor(p.Line).Column(block =>
                    {
                        block.Item().Background(p.Washi).Padding(7).Row(row =>
                        {
                            row.ConstantItem(56).Text($"{entry.ScheduledAt.ToLocalTime():HH:mm}").FontSize(12).Bold().FontColor(p.Enji);
                            row.RelativeItem().Text($"{entry.CustomerName}　様").FontSize(12).Bold().FontColor(p.Navy);
                            row.AutoItem().Text(entry.CustomerId is null ? (entry.IsAmbiguous ? "同名の顧客が複数" : "顧客台帳に未登録") : $"顧客ID {entry.CustomerId}").FontSize(8).FontColor(p.SubInk);
                        });
                        block.Item().Padding(7).Table(table =>
                        {
                            table.ColumnsDefinition(c =>
                            {
                                c.ConstantColumn(90);
                                c.RelativeColumn();
                            });
                            if (!string.IsNullOrWhiteSpace(entry.Notice))
                            {
                                PdfReportComponents.AddKeyValueRow(table, ctx, "ご確認", entry.Notice);
                            }
                            else
                            {
                                PdfReportComponents.AddKeyValueRow(table, ctx, "命式", entry.CoreStarsLine);
                                PdfReportComponents.AddKeyValueRow(table, ctx, "今年", entry.ThisYearLine);
                                PdfReportComponents.AddKeyValueRow(table, ctx, "今月", entry.ThisMonthLine);
                                PdfReportComponents.AddKeyValueRow(table, ctx, "今日", entry.TodayLine);
                                PdfReportComponents.AddKeyValueRow(table, ctx, "今月の吉方位", entry.KippouLine);
                            }

                            PdfReportComponents.AddKeyValueRow(table, ctx, "前回の鑑定", entry.LastSessionLine ?? "記録なし");
                            PdfReportComponents.AddKeyValueRow(table, ctx, "前回のメモ", entry.LastNoteLine ?? "記録なし");
                        });
                        block.Item().PaddingHorizontal(7).PaddingTop(2).Text("当日メモ").FontSize(8.6f).FontColor(p.SubInk);
                        block.Item().Padding(7).Border(0.6f).BorderColor(p.Line).Height(40).Text("").FontSize(9);
                    });
                }
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }
}
