/*
 * Builds the yearly planner PDF and returns the file's path, size and page count. Export checks
 * the request, registers the bundled Mincho font and builds one PdfReportContext that every page
 * builder shares. It then fetches the year row, the monthly rows and the daily rows from the
 * engine and pairs each calendar month with the setsu month that applies to it. The pages are
 * composed in a fixed order: cover, usage, year overview, twelve month pages and closing page.
 * Each static page builder calls ConfigurePage first and AddFooter last, and reads colours only
 * from the context palette.
 */
using KyuseiPro.Application.Operations;
using KyuseiPro.Core.Domain;
using KyuseiPro.Core.Services;
using FortuneKit.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace KyuseiPro.Pdf;

/// <summary>
/// 九星気学「年間開運手帳」PDF（Premium）。
/// FortuneKit.Pdf 共通基盤と明朝フォントを使用。
/// 年間概観（同会・吉方位）、月別の日運（マーク・日干支・吉方位）、メモ欄と免責事項を出力する。
/// </summary>
public sealed class KaiunTechoPdfExporter : IKaiunTechoPdfExporter
{
    /// <summary>
    /// These are looked up under resources/fonts next to the application binaries, so the names
    /// must match the files shipped there.
    /// </summary>
    private static readonly string[] BundledFontFiles = new[] { "ShipporiMincho-Medium.ttf", "ShipporiMincho-SemiBold.ttf", "ShipporiMincho-Bold.ttf" };

    /// <summary>
    /// Assigned only in the constructor; it is the single source of the annual, monthly and daily
    /// fortune rows.
    /// </summary>
    private IKyuseiCalculationEngine engine;
    private const string FontName = "KyuseiMincho";
    private const bool IsPremiumBuild = true;
    /// <summary>
    /// Indexed by (int)DayOfWeek, where Sunday is 0, so the array must start with Sunday.
    /// </summary>
    private static readonly string[] Weekdays = ["日", "月", "火", "水", "木", "金", "土"];

    public KaiunTechoPdfExporter(IKyuseiCalculationEngine engine)
    {
        this.engine = engine;
    }

    public KaiunTechoPdfResult Export(KaiunTechoPdfRequest request)
    {
        // Both checks run before any directory or file is touched, so a rejected request leaves
        // the disk unchanged.
        if (string.IsNullOrWhiteSpace(request.CustomerName)) throw new ArgumentException("Customer name is required.", nameof(request));
        if (string.IsNullOrWhiteSpace(request.OutputDirectory)) throw new ArgumentException("Output directory is required.", nameof(request));
        Directory.CreateDirectory(request.OutputDirectory);
        // Registration has to happen before Document.Create, because every text style refers to
        // FontName.
        PdfFonts.EnsureRegistered(FontName, Path.Combine(AppContext.BaseDirectory, "resources", "fonts"), BundledFontFiles);

        // A missing Profile falls back to the default branding, and the trial ribbon and prefix
        // strings take effect only when IsTrial is set.
        var ctx = new PdfReportContext(
            request.Profile ?? KyuseiBranding.DefaultProfile,
            request.IsTrial,
            FontName,
            KyuseiPremiumDesignThemes.Resolve(request.DesignThemeId),
            TrialRibbon: "体験版　SAMPLE",
            TrialTextPrefix: "【体験版・SAMPLE】 ");
        var chart = request.PersonChart;
        // This is a plain difference of years that ignores the birthday within the year, e.g. born
        // 1990 and Year 2025 gives 35; a Year before the birth year is clamped to 0.
        var age = Math.Max(0, request.Year - chart.Profile.BirthDate.Year);
        // Asks for a range of one year and takes its only row, which is the row for request.Year.
        var yearRow = engine.BuildAnnualRange(chart, request.Year, 1)[0];
        // Rows for the previous, current and next year are merged and sorted by setsu start. The
        // setsu month still in effect on 1 January starts in the previous year, and without those
        // rows the search below could find nothing for the first calendar month.
        var monthlies = Enumerable.Concat(
                Enumerable.Concat(
                    engine.BuildMonthlyFortunes(chart, request.Year - 1),
                    engine.BuildMonthlyFortunes(chart, request.Year)),
                engine.BuildMonthlyFortunes(chart, request.Year + 1))
            .OrderBy(m => m.SetsuStart)
            .ToList();

        // 暦月(1日〜末日)ごとに、その暦月内に節入りする節月を当てる。
        // 暦月内に節入りが無ければ、暦月の開始日時点で効いている節月を当てる。
        var months = new List<(int Month, MonthlyFortuneRow Row, IReadOnlyList<DailyFortuneRow> Days)>(12);
        for (var m = 1; m <= 12; m++)
        {
            var monthStart = new DateOnly(request.Year, m, 1);
            var monthEnd = new DateOnly(request.Year, m, DateTime.DaysInMonth(request.Year, m));
            // Because the list is sorted ascending, a calendar month holding two setsu starts gets
            // the earlier one. Worked case: a setsu that starts on 5 March falls between 1 and 31
            // March, so it is chosen for March. If no row lies on or before the 1st, First throws
            // InvalidOperationException.
            var row = monthlies.FirstOrDefault(x => x.SetsuStart >= monthStart && x.SetsuStart <= monthEnd)
                      ?? monthlies.Where(x => x.SetsuStart <= monthStart).OrderByDescending(x => x.SetsuStart).First();
            // The daily rows follow the calendar month, not the setsu month, so one page can list
            // days from both sides of a setsu change.
            var days = engine.BuildDailyFortunes(chart, request.Year, m);
            months.Add((m, row, days));
        }

        // The order of these calls is the printed page order.
        var document = Document.Create(container =>
        {
            AddCoverPage(container, ctx, request);
            AddUsagePage(container, ctx);
            AddYearOverviewPage(container, ctx, request, age, yearRow);
            foreach (var item in months) AddMonthPage(container, ctx, item.Month, item.Row, item.Days);
            AddClosingPage(container, ctx, request);
        });
        // The whole name, customer name included, goes through MakeSafeFileName. The timestamp has
        // one-second resolution, so two exports for the same customer and year collide only within
        // the same second.
        var fileName = PdfReportComponents.MakeSafeFileName($"{request.CustomerName}_{DateTime.Now:yyyyMMdd_HHmmss}_年間開運手帳_{request.Year}年.pdf");
        string path = Path.Combine(request.OutputDirectory, fileName);
        document.GeneratePdf(path);
        // The page count is read back from the written file, because page breaks in the month
        // tables are decided only during layout.
        var pageCount = PdfPageCounter.Count(path);
        var fileInfo = new FileInfo(path);
        // This timestamp is taken after the PDF is written, separately from the one in the file
        // name, so the two can differ.
        return new KaiunTechoPdfResult(path, fileInfo.Length, pageCount, DateTimeOffset.Now, $"{request.Year}年の年間開運手帳を作成しました。");
    }

    private static void AddCoverPage(IDocumentContainer container, PdfReportContext ctx, KaiunTechoPdfRequest request)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "年間開運手帳", $"{request.Year}年　{ctx.Profile.Brand}");
                column.Item().PaddingTop(28).AlignCenter().Text($"{request.Year}").FontSize(46).Bold().FontColor(p.Navy);
                column.Item().PaddingTop(6).AlignCenter().Text("年の手帳").FontSize(13).FontColor(p.SubInk);
                column.Item().PaddingTop(36).AlignCenter().Text($"{request.CustomerName}　様").FontSize(20).Bold().FontColor(p.Navy);
                column.Item().PaddingTop(28).AlignCenter().Width(220).LineHorizontal(0.8f).LineColor(p.Gold);
                // Uses the local clock at render time, separately from the file-name timestamp.
                column.Item().PaddingTop(16).AlignCenter().Text($"作成日　{DateTime.Now:yyyy年M月d日}").FontSize(10).FontColor(p.SubInk);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    private static void AddUsagePage(IDocumentContainer container, PdfReportContext ctx)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "この手帳の使い方");
                // This fixed text explains that the month pages follow setsu boundaries, which
                // matches the month-mapping step in Export.
                column.Item().PaddingTop(14).Text("この手帳は、1年間の運気の流れをおおまかにつかみ、日々のメモに活かしていただくためのものです。年間概観のページには今年（節年）の同会・吉方位を、各月のページには、その月に効いている月運（節月）と日別のマーク・吉方位を記しています。九星気学は暦月（1日〜末日）ではなく「節」で運気が切り替わるため、各月ページには節入り日を明記し、暦月と節月がずれる場合はそのまま可視化しています。断定的な吉凶ではなく、無理をしすぎないための目安としてご覧ください。").FontSize(10.3f).LineHeight(1.7f);
                column.Item().PaddingTop(16).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(12).Column(box =>
                {
                    box.Item().Text("表記の見方").FontSize(11).SemiBold().FontColor(p.Navy);
                    box.Item().PaddingTop(6).Text("マーク（◎○△▲×）は、その日の運気スコアの目安です。「吉方位」欄は、その日に年盤・月盤・日盤とも凶が無く吉星が回る方位です。").FontSize(9.6f);
                    box.Item().PaddingTop(4).Text("九星気学の枠内で算出します（六曜・暦注は扱いません）。").FontSize(9.6f);
                });
                column.Item().PaddingTop(16).Text("各ページ下段には、メモ欄を設けています。予定や気づきを書き込んでご活用ください。").FontSize(10).FontColor(p.SubInk);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    private static void AddYearOverviewPage(IDocumentContainer container, PdfReportContext ctx, KaiunTechoPdfRequest request, int age, AnnualFortuneRow yearRow)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                // The subtitle shows the age from Export next to the year that the engine's row
                // reports.
                PdfReportComponents.AddHeading(column, ctx, $"{request.Year}年の年間概観", $"{age}歳の1年間（節年　{yearRow.Year}年）");
                column.Item().PaddingTop(10).Row(row =>
                {
                    row.RelativeItem().Column(left =>
                    {
                        left.Item().Text("同会").FontSize(10).FontColor(p.SubInk);
                        left.Item().PaddingTop(2).Text($"{KyuseiStarTables.PalaceName(yearRow.DoukaiPalace)}　{yearRow.PhaseName}").FontSize(16).Bold().FontColor(p.Navy);
                    });
                    row.RelativeItem().Column(right =>
                    {
                        right.Item().Text("運気の目安").FontSize(10).FontColor(p.SubInk);
                        right.Item().PaddingTop(2).Text(yearRow.Symbol).FontSize(20).Bold().FontColor(p.Enji);
                    });
                });
                // Only directions flagged IsKippou are listed; an empty list prints the advisory
                // sentence instead.
                var lucky = yearRow.Directions.Where(d => d.IsKippou).ToList();
                column.Item().PaddingTop(16).Text("今年の吉方位").SemiBold().FontSize(11).FontColor(p.Navy);
                // Each lucky direction is shown with its note in brackets and separated by a
                // full-width space.
                column.Item().PaddingTop(6).Text(lucky.Count == 0 ? "今年は特に取りやすい吉方位がありません。無理に方位を取らず、日々の日運・吉方位カレンダーでご確認ください。" : string.Join("　", lucky.Select(d => KyuseiStarTables.DirectionName(d.Direction) + "（" + d.Note + "）"))).FontSize(10).LineHeight(1.6f);
                column.Item().PaddingTop(18).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(12).Text("九星気学の「年」は立春を境に切り替わる節年です。1月（小寒〜節分）は、前年の節年の運気がそのまま続きます。各月ページで、その月に実際に効いている節をご確認ください。").FontSize(9.6f).LineHeight(1.6f);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    private static void AddMonthPage(IDocumentContainer container, PdfReportContext ctx, int month, MonthlyFortuneRow row, IReadOnlyList<DailyFortuneRow> days)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                // The subtitle's setsu date can fall in an earlier calendar month when the
                // fallback in Export chose the row.
                PdfReportComponents.AddHeading(column, ctx, $"{month}月", $"月運　{KyuseiStarTables.PalaceName(row.DoukaiPalace)}　{row.PhaseName}{row.Symbol}　（節入り {row.SetsuStart:yyyy年M月d日}）");
                column.Item().PaddingTop(8).DefaultTextStyle(x => x.LineHeight(1.15f)).Table(table =>
                {
                    const float cellPadding = 2.6f;
                    const float cellFontSize = 8.4f;
                    const float cellFontSizeBold = 9.4f;
                    const float dayKanshiFontSize = 7.8f;
                    const float auspiciousFontSize = 7.8f;
                    // The four fixed columns take 26, 26, 28 and 50 points, and the
                    // lucky-direction column gets whatever width remains.
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(26);
                        columns.ConstantColumn(26);
                        columns.ConstantColumn(28);
                        columns.ConstantColumn(50);
                        columns.RelativeColumn();
                    });
                    // QuestPDF repeats a table header on every page the table spans, so a month
                    // that overflows keeps its column titles.
                    table.Header(header =>
                    {
                        var headerNames = new[] { "日", "曜", "運気", "日干支", "吉方位" };
                        foreach (var name in headerNames)
                        {
                            header.Cell().Background(p.Navy).Padding(cellPadding + 0.4f).Text(name).FontColor(Colors.White).FontSize(cellFontSize).SemiBold();
                        }
                    });
                    for (var i = 0; i < days.Count; i++)
                    {
                        var d = days[i];
                        // Rows with odd indices, i.e. the 2nd, 4th, … days, get the washi tint, so
                        // the background alternates.
                        var back = i % 2 == 1 ? p.Washi : "#FFFFFF";
                        // Any symbol not listed here, including ×, falls back to the palette's
                        // Enji colour.
                        var symbolColor = d.Symbol switch { "◎" => "#1F9D57", "○" => "#2F77C7", "△" => "#D8943B", "▲" => "#B0752A", _ => p.Enji };
                        // An empty result prints as "―" in the last cell, so a day without lucky
                        // directions never shows a blank cell.
                        var auspicious = string.Join("・", d.Directions.Where(x => x.IsKippou).Select(x => KyuseiStarTables.DirectionName(x.Direction)));
                        table.Cell().Background(back).BorderBottom(0.7f).BorderColor(p.Line).Padding(cellPadding).Text(d.Date.Day.ToString()).FontSize(cellFontSize);
                        // DayOfWeek is converted to int to index Weekdays.
                        table.Cell().Background(back).BorderBottom(0.7f).BorderColor(p.Line).Padding(cellPadding).Text(Weekdays[(int)d.Date.DayOfWeek]).FontSize(cellFontSize);
                        table.Cell().Background(back).BorderBottom(0.7f).BorderColor(p.Line).Padding(cellPadding).Text(d.Symbol).FontSize(cellFontSizeBold).Bold().FontColor(symbolColor);
                        table.Cell().Background(back).BorderBottom(0.7f).BorderColor(p.Line).Padding(cellPadding).Text(d.DayKanshi).FontSize(dayKanshiFontSize);
                        table.Cell().Background(back).BorderBottom(0.7f).BorderColor(p.Line).Padding(cellPadding).Text(string.IsNullOrEmpty(auspicious) ? "―" : auspicious).FontSize(auspiciousFontSize).FontColor(p.SubInk);
                    }
                });
                column.Item().PaddingTop(10).Text("メモ").FontSize(10).SemiBold().FontColor(p.Navy);
                // The empty text only fills a fixed 66-point bordered box left blank for
                // handwriting.
                column.Item().PaddingTop(4).Border(1).BorderColor(p.Line).Height(66).Padding(6).Text("").FontSize(9);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    private static void AddClosingPage(IDocumentContainer container, PdfReportContext ctx, KaiunTechoPdfRequest request)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "巻末メモ");
                // A 360-point blank box takes most of the page as a free memo area.
                column.Item().PaddingTop(10).Border(1).BorderColor(p.Line).Height(360).Padding(10).Text("").FontSize(10);
                column.Item().PaddingTop(16).Text("免責事項").FontSize(11).SemiBold().FontColor(p.Enji);
                // The profile's disclaimer comes first and the fixed copying notice follows it on
                // a new line.
                column.Item().PaddingTop(4).Text($"{ctx.Profile.Disclaimer}\n・本書の内容を許可なく複製・転載することはご遠慮ください。").FontSize(9.5f).LineHeight(1.6f);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }
}
