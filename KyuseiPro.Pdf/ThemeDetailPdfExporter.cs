/*
 * Builds a two-page PDF for one theme of one person's chart, writes it to a folder and returns a
 * result with the saved path, size and page count, or with an error message. Export validates the
 * request, registers the fonts and works out one annual row and one theme score for each requested
 * year. It also scores the current calendar year, then passes everything to AddCoverPage and
 * AddDetailPage inside a single QuestPDF document. Both pages look up scores by year, so every
 * year in the annuals list must have an entry. Bad input throws ArgumentException, while rendering
 * and saving failures come back as results.
 */
namespace KyuseiPro.Pdf;

using FortuneKit.Pdf;
using KyuseiPro.Application.Operations;
using KyuseiPro.Core.Domain;
using KyuseiPro.Core.Services;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

/// <summary>
/// テーマ別PDF（個別）を書き出す本実装。
/// 表紙（要点・今年の根拠）と詳細ページ（年別の一覧と、この方の型）の2ページで構成する。
/// </summary>
public sealed class ThemeDetailPdfExporter : IThemeDetailPdfExporter
{
    /// <summary>
    /// Family name under which the bundled font files are registered and which the report context
    /// carries into page setup.
    /// </summary>
    private const string FontName = "KyuseiMincho";
    private const bool IsPremiumBuild = true;

    /// <summary>
    /// Engine used here for annual rows and also handed to ThemeScoreCalculator for scoring.
    /// </summary>
    private readonly IKyuseiCalculationEngine _engine;

    public ThemeDetailPdfExporter(IKyuseiCalculationEngine engine)
    {
        _engine = engine;
    }

    /// <summary>
    /// Name and folder are checked first, but Years only after the folder is created and fonts are
    /// registered, so an empty Years list still leaves those side effects before it throws.
    /// </summary>
    public ThemeDetailPdfResult Export(ThemeDetailPdfRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.CustomerName))
        {
            throw new ArgumentException("Customer name is required.", nameof(request));
        }

        if (string.IsNullOrWhiteSpace(request.OutputDirectory))
        {
            throw new ArgumentException("Output directory is required.", nameof(request));
        }

        // Does nothing if the folder already exists; it guarantees WriteAllBytes has a target
        // later.
        Directory.CreateDirectory(request.OutputDirectory);

        // Fonts are read from resources/fonts under the application's base directory, so the files
        // named in BundledFontFiles must be deployed there.
        PdfFonts.EnsureRegistered(FontName, Path.Combine(AppContext.BaseDirectory, "resources", "fonts"), BundledFontFiles);

        // A null Profile falls back to the default branding; the last two strings are the trial
        // markers given to the context together with request.IsTrial.
        var ctx = new PdfReportContext(
            request.Profile ?? KyuseiBranding.DefaultProfile,
            request.IsTrial,
            FontName,
            KyuseiPremiumDesignThemes.Resolve(request.DesignThemeId),
            "体験版\u3000SAMPLE",
            "【体験版・SAMPLE】 ");

        var chart = request.PersonChart;
        var theme = request.Theme;

        if (request.Years is null || request.Years.Count <= 0)
        {
            throw new ArgumentException("Years must contain at least one year.", nameof(request));
        }

        // Sorting makes annuals[0] and annuals[^1] the first and last years used in headings and
        // the success message. Duplicate years survive the sort and make ToDictionary below throw,
        // because two scores would share a key.
        var orderedYears = request.Years.OrderBy(y => y).ToList();
        // For example 2024, 2027, 2030 gives 3, while 2024, 2025, 2027 gives null.
        int? yearStep = DetectUniformStep(orderedYears);
        // Each year asks the engine for a one-year range starting at that year and takes its
        // single row.
        var annuals = orderedYears.Select(y => _engine.BuildAnnualRange(chart, y, 1)[0]).ToList();
        // Scores only the requested theme; keying by Year lets both pages find a row's score
        // directly.
        var scores = ThemeScoreCalculator.Compute(chart, annuals, _engine, new[] { theme }).ToDictionary(s => s.Year);
        var profile = ThemeScoreCalculator.BuildProfile(chart, theme);
        // The current year comes from the local clock and may lie outside the requested years,
        // which is why it gets its own row and score. Both page builders read DateTime.Now again,
        // so a run that crosses New Year could label a different year there.
        int thisYear = DateTime.Now.Year;
        var currentAnnual = _engine.BuildAnnualRange(chart, thisYear, 1)[0];
        var currentScore = ThemeScoreCalculator.Compute(chart, new[] { currentAnnual }, _engine, new[] { theme })[0];

        byte[] pdf;
        try
        {
            // GeneratePdf renders the whole document into memory, so nothing reaches disk if
            // layout fails.
            pdf = Document.Create(container =>
            {
                AddCoverPage(container, ctx, request, annuals, scores, currentAnnual, currentScore, yearStep);
                AddDetailPage(container, ctx, request, annuals, scores, profile, yearStep);
            }).GeneratePdf();
        }
        catch (Exception ex)
        {
            // The failure result has an empty path and zero size and pages. Its message points to
            // the detail table, which must fit on one page.
            return new ThemeDetailPdfResult(
                string.Empty,
                0L,
                0,
                DateTimeOffset.Now,
                $"{ThemeScoreCalculator.DisplayName(theme)}PDFの作成に失敗しました（対象期間が{annuals.Count}点あり、表がページに収まらない可能性があります。年数を減らして再度お試しください）。詳細: {ex.Message}");
        }

        // The name joins customer, a timestamp to the second and the theme label, then goes
        // through MakeSafeFileName. A second export for the same customer and theme in the same
        // second gets the same name, and WriteAllBytes overwrites that file.
        var file = PdfReportComponents.MakeSafeFileName($"{request.CustomerName}_{DateTime.Now:yyyyMMdd_HHmmss}_{ThemeScoreCalculator.DisplayName(theme)}.pdf");
        var fullPath = Path.Combine(request.OutputDirectory, file);
        try
        {
            File.WriteAllBytes(fullPath, pdf);
        }
        catch (Exception ex)
        {
            // Removes any partly written file so no truncated PDF is left behind.
            TryDeletePartialFile(fullPath);
            return new ThemeDetailPdfResult(string.Empty, 0L, 0, DateTimeOffset.Now, $"{ThemeScoreCalculator.DisplayName(theme)}PDFの保存に失敗しました。詳細: {ex.Message}");
        }

        // The page count is read back from the saved file rather than taken from the document.
        var pageCount = PdfPageCounter.Count(fullPath);
        var fileInfo = new FileInfo(fullPath);
        return new ThemeDetailPdfResult(fullPath, fileInfo.Length, pageCount, DateTimeOffset.Now, $"{ThemeScoreCalculator.DisplayName(theme)}（{annuals[0].Year}〜{annuals[^1].Year}年）を作成しました。");
    }

    /// <summary>表紙ページ（要点・今年の根拠）。</summary>
    private static void AddCoverPage(IDocumentContainer container, PdfReportContext ctx, ThemeDetailPdfRequest request, IReadOnlyList<AnnualFortuneRow> annuals, IReadOnlyDictionary<int, ThemeYearScore> scores, AnnualFortuneRow currentAnnual, ThemeYearScore currentScore, int? yearStep)
    {
        var palette = ctx.Palette;
        var themeLabel = ThemeScoreCalculator.DisplayName(request.Theme);

        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                // The subtitle shows the range and any step, for example "2024〜2030年（3年刻み）".
                PdfReportComponents.AddHeading(column, ctx, themeLabel, $"{annuals[0].Year}〜{annuals[^1].Year}年{HeadingSuffix(yearStep)}　テーマ別ライフマップ（個別）");
                column.Item().PaddingTop(16).AlignCenter().Text(request.CustomerName + "　様").FontSize(20).Bold().FontColor(palette.Navy);
                column.Item().PaddingTop(16).AlignCenter().Width(220).LineHorizontal(0.8f).LineColor(palette.Gold);

                column.Item().PaddingTop(16).Text("要点").FontSize(11).SemiBold().FontColor(palette.Navy);
                column.Item().PaddingTop(6).Table(table =>
                {
                    table.ColumnsDefinition(c =>
                    {
                        c.ConstantColumn(120);
                        c.RelativeColumn();
                    });
                    var thisYear = DateTime.Now.Year;
                    // This row uses currentScore, which exists even when this year is not one of
                    // the requested years.
                    PdfReportComponents.AddKeyValueRow(table, ctx, "今年の位置", $"{thisYear}年（{ThemeScoreCalculator.AgeOf(request.PersonChart, thisYear)}歳）　{LabelFor(currentScore.Level)}");
                    // Only years from this year on count, and levels 1 and 2 both mean rising.
                    // When all requested years are in the past, both this row and the next show
                    // the "none" text.
                    var nextRising = annuals.Where(a => a.Year >= thisYear && scores[a.Year].Level is 1 or 2).OrderBy(a => a.Year).FirstOrDefault();
                    PdfReportComponents.AddKeyValueRow(table, ctx, "次に強まる年", nextRising is null ? "この期間にはありません" : $"{nextRising.Year}年（{ThemeScoreCalculator.AgeOf(request.PersonChart, nextRising.Year)}歳）　{LabelFor(scores[nextRising.Year].Level)}");
                    var nextAdjust = annuals.Where(a => a.Year >= thisYear && scores[a.Year].Level == 3).OrderBy(a => a.Year).FirstOrDefault();
                    PdfReportComponents.AddKeyValueRow(table, ctx, "整えたい年", nextAdjust is null ? "この期間にはありません" : $"{nextAdjust.Year}年（{ThemeScoreCalculator.AgeOf(request.PersonChart, nextAdjust.Year)}歳）");
                });
                // Only the requested years' scores are checked here; currentScore plays no part in
                // this notice.
                if (ThemeScoreCalculator.IsAllNormal(scores.Values.ToList()))
                {
                    column.Item().PaddingTop(10).Text(ThemeScoreCalculator.NoMovementNoticeText(themeLabel)).FontSize(9.6f).FontColor(palette.SubInk);
                }

                column.Item().PaddingTop(14).Text("今年の根拠").FontSize(10.5f).SemiBold().FontColor(palette.Navy);
                column.Item().PaddingTop(4).Text(currentScore.ReasonText).FontSize(9.6f).LineHeight(1.6f);
                // The moving theme adds the direction summary for the current year.
                if (request.Theme == ThemeKind.Moving)
                {
                    column.Item().PaddingTop(6).Text(ThemeScoreCalculator.MovingDirectionSummary(currentAnnual)).FontSize(9.6f).FontColor(palette.Navy);
                }
                var extra = ExtraDisclaimerFor(request.Theme);
                // The theme's extra disclaimer comes first, then the shared closing line; themes
                // without an extra disclaimer get the closing line alone.
                var footerNote = string.IsNullOrEmpty(extra) ? "流れの目安であり、出来事を断定するものではありません。" : extra + "\n流れの目安であり、出来事を断定するものではありません。";
                column.Item().PaddingTop(16).Background(palette.Washi).Border(1).BorderColor(palette.Line).Padding(12).Text(footerNote).FontSize(9.4f).LineHeight(1.6f);
            });

            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    private static void AddDetailPage(IDocumentContainer container, PdfReportContext ctx, ThemeDetailPdfRequest request, IReadOnlyList<AnnualFortuneRow> annuals, IReadOnlyDictionary<int, ThemeYearScore> scores, ThemeScoreCalculator.ThemeProfile profile, int? yearStep)
    {
        var palette = ctx.Palette;
        int thisYear = DateTime.Now.Year;

        // Unlike the cover, these lists include past years as well.
        var rising = annuals.Where(a => scores[a.Year].Level is 1 or 2).ToList();

        var adjust = annuals.Where(a => scores[a.Year].Level == 3).ToList();
        var suffix = HeadingSuffix(yearStep);
        var isMoving = request.Theme == ThemeKind.Moving;

        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                // The subtitle is given only when the years are evenly spaced with a step of two
                // or more; otherwise it is null.
                PdfReportComponents.AddHeading(column, ctx, "年別の一覧と、この方の型", suffix.Length > 0 ? $"{annuals[0].Year}〜{annuals[^1].Year}年{suffix}" : null);
                // ShowEntire keeps the whole table on one page. With many years it may not fit,
                // and the resulting exception is caught in Export.
                column.Item().PaddingTop(6).ShowEntire().Table(table =>
                {
                    table.ColumnsDefinition(c =>
                    {
                        c.ConstantColumn(58);
                        c.ConstantColumn(52);
                        c.RelativeColumn();
                    });
                    table.Header(header =>
                    {
                        foreach (var label in new[] { "年", "位置", isMoving ? "根拠-吉方位" : "根拠" })
                        {
                            header.Cell().Background(palette.Navy).Padding(3.5f).Text(label).FontSize(8.2f).SemiBold().FontColor(Colors.White);
                        }
                    });
                    for (int i = 0; i < annuals.Count; i++)
                    {
                        var row = annuals[i];
                        var score = scores[row.Year];
                        // Odd rows are striped; the current year's row overrides the stripe with
                        // its own highlight.
                        var bg = i % 2 == 1 ? palette.Washi : "#FFFFFF";
                        var isThisYear = row.Year == thisYear;
                        // For the moving theme the reason cell also carries that year's direction
                        // summary, joined with an ideographic space.
                        var reasonText = isMoving ? score.ReasonText + "\u3000" + ThemeScoreCalculator.MovingDirectionSummary(row) : score.ReasonText;
                        table.Cell().Background(isThisYear ? "#F2EEDE" : bg).BorderBottom(0.6f).BorderColor(palette.Line).PaddingVertical(1.8f).PaddingHorizontal(3.2f).Text($"{row.Year}年（{ThemeScoreCalculator.AgeOf(request.PersonChart, row.Year)}歳）").FontSize(7.6f).LineHeight(1.15f);
                        // Level 3 is drawn in Enji, every other level in Navy.
                        table.Cell().Background(isThisYear ? "#F2EEDE" : bg).BorderBottom(0.6f).BorderColor(palette.Line).PaddingVertical(1.8f).PaddingHorizontal(3.2f).Text(LabelFor(score.Level)).FontSize(8).SemiBold().LineHeight(1.15f).FontColor(score.Level == 3 ? palette.Enji : palette.Navy);
                        table.Cell().Background(isThisYear ? "#F2EEDE" : bg).BorderBottom(0.6f).BorderColor(palette.Line).PaddingVertical(1.8f).PaddingHorizontal(3.2f).Text(reasonText).FontSize(7.4f).LineHeight(1.3f);
                    }
                });

                // Repeats the rising and adjust years in one line, with the "none" text for an
                // empty side.
                column.Item().PaddingTop(4).Text($"強まる年：{(rising.Count == 0 ? "この期間にはありません" : string.Join("・", rising.Select(a => $"{a.Year}年")))}\u3000／\u3000" + $"整えたい年：{(adjust.Count == 0 ? "この期間にはありません" : string.Join("・", adjust.Select(a => $"{a.Year}年")))}").FontSize(8.2f).FontColor(palette.SubInk);
                column.Item().PaddingTop(16).Text("この方の型").FontSize(11).SemiBold().FontColor(palette.Navy);
                column.Item().PaddingTop(6).ShowEntire().Column(box =>
                {
                    box.Item().Text("関わる同会宮：" + profile.PalaceLabel).FontSize(9.6f);
                    box.Item().PaddingTop(3).Text(profile.StarText).FontSize(9.6f);
                    box.Item().PaddingTop(3).Text("最大吉方：" + profile.MaxKichiText).FontSize(9.6f);
                    box.Item().PaddingTop(8).Background(palette.Washi).Border(0.8f).BorderColor(palette.Line).Padding(10).Text(profile.SummaryText).FontSize(9.6f).LineHeight(1.6f);
                });

                var extra = ExtraDisclaimerFor(request.Theme);
                if (!string.IsNullOrEmpty(extra))
                {
                    column.Item().PaddingTop(14).Text(extra).FontSize(8.6f).LineHeight(1.5f).FontColor(palette.SubInk);
                }

                // The shared closing line always appears on this page, whatever the theme.
                column.Item().PaddingTop(4).Text("流れの目安であり、出来事を断定するものではありません。").FontSize(8.6f).Italic().FontColor(palette.SubInk);
            });

            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>テーマごとに添える注意書き（該当しないテーマは空文字）。</summary>
    private static string ExtraDisclaimerFor(ThemeKind theme)
    {
        // Themes without a note return an empty string, which callers test with IsNullOrEmpty.
        return theme switch
        {
            ThemeKind.Health => "体調を整えたい年・生活で気をつけたい傾向の目安です。病名・体の部位・発症時期を示すものではありません。",
            ThemeKind.Relationship => "関係が動きやすい年の目安です。婚期・出産の時期を断定するものではありません。",
            ThemeKind.Moving => "住まい・移動の動きが出やすい時期の目安です。方位は、既存の吉方位・最大吉方の判定（本命星基準）をそのまま表示しています。",
            _ => string.Empty,
        };
    }

    /// <summary>段位を表示用のラベルに変換する。</summary>
    private static string LabelFor(int level)
    {
        // Any level outside 1 to 3, including 0 or negative values, shows as normal.
        return level switch
        {
            1 => "やや強まる",
            2 => "強まる",
            3 => "整えたい時期",
            _ => "平常",
        };
    }

    /// <summary>
    /// Swallows every exception so the save-failure result is still returned to the caller.
    /// </summary>
    private static void TryDeletePartialFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // 後始末の失敗は無視する。
        }
    }

    /// <summary>年が2刻み以上の等間隔で並んでいればその間隔を返す。</summary>
    private static int? DetectUniformStep(IReadOnlyList<int> years)
    {
        // A single year has no spacing to report.
        if (years.Count < 2)
        {
            return null;
        }

        var step = years[1] - years[0];
        for (int i = 2; i < years.Count; i++)
        {
            if (years[i] - years[i - 1] != step)
            {
                return null;
            }
        }

        // Because the input is sorted, step is zero or more. Consecutive years give 1 and return
        // null, so no suffix is shown.
        return step > 1 ? step : null;
    }

    private static string HeadingSuffix(int? yearStep)
    {
        // For example 3 becomes "（3年刻み）", and null gives an empty suffix.
        return yearStep.HasValue ? $"（{yearStep}年刻み）" : string.Empty;
    }

    /// <summary>
    /// File names looked up in the font folder and registered under FontName.
    /// </summary>
    private static readonly string[] BundledFontFiles =
    {
        "ShipporiMincho-Medium.ttf",
        "ShipporiMincho-SemiBold.ttf",
        "ShipporiMincho-Bold.ttf",
    };
}
