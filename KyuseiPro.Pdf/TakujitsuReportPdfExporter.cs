/*
 * Builds a three-page PDF from one request and saves it to disk. Export validates the request,
 * registers the bundled font and works out the date range, then asks the injected engine for
 * recommended days once. It hands that result to three static page builders, which run in a fixed
 * order and share one report context for palette, font and trial marking. Finally it saves the
 * file and reads back its size and page count for the returned summary.
 */
using FortuneKit.Pdf;
using KyuseiPro.Application.Operations;
using KyuseiPro.Core.Domain;
using KyuseiPro.Core.Services;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace KyuseiPro.Pdf;

/// <summary>
/// 目的別択日レポートPDF生成。回答者の九星（本命星・傾斜宮を含む）と対象期間・方位フィルタから、
/// 吉方位（年盤・月盤・日盤3盤とも凶方位を含まない方位）が取れる候補日を拾います。結果は
/// 祐気取りナビ「吉方位カレンダー」画面と同一の判定（KyuseiCalculationEngine.SearchKichihou）です。
/// </summary>
public sealed class TakujitsuReportPdfExporter : ITakujitsuReportPdfExporter
{
    /// <summary>
    /// The only instance state, used once per Export call; the page builders are static and work
    /// only from the values passed to them.
    /// </summary>
    private readonly IKyuseiCalculationEngine _engine;
    /// <summary>
    /// The family name under which the files below are registered, and which is passed into the
    /// report context so that every page uses it.
    /// </summary>
    private const string FontName = "KyuseiMincho";
    private const bool IsPremiumBuild = true;
    /// <summary>
    /// These file names are looked up in resources/fonts under the application's base directory.
    /// </summary>
    private static readonly string[] BundledFontFiles =
    [
        "ShipporiMincho-Medium.ttf",
        "ShipporiMincho-SemiBold.ttf",
        "ShipporiMincho-Bold.ttf"
    ];

    public TakujitsuReportPdfExporter(IKyuseiCalculationEngine engine)
    {
        _engine = engine;
    }

    public TakujitsuReportPdfResult Export(TakujitsuReportPdfRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.CustomerName))
        {
            throw new ArgumentException("Customer name is required.", nameof(request));
        }

        if (string.IsNullOrWhiteSpace(request.OutputDirectory))
        {
            throw new ArgumentException("Output directory is required.", nameof(request));
        }

        // Creates the folder, including any missing parents, before the PDF is written; a folder
        // that already exists is left as it is.
        Directory.CreateDirectory(request.OutputDirectory);
        // Registration has to happen before the document is built, so the font family is known
        // when the pages are laid out.
        PdfFonts.EnsureRegistered(FontName, Path.Combine(AppContext.BaseDirectory, "resources", "fonts"), BundledFontFiles);

        // A request without a profile falls back to the default branding, whose disclaimer also
        // appears on the closing page.
        var profile = request.Profile ?? KyuseiBranding.DefaultProfile;
        // The two trial strings are handed to the context, which decides from IsTrial whether and
        // where they appear.
        var ctx = new PdfReportContext(profile, request.IsTrial, FontName, KyuseiPremiumDesignThemes.Resolve(request.DesignThemeId),
            "体験版\u3000SAMPLE", "【体験版・SAMPLE】 ");
        // The span is forced into 7 to 366 days, so a request for 3 days becomes 7 and one for 500
        // becomes 366.
        var days = Math.Clamp(request.Days, 7, 366);
        // The end date is inclusive: starting on day D with 7 days gives D+6 as the last day
        // searched.
        var toDate = request.FromDate.AddDays(days - 1);
        // A null FilterDirection searches every direction; otherwise only that direction is
        // considered.
        var result = _engine.SearchKichihou(request.PersonChart, request.FromDate, toDate, request.FilterDirection);
        // Counted once, this number feeds both the returned result and the summary message.
        var candidates = result.RecommendedDays.Count;

        // Pages are added in the order cover, candidate list, closing.
        var document = Document.Create(container =>
        {
            AddCoverPage(container, ctx, request, days, toDate, result);
            AddCandidateListPage(container, ctx, result);
            AddClosingPage(container, ctx, request);
        });
        // The name uses the customer name and a timestamp to the second, made file-safe; two
        // exports for the same name in the same second get the same name.
        var fileName = PdfReportComponents.MakeSafeFileName(
            $"{request.CustomerName}_{DateTime.Now:yyyyMMdd_HHmmss}_択日レポート.pdf");
        var path = Path.Combine(request.OutputDirectory, fileName);
        document.GeneratePdf(path);
        // The count is read back from the saved file because a long candidate table can run over
        // more than one printed page.
        var pageCount = PdfPageCounter.Count(path);
        var length = new FileInfo(path).Length;
        // The completion time comes from a separate clock read, so it can differ slightly from the
        // timestamp in the file name.
        return new TakujitsuReportPdfResult(path, length, pageCount, candidates, DateTimeOffset.Now,
            $"目的別択日レポートを作成しました。候補日 {candidates} 件（{request.FromDate:yyyy-MM-dd}〜{toDate:yyyy-MM-dd}）。");
    }

    private static void AddCoverPage(IDocumentContainer container, PdfReportContext ctx, TakujitsuReportPdfRequest request,
        int days, DateOnly toDate, KichihouCalendarResult result)
    {
        var p = ctx.Palette;
        var chart = request.PersonChart;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "目的別\u3000吉方位レポート", $"{request.CustomerName} 様\u3000祐気取りナビ（吉方位カレンダー）の判定結果");
                column.Item().PaddingTop(20).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        // A fixed 130-point label column; the value column takes the rest of the
                        // width.
                        columns.ConstantColumn(130);
                        columns.RelativeColumn();
                    });
                    PdfReportComponents.AddKeyValueRow(table, ctx, "お名前", $"{request.CustomerName} 様");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "本命星・月命星", $"{chart.Honmei.Name}（{chart.Honmei.No}）・{chart.Getsumei.Name}（{chart.Getsumei.No}）");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "傾斜宮", chart.KeishaName);
                    // An empty star list prints なし instead of an empty cell.
                    PdfReportComponents.AddKeyValueRow(table, ctx, "吉方に取れる星",
                        chart.KichiStars.Count == 0 ? "なし" : string.Join("・", chart.KichiStars));
                    PdfReportComponents.AddKeyValueRow(table, ctx, "最大吉方",
                        chart.MaxKichiStars.Count == 0 ? "なし" : string.Join("・", chart.MaxKichiStars));
                    PdfReportComponents.AddKeyValueRow(table, ctx, "対象期間",
                        $"{request.FromDate:yyyy年M月d日} 〜 {toDate:yyyy年M月d日}（{days}日間）");
                    // The pattern match prints the direction name only when a filter was given.
                    PdfReportComponents.AddKeyValueRow(table, ctx, "方位フィルタ",
                        request.FilterDirection is { } d ? KyuseiStarTables.DirectionName(d) : "指定なし");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "候補日", $"{result.RecommendedDays.Count} 件");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "作成日", DateTime.Now.ToString("yyyy年M月d日"));
                });
                column.Item().PaddingTop(20).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(12).Text(
                    "年盤・月盤・日盤の3盤とも凶方位が無く、吉星が回る方位が「吉方位」です。祐気取りナビ（吉方位カレンダー画面）と同じ判定基準で、" +
                    "対象期間内の候補日（吉方位を1つ以上取れる日）を次ページに一覧にしています。")
                    .FontSize(9.8f).LineHeight(1.6f);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    private static void AddCandidateListPage(IDocumentContainer container, PdfReportContext ctx, KichihouCalendarResult result)
    {
        var p = ctx.Palette;
        // The Japanese culture makes the ddd pattern below print a Japanese weekday abbreviation.
        var jaJp = System.Globalization.CultureInfo.GetCultureInfo("ja-JP");
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "候補日一覧", "日付・日干支・日家九星と、その日の吉方位");

                // With no candidates, only a notice is shown and the lambda returns early, so the
                // table and footnote are skipped; the footer is still added after the column.
                if (result.RecommendedDays.Count == 0)
                {
                    column.Item().PaddingTop(14).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(12).Text(
                        "この期間には候補日が見つかりませんでした。開始日や期間、方位フィルタを変えてお試しください。")
                        .FontSize(10f).LineHeight(1.6f);
                    return;
                }

                column.Item().PaddingTop(10).DefaultTextStyle(x => x.LineHeight(1.3f)).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        // The five widths line up, in order, with the five header labels below.
                        columns.ConstantColumn(88);
                        columns.ConstantColumn(38);
                        columns.ConstantColumn(58);
                        columns.ConstantColumn(76);
                        columns.RelativeColumn();
                    });

                    // QuestPDF repeats a table header on each page the table spans, so long lists
                    // stay labelled.
                    table.Header(header =>
                    {
                        foreach (var h in new[] { "日付", "曜日", "日干支", "日家九星", "吉方位" })
                        {
                            header.Cell().Background(p.Navy).Padding(4)
                                .Text(h).FontColor(Colors.White).FontSize(8.8f).SemiBold();
                        }
                    });

                    // The index is kept so odd rows can be shaded: the second row (i = 1) gets the
                    // paper tint and the first stays white.
                    for (var i = 0; i < result.RecommendedDays.Count; i++)
                    {
                        var day = result.RecommendedDays[i];
                        // The day's star number gives the short star name for the fourth column.
                        var star = KyuseiStarTables.Get(day.DayStarNo);
                        var background = i % 2 == 1 ? p.Washi : "#FFFFFF";
                        table.Cell().Background(background).BorderBottom(0.6f).BorderColor(p.Line).Padding(3.5f)
                            .Text(day.Date.ToString("yyyy/M/d(ddd)", jaJp)).FontSize(8.6f);
                        // The weekday column is filled from the Weekdays array, indexed by the
                        // DayOfWeek value.
                        table.Cell().Background(background).BorderBottom(0.6f).BorderColor(p.Line).Padding(3.5f)
                            .Text(Weekdays[(int)day.Date.DayOfWeek]).FontSize(8.8f);
                        table.Cell().Background(background).BorderBottom(0.6f).BorderColor(p.Line).Padding(3.5f)
                            .Text(day.DayKanshi).FontSize(8.6f);
                        table.Cell().Background(background).BorderBottom(0.6f).BorderColor(p.Line).Padding(3.5f)
                            .Text($"{star.ShortName}（{day.DayStarNo}）").FontSize(8.6f).SemiBold().FontColor(p.Navy);
                        // Each best direction is turned into its name, and the names are joined
                        // with ・; an empty list leaves the cell blank.
                        table.Cell().Background(background).BorderBottom(0.6f).BorderColor(p.Line).Padding(3.5f)
                            .Text(string.Join("・", day.BestDirections.Select(KyuseiStarTables.DirectionName)))
                            .FontSize(8.6f).FontColor(p.Enji);
                    }
                });

                // This footnote is reached only when at least one row was written.
                column.Item().PaddingTop(8).Text(
                    "※ 吉方位は、年盤・月盤・日盤の3盤とも凶方位に該当せず、吉星（本命基準の吉方・最大吉方）が回る方位です。")
                    .FontSize(8.6f).FontColor(p.SubInk);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    private static void AddClosingPage(IDocumentContainer container, PdfReportContext ctx, TakujitsuReportPdfRequest request)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                // The closing heading is passed a null subtitle.
                PdfReportComponents.AddHeading(column, ctx, "ご利用にあたって", null);
                column.Item().PaddingTop(12).Text(
                    $"本レポートは、{request.CustomerName} 様の吉方位の日取りをお考えいただく際の参考情報です。" +
                    "九星気学の枠内（祐気取りナビと同じ判定基準）での目安であり、結果を保証するものではありません。" +
                    "実際の日取りは、ご自身のご都合や関係者との調整を優先してお決めください。")
                    .FontSize(10.5f).LineHeight(1.65f);
                column.Item().PaddingTop(18).Text("免責事項").FontSize(11f).SemiBold().FontColor(p.Enji);
                // The profile's disclaimer text comes first, then a fixed line about copying on a
                // new line.
                column.Item().PaddingTop(4).Text(
                    ctx.Profile.Disclaimer +
                    "\n・本書の内容を許可なく複製・転載することはご遠慮ください。")
                    .FontSize(9.5f).LineHeight(1.6f);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// The order follows DayOfWeek, where Sunday is 0, so an index of 6 gives 土.
    /// </summary>
    private static readonly string[] Weekdays = ["日", "月", "火", "水", "木", "金", "土"];
}
