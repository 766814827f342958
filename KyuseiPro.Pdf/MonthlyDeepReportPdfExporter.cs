/*
 * Builds a one-year monthly fortune report as a PDF file and returns where it was written, its
 * size and its page count. Export checks the request, makes sure the output folder and bundled
 * fonts are ready, then builds one shared PdfReportContext. Every page builder reads its palette,
 * font and trial settings from that context. Pages are added in a fixed order: cover, year
 * overview table, one month page per entry of MonthlyDetails in list order, then the closing page.
 * Each page builder calls ConfigurePage first and AddFooter last, and the one month list drives
 * both the overview rows and the month pages, so their count and order always match.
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
/// 九星気学・年単位の月運深掘りレポートPDFを生成する（一生鑑定書の文体・設計思想を踏襲）。
/// </summary>
/// <remarks>
/// 構成: 表紙 → 年間概観（12か月一覧） → 月ごとの詳細ページ（同会の読み・吉方位/注意方位）→ 免責。
/// QuestPDF を前提とし、共有部材（<see cref="FortuneKit.Pdf.PdfReportComponents"/>）で一生鑑定書と同一ルックの
/// レイアウトを担保する。
/// </remarks>
public sealed class MonthlyDeepReportPdfExporter : IMonthlyDeepReportPdfExporter
{
    /// <summary>
    /// Family name under which the bundled font files are registered and which the context hands to
    /// every page, so changing it here keeps registration and use in step.
    /// </summary>
    private const string FontName = "KyuseiMincho";
    private const bool IsPremiumBuild = true;

    /// <summary>
    /// File names looked up in resources/fonts under the application's base directory and passed to
    /// the font registration call.
    /// </summary>
    private static readonly string[] BundledFontFiles =
    {
        "ShipporiMincho-Medium.ttf",
        "ShipporiMincho-SemiBold.ttf",
        "ShipporiMincho-Bold.ttf"
    };

    /// <summary>
    /// Validates, renders and writes the report in one call. It throws ArgumentException before
    /// touching the disk when the customer name or output folder is blank or whitespace, or when
    /// the month list is empty.
    /// </summary>
    public MonthlyDeepReportPdfResult Export(MonthlyDeepReportPdfRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.CustomerName))
        {
            throw new ArgumentException("Customer name is required.", nameof(request));
        }

        if (string.IsNullOrWhiteSpace(request.OutputDirectory))
        {
            throw new ArgumentException("Output directory is required.", nameof(request));
        }

        // Only emptiness is checked, not a count of twelve: a list of three months yields three
        // overview rows and three month pages.
        if (request.MonthlyDetails.Count == 0)
        {
            throw new ArgumentException("Monthly details are required.", nameof(request));
        }

        // Runs before rendering so GeneratePdf has a folder to write into; it does nothing when
        // the folder already exists and also creates missing parent folders.
        Directory.CreateDirectory(request.OutputDirectory);
        // Fonts are registered before the document is built so that text styled with FontName can
        // resolve them.
        PdfFonts.EnsureRegistered(FontName, Path.Combine(AppContext.BaseDirectory, "resources", "fonts"), BundledFontFiles);

        // A request without its own profile falls back to the default brand profile, which
        // supplies the brand on the cover and the disclaimer on the closing page.
        var profile = request.Profile ?? KyuseiBranding.DefaultProfile;
        // The two trailing strings are the trial labels handed to the shared components together
        // with IsTrial, and the design theme is looked up from the request's theme id.
        var ctx = new PdfReportContext(
            profile,
            request.IsTrial,
            FontName,
            KyuseiPremiumDesignThemes.Resolve(request.DesignThemeId),
            "体験版　SAMPLE",
            "【体験版・SAMPLE】 ");

        var chart = request.PersonChart;
        var document = Document.Create(container =>
        {
            AddCoverPage(container, ctx, request, chart);
            AddYearOverviewPage(container, ctx, request);
            // One month page per detail, in list order. With twelve details the document has at
            // least fifteen pages (cover, overview, twelve months, closing), and more if any
            // page's content flows over.
            foreach (var d in request.MonthlyDetails)
            {
                AddMonthPage(container, ctx, request, chart, d);
            }

            AddClosingPage(container, ctx, request);
        });

        // The name joins the customer name, the local time to the second and the year, and is
        // passed through MakeSafeFileName before being combined with the output folder.
        var safeFileName = PdfReportComponents.MakeSafeFileName($"{request.CustomerName}_{DateTime.Now:yyyyMMdd_HHmmss}_月運深掘りレポート_{request.Year}年.pdf");
        var pdfPath = Path.Combine(request.OutputDirectory, safeFileName);
        document.GeneratePdf(pdfPath);

        // The page count is read back from the written file rather than computed, so it includes
        // any overflow pages.
        var pageCount = PdfPageCounter.Count(pdfPath);
        var fileSize = new FileInfo(pdfPath).Length;
        // This timestamp is a fresh clock read, separate from the one in the file name and the one
        // printed on the cover.
        return new MonthlyDeepReportPdfResult(
            pdfPath,
            fileSize,
            pageCount,
            DateTimeOffset.Now,
            $"{request.Year}年の月運深掘りレポートを作成しました。");
    }

    /// <summary>表紙ページ。</summary>
    private static void AddCoverPage(IDocumentContainer container, PdfReportContext ctx, MonthlyDeepReportPdfRequest request, KyuseiChart chart)
    {
        var palette = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "月運深掘りレポート", $"{request.Year}年　{ctx.Profile.Brand}");
                column.Item().PaddingTop(24).AlignCenter().Text($"{request.Year}").FontSize(44).SemiBold().FontColor(palette.Navy);
                column.Item().PaddingTop(4).AlignCenter().Text("年の月運を1か月ずつ深掘り").FontSize(12).FontColor(palette.SubInk);
                column.Item().PaddingTop(34).AlignCenter().Text(request.CustomerName + "　様").FontSize(20).Bold().FontColor(palette.Navy);
                column.Item().PaddingTop(24).AlignCenter().Width(220).LineHorizontal(0.8f).LineColor(palette.Gold);

                // Two-column key/value table: labels get a fixed 150-point column and values take
                // the remaining width.
                column.Item().PaddingTop(18).Table(t =>
                {
                    t.ColumnsDefinition(c =>
                    {
                        c.ConstantColumn(150);
                        c.RelativeColumn();
                    });
                    PdfReportComponents.AddKeyValueRow(t, ctx, "対象", $"{request.Year}年1月〜12月（暦月・節入り基準で月運を割り当て）");
                    PdfReportComponents.AddKeyValueRow(t, ctx, "収録内容", "月運の同会宮・運気・吉方位に加え、各月の同会の読みと傾斜との重なり");

                    PdfReportComponents.AddKeyValueRow(t, ctx, "本命星", $"{chart.Honmei.Name}（{chart.Honmei.No}）");
                    PdfReportComponents.AddKeyValueRow(t, ctx, "傾斜", chart.KeishaName);
                    // The printed creation date is the local time at which the cover is laid out.
                    PdfReportComponents.AddKeyValueRow(t, ctx, "作成日", $"{DateTime.Now:yyyy年M月d日}");
                });

                column.Item().PaddingTop(14).Text("傾斜との重なり").FontSize(11).SemiBold().FontColor(palette.Navy);
                // The same KeishaNarrative text is repeated on every month page under the same
                // heading.
                column.Item().PaddingTop(4).Text(request.KeishaNarrative).FontSize(9.4f).LineHeight(1.6f);

                column.Item().PaddingTop(14)
                    .Background(palette.Washi).Border(1f).BorderColor(palette.Line).Padding(12)
                    .Text("本レポートは、一生鑑定書で年運にのみ適用していた同会の読みと傾斜の解説を、月運（節入り基準）へ展開したものです。吉凶を断定するものではなく、月ごとの過ごし方の目安としてご活用ください。")
                    .FontSize(9.6f).LineHeight(1.65f);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>年間概観ページ（12か月一覧）。</summary>
    private static void AddYearOverviewPage(IDocumentContainer container, PdfReportContext ctx, MonthlyDeepReportPdfRequest request)
    {
        var palette = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "年間概観", $"{request.Year}年の12か月一覧（節入り基準）");

                column.Item().PaddingTop(10).Table(t =>
                {
                    t.ColumnsDefinition(c =>
                    {
                        c.ConstantColumn(34);
                        c.ConstantColumn(64);
                        c.ConstantColumn(58);
                        c.ConstantColumn(30);
                        c.RelativeColumn(1.1f);
                        c.RelativeColumn(1.1f);
                    });

                    t.Header(h =>
                    {
                        foreach (var label in new[] { "月", "節入り", "同会", "印", "吉方位", "注意方位" })
                        {
                            h.Cell().Background(palette.Navy).Padding(4).Text(label).FontColor(Colors.White).FontSize(8.2f).SemiBold();
                        }
                    });

                    // Rows follow MonthlyDetails order, and the index only picks the stripe
                    // colour. Odd indexes (the second, fourth and later rows) get the washi
                    // background and even ones white.
                    for (var i = 0; i < request.MonthlyDetails.Count; i++)
                    {
                        var detail = request.MonthlyDetails[i];
                        var row = detail.Row;
                        var bg = (i % 2 == 1) ? palette.Washi : "#FFFFFF";
                        // Names of directions flagged IsKippou are joined with ・. A row with none
                        // yields an empty string, which is shown as ― below.
                        var kippou = string.Join("・", row.Directions.Where(d => d.IsKippou).Select(d => KyuseiStarTables.DirectionName(d.Direction)));
                        // Any direction with at least one Satsu entry counts as a caution
                        // direction regardless of IsKippou, so one direction can appear in both
                        // columns.
                        var satsu = string.Join("・", row.Directions.Where(d => d.Satsu.Count > 0).Select(d => KyuseiStarTables.DirectionName(d.Direction)));

                        t.Cell().Background(bg).BorderBottom(0.7f).BorderColor(palette.Line).Padding(4).Text($"{detail.Month}月").FontSize(8.4f);
                        t.Cell().Background(bg).BorderBottom(0.7f).BorderColor(palette.Line).Padding(4).Text($"{row.SetsuStart:M/d}").FontSize(7.8f);
                        // The ?? fallback turns a null palace name into an empty cell instead of
                        // passing null to Text.
                        t.Cell().Background(bg).BorderBottom(0.7f).BorderColor(palette.Line).Padding(4)
                            .Text(KyuseiStarTables.PalaceName(row.DoukaiPalace) ?? "").FontSize(8.4f).SemiBold().FontColor(palette.Navy);
                        t.Cell().Background(bg).BorderBottom(0.7f).BorderColor(palette.Line).Padding(4)
                            .Text(row.Symbol).FontSize(8.8f).Bold().FontColor(palette.Enji);
                        t.Cell().Background(bg).BorderBottom(0.7f).BorderColor(palette.Line).Padding(4)
                            .Text(string.IsNullOrEmpty(kippou) ? "―" : kippou).FontSize(7.6f);
                        t.Cell().Background(bg).BorderBottom(0.7f).BorderColor(palette.Line).Padding(4)
                            .Text(string.IsNullOrEmpty(satsu) ? "―" : satsu).FontSize(7.6f).FontColor(palette.SubInk);
                    }
                });

                column.Item().PaddingTop(10).Text("各月の同会の読み・傾斜との重なりの詳細は、次ページ以降の月別ページに記載しています。")
                    .FontSize(8.6f).FontColor(palette.SubInk);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>月別ページ（各1ページ）。</summary>
    private static void AddMonthPage(IDocumentContainer container, PdfReportContext ctx, MonthlyDeepReportPdfRequest request, KyuseiChart chart, MonthlyDoukaiDetail detail)
    {
        var palette = ctx.Palette;
        var row = detail.Row;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                // The subtitle shows the full setsu-entry date, whereas the overview table shows
                // only month/day.
                PdfReportComponents.AddHeading(
                    column,
                    ctx,
                    $"{request.Year}年 {detail.Month}月の深掘り",
                    $"節入り {row.SetsuStart:yyyy年M月d日}　同会 {KyuseiStarTables.PalaceName(row.DoukaiPalace)}回座　{row.PhaseName}{row.Symbol}");

                // ——— この月の同会 ———
                column.Item().PaddingTop(12).Text("この月の同会").FontSize(11).SemiBold().FontColor(palette.Navy);
                column.Item().PaddingTop(4).Text(KyuseiStarTables.PalaceName(row.DoukaiPalace) + "回座　" + row.PhaseName).FontSize(13).Bold().FontColor(palette.Navy);
                column.Item().PaddingTop(4).Text(detail.ThemeText).FontSize(9.6f).LineHeight(1.65f);

                // ——— この月の同会の読み（深掘り本文）———
                if (!string.IsNullOrWhiteSpace(detail.DeepDiveBody))
                {
                    // The shaded deep-dive box is drawn only when the body has visible text, so a
                    // title without a body is dropped along with the box.
                    column.Item().PaddingTop(6)
                        .Background(palette.Washi).Border(0.8f).BorderColor(palette.Line).Padding(10)
                        .Column(box =>
                        {
                            if (!string.IsNullOrWhiteSpace(detail.DeepDiveTitle))
                            {
                                box.Item().Text(detail.DeepDiveTitle).FontSize(9.8f).SemiBold().FontColor(palette.Enji);
                            }

                            box.Item().PaddingTop(3).Text(detail.DeepDiveBody).FontSize(9.2f).LineHeight(1.6f);
                        });
                }

                // ——— 傾斜との重なり ———
                column.Item().PaddingTop(12).Text("傾斜との重なり").FontSize(11).SemiBold().FontColor(palette.Navy);
                column.Item().PaddingTop(4).Text(chart.KeishaName).FontSize(11.5f).Bold().FontColor(palette.Navy);
                column.Item().PaddingTop(3).Text(request.KeishaNarrative).FontSize(9f).LineHeight(1.6f).FontColor(palette.SubInk);

                // ——— 吉方位・注意方位 ———
                column.Item().PaddingTop(12).Text("この月の吉方位・注意方位").FontSize(11).SemiBold().FontColor(palette.Navy);
                // Line height is tightened to 1.3 for the whole table through the default text
                // style rather than being set per cell.
                column.Item().PaddingTop(6).DefaultTextStyle(s => s.LineHeight(1.3f)).Table(t =>
                {
                    t.ColumnsDefinition(c =>
                    {
                        c.ConstantColumn(60);
                        c.ConstantColumn(50);
                        c.RelativeColumn();
                    });

                    t.Header(h =>
                    {
                        foreach (var label in new[] { "方位", "判定", "備考" })
                        {
                            h.Cell().Background(palette.Navy).Padding(3.5f).Text(label).FontColor(Colors.White).FontSize(8.4f).SemiBold();
                        }
                    });

                    // Rows follow the order of row.Directions without filtering, so directions
                    // that are neither lucky nor cautionary still get a row marked ―.
                    foreach (var judgement in row.Directions)
                    {
                        // IsKippou is checked first in all three choices. A direction that is both
                        // kippou and has Satsu entries therefore shows green as 吉方 here, even
                        // though the overview also lists it under caution. Otherwise any Satsu
                        // entry makes it 注意 on a pale red background.
                        var bg = judgement.IsKippou ? "#E9F5EC" : (judgement.Satsu.Count > 0 ? "#F6E7E4" : "#FFFFFF");
                        var judgeLabel = judgement.IsKippou ? "吉方" : (judgement.Satsu.Count > 0 ? "注意" : "―");
                        var judgeColor = judgement.IsKippou ? "#1F9D57" : (judgement.Satsu.Count > 0 ? palette.Enji : palette.SubInk);

                        t.Cell().Background(bg).BorderBottom(0.6f).BorderColor(palette.Line).Padding(3.5f)
                            .Text(KyuseiStarTables.DirectionName(judgement.Direction)).FontSize(8.4f);
                        t.Cell().Background(bg).BorderBottom(0.6f).BorderColor(palette.Line).Padding(3.5f)
                            .Text(judgeLabel).FontSize(8.4f).SemiBold().FontColor(judgeColor);
                        t.Cell().Background(bg).BorderBottom(0.6f).BorderColor(palette.Line).Padding(3.5f)
                            .Text(judgement.Note).FontSize(8.2f).FontColor(palette.SubInk);
                    }
                });
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>末尾のご利用にあたってページ。</summary>
    private static void AddClosingPage(IDocumentContainer container, PdfReportContext ctx, MonthlyDeepReportPdfRequest request)
    {
        var palette = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                // This heading is given no subtitle.
                PdfReportComponents.AddHeading(column, ctx, "ご利用にあたって", null);
                column.Item().PaddingTop(12).Text(
                    $"本レポートは、{request.CustomerName} 様の{request.Year}年の月運（節入り基準）について、" +
                    "一生鑑定書で年運にのみ適用していた同会の読みと傾斜の解説を、月単位に展開したものです。" +
                    "吉凶を断定するものではなく、月ごとの過ごし方の目安としてご活用ください。")
                    .FontSize(10.5f).LineHeight(1.65f);

                column.Item().PaddingTop(18).Text("免責事項").FontSize(11f).SemiBold().FontColor(palette.Enji);
                // The profile's disclaimer is followed by a fixed line about copying, which the
                // embedded newline places on its own line.
                column.Item().PaddingTop(4).Text(
                    ctx.Profile.Disclaimer
                    + "\n・本書の内容を許可なく複製・転載することはご遠慮ください。")
                    .FontSize(9.5f).LineHeight(1.6f);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }
}
