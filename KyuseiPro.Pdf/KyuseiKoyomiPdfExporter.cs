/*
 * Builds a yearly Nine Star Ki almanac PDF. Export checks the request, registers the bundled fonts
 * and builds one shared PdfReportContext, then adds a cover page, twelve month pages and a closing
 * page in that order. After writing the file it reads back the page count. The year plate and each
 * month plate come from the calculation engine at fixed noon dates, while the daily rows and the
 * year star come from the static KyuseiCalendar and KyuseiStarTables lookups. One
 * date-to-term-name dictionary is built once in Export and shared by all month pages, and
 * AddPlateTable draws every plate with the same nine-row layout.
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
/// 九星暦（年盤・全12ヶ月の月盤・日盤一覧）PDFを生成する PDF 層実装。
/// 計算は IKyuseiCalculationEngine に委譲する。
/// フォントは「しっぽり明朝」を使用し、表紙・月ごとのページ・ご利用にあたってのページを備える。
/// </summary>
public sealed class KyuseiKoyomiPdfExporter : IKyuseiKoyomiPdfExporter
{
    // ------------------------------------------------------------------
    // フォント
    // ------------------------------------------------------------------
    private const string FontName = "KyuseiMincho";
    /// <summary>
    /// The font files are looked up under resources/fonts beside the application and registered
    /// under FontName, which every page reaches through the report context.
    /// </summary>
    private static readonly string[] BundledFontFiles =
        ["ShipporiMincho-Medium.ttf", "ShipporiMincho-SemiBold.ttf", "ShipporiMincho-Bold.ttf"];
    // 曜日表示（日一覧表の曜欄に使用）
    private static readonly string[] Weekdays = ["日", "月", "火", "水", "木", "金", "土"];
    // 九宮表の方位の表示順（中宮を先頭とする）
    private static readonly Direction[] PlateDirectionOrder =
    [
        Direction.Center,
        Direction.North, Direction.NorthEast, Direction.East, Direction.SouthEast,
        Direction.South, Direction.SouthWest, Direction.West, Direction.NorthWest
    ];

    private const bool IsPremiumBuild = true;

    // ------------------------------------------------------------------
    // 計算エンジン
    // ------------------------------------------------------------------
    private readonly IKyuseiCalculationEngine _engine;

    public KyuseiKoyomiPdfExporter(IKyuseiCalculationEngine engine)
    {
        _engine = engine;
    }

    public KyuseiKoyomiPdfResult Export(KyuseiKoyomiPdfRequest request)
    {
        // A blank or whitespace-only directory is rejected before anything is created on disk, and
        // the exception names the request parameter.
        if (string.IsNullOrWhiteSpace(request.OutputDirectory))
        {
            throw new ArgumentException("Output directory is required.", nameof(request));
        }

        // CreateDirectory does nothing when the folder already exists, so repeated exports into
        // one folder do not fail here. The fonts must be registered before Document.Create lays
        // out any text in FontName.
        Directory.CreateDirectory(request.OutputDirectory);
        PdfFonts.EnsureRegistered(FontName,
            Path.Combine(AppContext.BaseDirectory, "resources", "fonts"),
            BundledFontFiles);

        // The context holds the branding profile (falling back to the default when none is given),
        // the trial flag, the font, the resolved design theme and two sample-marking strings for
        // trial output. Every page reads its palette and profile from it.
        var ctx = new PdfReportContext(
            request.Profile ?? KyuseiBranding.DefaultProfile,
            request.IsTrial,
            FontName,
            KyuseiPremiumDesignThemes.Resolve(request.DesignThemeId),
            "体験版　SAMPLE",
            "【体験版・SAMPLE】 ");

        // 年盤（節年＝立春基準）と月盤（各暦月 20日を基準）は暦そのものを示す万人共通の盤のため、
        // 基準日は固定の正午としてよい（個人の生年月日・性別とは独立）。
        var noonTime = new TimeOnly(12, 0);
        // July 1 lies well after the spring-start term that opens a solar year, so the engine
        // returns the plate for the solar year that begins in request.Year. For 2025, that is the
        // plate in force from the 2025 spring-start term until the next one. Only the Year-kind
        // plate is kept, and First throws if none is returned. A year outside 1 to 9999 makes the
        // DateOnly constructor throw.
        var yearPlate = _engine.BuildPlates(new DateOnly(request.Year, 7, 1).ToDateTime(noonTime), false)
            .First(pl => pl.Kind == PlateKind.Year);
        // The star number and the sexagenary name are computed from the year number alone,
        // independently of the engine plate above.
        var yearStarNo = KyuseiCalendar.YearStarNo(request.Year);
        var yearKanshi = KyuseiCalendar.YearKanshiName(request.Year);

        // 節入り日の表示用辞書（開始日 → 節名）。対象年とその前後1年の節を含める。
        var boundaryLookup = KyuseiCalendar.SolarTerms
            .Where(t =>
            {
                // Terms are kept by the year of their JST start, one year either side of the
                // target. Grouping by the JST calendar date (DateTimeOffset.DateTime keeps the
                // clock time in its own offset) merges terms that fall on the same day into one
                // entry holding the first name, so ToDictionary cannot throw on a repeated key.
                var y = t.StartJst.Year;
                return y >= request.Year - 1 && y <= request.Year + 1;
            })
            .GroupBy(t => DateOnly.FromDateTime(t.StartJst.DateTime))
            .ToDictionary(g => g.Key, g => g.First().TermName);

        // Pages are added in call order, which fixes the PDF sequence: the cover, then January to
        // December, then the closing page.
        var document = Document.Create(container =>
        {
            AddCoverPage(container, ctx, request.Year, yearPlate, yearStarNo, yearKanshi);

            for (var m = 1; m <= 12; m++)
            {
                AddMonthPage(container, ctx, request.Year, m, boundaryLookup);
            }

            AddClosingPage(container, ctx);
        });

        // The name carries the local time to the second (yyyyMMdd_HHmmss) and passes through
        // MakeSafeFileName before it is joined to the output directory.
        var fileName = PdfReportComponents.MakeSafeFileName(
            $"九星暦_{request.Year}年_{DateTime.Now:yyyyMMdd_HHmmss}.pdf");
        var filePath = Path.Combine(request.OutputDirectory, fileName);
        // GeneratePdf lays out the document and writes the file, so layout errors surface here,
        // after the directory already exists.
        document.GeneratePdf(filePath);

        // The count is read from the written file rather than assumed, because a month table that
        // does not fit on one sheet flows onto more pages. With no overflow it is 14: the cover,
        // twelve months and the closing page.
        var pageCount = PdfPageCounter.Count(filePath);
        var info = new FileInfo(filePath);

        return new KyuseiKoyomiPdfResult(
            filePath,
            info.Length,
            pageCount,
            DateTimeOffset.Now,
            $"九星暦（{request.Year}年）を作成しました。");
    }

    // ------------------------------------------------------------------
    // 表紙（年盤）
    // ------------------------------------------------------------------
    private static void AddCoverPage(
        IDocumentContainer container,
        PdfReportContext ctx,
        int year,
        KyuseiPlate yearPlate,
        int yearStarNo,
        string yearKanshi)
    {
        var p = ctx.Palette;
        // The star record for the cover line comes from the computed year star number, not from
        // the plate's center entry.
        var star = KyuseiStarTables.Get(yearStarNo);

        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "九星暦", $"{year}年　年盤・月盤・日盤の一覧（万人共通の暦）");

                column.Item().PaddingTop(18).AlignCenter()
                    .Text(year.ToString()).FontSize(48).Bold().FontColor(p.Navy);
                column.Item().PaddingTop(2).AlignCenter()
                    .Text($"年（{yearKanshi}）").FontSize(12.5f).FontColor(p.SubInk);
                column.Item().PaddingTop(14).AlignCenter()
                    .Text($"年家九星　{star.Name}（{yearStarNo}）").FontSize(15).SemiBold().FontColor(p.Enji);

                column.Item().PaddingTop(20).Text("年盤（節年基準）").FontSize(11).SemiBold().FontColor(p.Navy);
                // The same AddPlateTable that the month pages use draws the year plate, so both
                // share the columns and the note rules.
                AddPlateTable(column, ctx, yearPlate);

                column.Item().PaddingTop(16)
                    .Background(p.Washi).Border(1).BorderColor(p.Line).Padding(12)
                    .Text("この暦は、ご本人の生年月日によらない「万人共通の九星の巡り」を示す資料です。年盤は節年（立春〜翌年の節分）基準、各月のページの月盤・日盤も同じ考え方で、暦月の途中で節入り（月盤の切り替わり）が起こる日を明記しています。個人の吉方位・凶方位は、本命星・月命星をもとにした鑑定（吉方位カレンダー・年運/月運/日運）でご確認ください。")
                    .FontSize(9.8f).LineHeight(1.6f);

                // The creation date uses the local clock, with year, month and day printed without
                // zero padding.
                column.Item().PaddingTop(10).AlignCenter()
                    .Text($"作成日　{DateTime.Now:yyyy年M月d日}").FontSize(10).FontColor(p.SubInk);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    // ------------------------------------------------------------------
    // 月ページ（月盤 ＋ その月の全日の日盤）
    // ------------------------------------------------------------------
    private void AddMonthPage(
        IDocumentContainer container,
        PdfReportContext ctx,
        int year,
        int month,
        IReadOnlyDictionary<DateOnly, string> boundaryLookup)
    {
        var p = ctx.Palette;
        var noonTime = new TimeOnly(12, 0);
        // Each month's term begins in its first days, so the 20th is past the entry and the engine
        // returns the plate for the term that started in this month. Days before the entry still
        // belong to the previous term, which the footnote under the table warns about.
        var monthPlate = _engine.BuildPlates(new DateOnly(year, month, 20).ToDateTime(noonTime), false)
            .First(pl => pl.Kind == PlateKind.Month);
        // DaysInMonth gives 28 to 31, for example 29 for February in a leap year, and the table
        // gets that many day rows.
        var lastDay = DateTime.DaysInMonth(year, month);

        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, $"{year}年{month}月", monthPlate.Label);

                AddPlateTable(column, ctx, monthPlate);

                // Five columns have fixed widths in points (day, weekday, day kanshi, day star,
                // ton), and the term-note column takes the rest of the width.
                column.Item().PaddingTop(10).DefaultTextStyle(x => x.LineHeight(1.15f)).Table(table =>
                {
                    // 列：日・曜・日干支・日家九星・遁・節入り（注記）
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(28);
                        columns.ConstantColumn(28);
                        columns.ConstantColumn(56);
                        columns.ConstantColumn(78);
                        columns.ConstantColumn(40);
                        columns.RelativeColumn();
                    });

                    // The header cells repeat at the top of each sheet when the table overflows
                    // onto another page.
                    table.Header(header =>
                    {
                        string[] labels = ["日", "曜", "日干支", "日家九星", "遁", "節入り"];
                        foreach (var label in labels)
                        {
                            header.Cell().Background(p.Navy).Padding(3)
                                .Text(label).FontColor(Colors.White).FontSize(8.4f).SemiBold();
                        }
                    });

                    // Each day adds exactly six cells to match the six columns, and cells fill
                    // rows in order. Adding or dropping a cell here would shift every later row.
                    for (var d = 1; d <= lastDay; d++)
                    {
                        var date = new DateOnly(year, month, d);
                        // The day kanshi, day star and ton type come from the static calendar and
                        // are keyed by the date alone, not taken from the engine.
                        var info = KyuseiCalendar.GetDayInfo(date);
                        // On a miss, boundaryName stays null and hasBoundary selects an empty note
                        // cell.
                        var hasBoundary = boundaryLookup.TryGetValue(date, out var boundaryName);
                        var star = KyuseiStarTables.Get(info.DayStarNo);
                        // Even days get the washi background and odd days white, so day 1 is white
                        // and day 2 is shaded.
                        var rowColor = d % 2 == 0 ? p.Washi : "#FFFFFF";

                        table.Cell().Background(rowColor).BorderBottom(0.7f).BorderColor(p.Line).Padding(2.6f)
                            .Text(d.ToString()).FontSize(8.4f);
                        // DayOfWeek numbers Sunday as 0, which matches Weekdays starting with 日,
                        // so a Sunday picks element 0.
                        table.Cell().Background(rowColor).BorderBottom(0.7f).BorderColor(p.Line).Padding(2.6f)
                            .Text(Weekdays[(int)date.DayOfWeek]).FontSize(8.4f);
                        table.Cell().Background(rowColor).BorderBottom(0.7f).BorderColor(p.Line).Padding(2.6f)
                            .Text(info.KanshiName).FontSize(8.4f);
                        table.Cell().Background(rowColor).BorderBottom(0.7f).BorderColor(p.Line).Padding(2.6f)
                            .Text($"{star.ShortName}（{info.DayStarNo}）").FontSize(8.4f).SemiBold().FontColor(p.Navy);
                        table.Cell().Background(rowColor).BorderBottom(0.7f).BorderColor(p.Line).Padding(2.6f)
                            .Text(info.TonType).FontSize(8.4f);
                        table.Cell().Background(rowColor).BorderBottom(0.7f).BorderColor(p.Line).Padding(2.6f)
                            .Text(hasBoundary ? $"▶{boundaryName}（節入り）" : "")
                            .FontSize(7.6f).FontColor(p.Enji);
                    }
                });

                column.Item().PaddingTop(8)
                    .Text("※「節入り」列は、暦月の途中でその節（月盤の切り替わり）が始まる日を示します。月盤は暦20日を基準に算出しているため、節入り日の前後数日は、掲載している月盤と実際の月盤が異なる場合があります（節入り日以降は新しい節の月盤に切り替わります）。")
                    .FontSize(8.2f).FontColor(p.SubInk);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    // ------------------------------------------------------------------
    // 九宮表（盤のテキスト表 — 方位ごとの星＋注記）
    // ------------------------------------------------------------------
    private static void AddPlateTable(ColumnDescriptor column, PdfReportContext ctx, KyuseiPlate plate)
    {
        var p = ctx.Palette;

        column.Item().PaddingTop(6).DefaultTextStyle(x => x.LineHeight(1.2f)).Table(table =>
        {
            table.ColumnsDefinition(columns =>
            {
                // The three relative widths split the table about 26%, 37% and 37% (1.1, 1.6 and
                // 1.6 of 4.3).
                columns.RelativeColumn(1.1f);
                columns.RelativeColumn(1.6f);
                columns.RelativeColumn(1.6f);
            });

            table.Header(header =>
            {
                string[] labels = ["方位", "回座する星", "備考"];
                foreach (var label in labels)
                {
                    header.Cell().Background(p.Navy).Padding(4)
                        .Text(label).FontColor(Colors.White).FontSize(8.8f).SemiBold();
                }
            });

            // Rows follow PlateDirectionOrder: the center first, then the eight directions
            // clockwise from north. Any direction missing from plate.Stars is skipped, so a sparse
            // plate gives fewer rows in the same order.
            for (var i = 0; i < PlateDirectionOrder.Length; i++)
            {
                var direction = PlateDirectionOrder[i];
                if (!plate.Stars.TryGetValue(direction, out var starNo))
                {
                    continue;
                }

                var star = KyuseiStarTables.Get(starNo);
                // Each direction shows one note, checked in this order: 五黄殺, then 暗剣殺, then
                // HaDirection with the plate's HaLabel. When a direction matches several, only the
                // earliest label appears.
                var note = direction == plate.GoousatsuDirection
                    ? "五黄殺"
                    : direction == plate.AnkensatsuDirection
                        ? "暗剣殺"
                        : direction == plate.HaDirection ? plate.HaLabel : "";
                // Shading uses the index in PlateDirectionOrder, not the count of rows drawn, so
                // the center (0) is white and north (1) is shaded. A skipped direction can leave
                // two adjacent rows in the same color.
                var rowColor = i % 2 == 1 ? p.Washi : "#FFFFFF";
                // The center gets a fixed label here, and the other directions take their names
                // from KyuseiStarTables.DirectionName.
                var directionName = direction == Direction.Center ? "中央" : KyuseiStarTables.DirectionName(direction);

                table.Cell().Background(rowColor).BorderBottom(0.6f).BorderColor(p.Line).Padding(3.5f)
                    .Text(directionName).FontSize(8.8f);
                table.Cell().Background(rowColor).BorderBottom(0.6f).BorderColor(p.Line).Padding(3.5f)
                    .Text($"{star.Name}（{starNo}）").FontSize(8.8f).SemiBold().FontColor(p.Navy);
                // Empty notes use the subdued ink, and marked directions use the accent color.
                table.Cell().Background(rowColor).BorderBottom(0.6f).BorderColor(p.Line).Padding(3.5f)
                    .Text(note).FontSize(8.4f)
                    .FontColor(string.IsNullOrEmpty(note) ? p.SubInk : p.Enji);
            }
        });
    }

    // ------------------------------------------------------------------
    // 閉じ（免責・注記）
    // ------------------------------------------------------------------
    private static void AddClosingPage(IDocumentContainer container, PdfReportContext ctx)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "ご利用にあたって");

                column.Item().PaddingTop(12)
                    .Text("九星暦は、九星気学の枠内で「その年・その月・その日にどの星がどの方位に巡っているか」を示す万人共通の資料です。個人の吉凶は、本命星・月命星・傾斜宮との組み合わせで初めて判定できるため、この暦だけで吉凶を断定しないでください。")
                    .FontSize(10.5f).LineHeight(1.65f);

                column.Item().PaddingTop(18).Text("免責事項").FontSize(11).SemiBold().FontColor(p.Enji);
                // The profile's disclaimer comes first, followed by a fixed line about
                // reproduction, separated by a newline.
                column.Item().PaddingTop(4)
                    .Text(ctx.Profile.Disclaimer + "\n・本書の内容を許可なく複製・転載することはご遠慮ください。")
                    .FontSize(9.5f).LineHeight(1.6f);
            });
            // Every page, this one included, ends with the shared footer, added after its content.
            PdfReportComponents.AddFooter(page, ctx);
        });
    }
}
