/*
 * Builds the theme life-map PDF: every life theme of one chart scored year by year, as the life-map
 * screen shows it, and, when two partner charts are given, the compatibility row that suggests how
 * the two can act together. Export checks the request, registers the bundled Mincho font and
 * builds one PdfReportContext; it asks the engine for one annual row per requested year (sorted,
 * duplicates dropped) and scores all themes with ThemeScoreCalculator. The first page is the map: a
 * grid with one row per theme (and the compatibility row) and one column per year, using the
 * screen's marks, with themes that do not move in the period starred. The following page gives,
 * per theme, this person's type and the reason for every year that is not normal, then the
 * compatibility reasons and the disclaimer. Each page calls ConfigurePage first and AddFooter last
 * and takes its colours from the context palette. A failure while rendering or saving comes back
 * as a result with an empty path.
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
/// テーマ別ライフマップPDF（全テーマ・プロ版）。
/// </summary>
public sealed class LifeMapPdfExporter : ILifeMapPdfExporter
{
    private const string FontName = "KyuseiMincho";
    private static readonly string[] BundledFontFiles = { "ShipporiMincho-Medium.ttf", "ShipporiMincho-SemiBold.ttf", "ShipporiMincho-Bold.ttf" };
    private const string Disclaimer = "流れの目安であり、出来事を断定するものではありません。";

    /// <summary>One grid row: its label, whether all its years are normal, and its scores by year.</summary>
    private sealed record MapRow(string Label, ThemeKind Theme, bool AllNormal, IReadOnlyDictionary<int, ThemeYearScore> Scores);

    private readonly IKyuseiCalculationEngine _engine;

    public LifeMapPdfExporter(IKyuseiCalculationEngine engine)
    {
        _engine = engine;
    }

    public LifeMapPdfResult Export(LifeMapPdfRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.CustomerName)) throw new ArgumentException("Customer name is required.", nameof(request));
        if (string.IsNullOrWhiteSpace(request.OutputDirectory)) throw new ArgumentException("Output directory is required.", nameof(request));
        if (request.Years is null || request.Years.Count == 0) throw new ArgumentException("Years must contain at least one year.", nameof(request));
        Directory.CreateDirectory(request.OutputDirectory);
        PdfFonts.EnsureRegistered(FontName, Path.Combine(AppContext.BaseDirectory, "resources", "fonts"), BundledFontFiles);
        var ctx = new PdfReportContext(
            request.Profile ?? KyuseiBranding.DefaultProfile,
            request.IsTrial,
            FontName,
            KyuseiPremiumDesignThemes.Resolve(request.DesignThemeId),
            "体験版\u3000SAMPLE",
            "【体験版・SAMPLE】 ");

        var chart = request.PersonChart;
        var years = request.Years.Distinct().OrderBy(y => y).ToList();
        var annuals = years.Select(y => _engine.BuildAnnualRange(chart, y, 1)[0]).ToList();
        var scores = ThemeScoreCalculator.Compute(chart, annuals, _engine);
        var rows = ThemeScoreCalculator.AllThemes.Select(theme =>
        {
            var themeScores = scores.Where(s => s.Theme == theme).ToList();
            return new MapRow(ThemeScoreCalculator.DisplayName(theme), theme, ThemeScoreCalculator.IsAllNormal(themeScores), themeScores.ToDictionary(s => s.Year));
        }).ToList();

        // The compatibility row needs both partners; as on the screen it is labelled with partner B
        // and leaves out the years that B has no row for.
        if (request.PartnerAChart is { } chartA && request.PartnerBChart is { } chartB)
        {
            var nameA = request.PartnerAName ?? chartA.Profile.DisplayName;
            var nameB = request.PartnerBName ?? chartB.Profile.DisplayName;
            var overlap = ThemeScoreCalculator.ComputeCompatibilityOverlap(
                chartA, years.Select(y => _engine.BuildAnnualRange(chartA, y, 1)[0]).ToList(), nameA,
                chartB, years.Select(y => _engine.BuildAnnualRange(chartB, y, 1)[0]).ToList(), nameB,
                _engine);
            if (overlap.Count > 0)
            {
                rows.Add(new MapRow($"相性（{nameB}様）", ThemeKind.Compatibility, false, overlap.ToDictionary(s => s.Year)));
            }
        }

        var document = Document.Create(container =>
        {
            AddMapPage(container, ctx, request, years, rows);
            AddReasonPage(container, ctx, request, rows);
        });

        var fileName = PdfReportComponents.MakeSafeFileName($"{request.CustomerName}_{DateTime.Now:yyyyMMdd_HHmmss}_テーマ別ライフマップ.pdf");
        var path = Path.Combine(request.OutputDirectory, fileName);
        try
        {
            File.WriteAllBytes(path, document.GeneratePdf());
        }
        catch (Exception ex)
        {
            return new LifeMapPdfResult(string.Empty, 0L, 0, DateTimeOffset.Now, $"テーマ別ライフマップPDFの作成に失敗しました。詳細: {ex.Message}");
        }

        return new LifeMapPdfResult(path, new FileInfo(path).Length, PdfPageCounter.Count(path), DateTimeOffset.Now,
            $"テーマ別ライフマップ（{years[0]}〜{years[^1]}年・{rows.Count}行）を作成しました。");
    }

    /// <summary>The screen's cell marks: 1 ○, 2 ◎, 3 △, anything else ・.</summary>
    private static string SymbolFor(int level) => level switch
    {
        1 => "○",
        2 => "◎",
        3 => "△",
        _ => "・",
    };

    private static void AddMapPage(IDocumentContainer container, PdfReportContext ctx, LifeMapPdfRequest request, IReadOnlyList<int> years, IReadOnlyList<MapRow> rows)
    {
        var p = ctx.Palette;
        var chart = request.PersonChart;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "テーマ別ライフマップ", $"{years[0]}〜{years[^1]}年　{request.CustomerName}　様");
                column.Item().PaddingTop(4).Table(table =>
                {
                    table.ColumnsDefinition(c =>
                    {
                        c.ConstantColumn(120);
                        c.RelativeColumn();
                    });
                    PdfReportComponents.AddKeyValueRow(table, ctx, "本命星・月命星", $"{chart.Honmei.Name}・{chart.Getsumei.Name}（傾斜 {chart.KeishaName}）");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "対象", $"{years[0]}年（{ThemeScoreCalculator.AgeOf(chart, years[0])}歳）〜{years[^1]}年（{ThemeScoreCalculator.AgeOf(chart, years[^1])}歳）の{years.Count}時点");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "作成日", $"{DateTime.Now:yyyy年M月d日}");
                });

                // One column per year: the narrower the columns, the smaller the type.
                var cellFont = years.Count > 12 ? 6.4f : 8f;
                column.Item().PaddingTop(12).DefaultTextStyle(x => x.LineHeight(1.15f)).Table(table =>
                {
                    table.ColumnsDefinition(c =>
                    {
                        c.ConstantColumn(74);
                        foreach (var _ in years) c.RelativeColumn();
                    });
                    table.Header(header =>
                    {
                        header.Cell().Background(p.Navy).Padding(3).Text("テーマ").FontColor(Colors.White).FontSize(cellFont).SemiBold();
                        foreach (var year in years)
                        {
                            header.Cell().Background(p.Navy).Padding(2).AlignCenter().Text($"{year}\n{ThemeScoreCalculator.AgeOf(chart, year)}歳").FontColor(Colors.White).FontSize(cellFont).SemiBold();
                        }
                    });
                    for (var i = 0; i < rows.Count; i++)
                    {
                        var row = rows[i];
                        var back = i % 2 == 1 ? p.Washi : "#FFFFFF";
                        table.Cell().Background(back).BorderBottom(0.7f).BorderColor(p.Line).Padding(3).Text(row.AllNormal ? row.Label + "※" : row.Label).FontSize(cellFont + 0.6f).SemiBold().FontColor(p.Navy);
                        foreach (var year in years)
                        {
                            var level = row.Scores.TryGetValue(year, out var s) ? s.Level : -1;
                            table.Cell().Background(back).BorderBottom(0.7f).BorderColor(p.Line).Padding(3).AlignCenter()
                                .Text(level < 0 ? "" : SymbolFor(level)).FontSize(10).Bold().FontColor(level == 3 ? p.Enji : p.Navy);
                        }
                    }
                });
                column.Item().PaddingTop(6).Text("◎ 強まる　○ やや強まる　△ 整えたい時期　・ 平常").FontSize(8.6f).FontColor(p.SubInk);
                if (rows.Any(r => r.AllNormal))
                {
                    column.Item().PaddingTop(2).Text("※ 印のテーマは、この期間に大きな動きが見られません。").FontSize(8.6f).FontColor(p.SubInk);
                }

                column.Item().PaddingTop(14).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(12)
                    .Text("本命星が年ごとに回座する宮（同会）から、金運・健康・恋愛・仕事・住まいの各テーマが強まる年と整えたい年を読み取り、月命星の後押しも加えています。各年の根拠は次ページ以降にまとめています。").FontSize(9.4f).LineHeight(1.6f);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    private static void AddReasonPage(IDocumentContainer container, PdfReportContext ctx, LifeMapPdfRequest request, IReadOnlyList<MapRow> rows)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "テーマごとの読み", $"{request.CustomerName}　様");
                foreach (var row in rows)
                {
                    column.Item().PaddingTop(12).Text(row.Label).FontSize(11.5f).SemiBold().FontColor(p.Navy);
                    if (row.Theme != ThemeKind.Compatibility)
                    {
                        column.Item().PaddingTop(3).Text(ThemeScoreCalculator.BuildProfile(request.PersonChart, row.Theme).SummaryText).FontSize(9.2f).LineHeight(1.55f).FontColor(p.SubInk);
                    }

                    var moving = row.Scores.Values.Where(s => s.Level is 1 or 2 or 3).OrderBy(s => s.Year).ToList();
                    if (moving.Count == 0)
                    {
                        column.Item().PaddingTop(3).Text(ThemeScoreCalculator.NoMovementNoticeText(row.Label)).FontSize(9.2f);
                    }

                    foreach (var s in moving)
                    {
                        column.Item().PaddingTop(3).Text($"{SymbolFor(s.Level)} {s.ReasonText}").FontSize(9f).LineHeight(1.5f).FontColor(s.Level == 3 ? p.Enji : p.Ink);
                    }
                }

                column.Item().PaddingTop(16).Text("免責事項").FontSize(11).SemiBold().FontColor(p.Enji);
                column.Item().PaddingTop(4).Text($"{Disclaimer}\n{ctx.Profile.Disclaimer}").FontSize(9.5f).LineHeight(1.6f);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }
}
