/*
 * Builds a printable family compatibility PDF with QuestPDF. Export first checks the request and
 * registers the bundled font. It then works out each unordered pair's compatibility result once,
 * and each member's yearly fortune rows. These precomputed lists go to six static page builders,
 * called in a fixed order that sets the page order of the report. The builders share only the
 * PdfReportContext (palette, font, trial settings) and the pair list, which both the matrix and
 * the detail pages read; afterwards the written file is measured to fill the result.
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
/// 家族相性マトリクスPDFの書き出し。
/// <para>
/// 「誰と誰が相性が良いか・どの組が今年強い運気になるか」を家族の誰でも一目で把握する鑑定書として、
/// (1) カバー (2) メンバー一覧 (3) 相性マトリクス (4) ペア別の詳しい所見 (5) 家族間の運気カレンダー (6) 結び、の6部で構成する。
/// </para>
/// </summary>
public sealed class FamilyMatrixPdfExporter : IFamilyMatrixPdfExporter
{
    /// <summary>
    /// Family name under which the bundled font files are registered; the context hands this same
    /// name to every page builder, so the two uses must stay in step.
    /// </summary>
    private const string FontName = "KyuseiMincho";

    /// <summary>
    /// Files looked up in resources/fonts under the application's base directory when Export
    /// registers the font.
    /// </summary>
    private static readonly string[] BundledFontFiles = { "ShipporiMincho-Medium.ttf", "ShipporiMincho-SemiBold.ttf", "ShipporiMincho-Bold.ttf" };

    /// <summary>
    /// One unordered pair with the members' positions in the original list; the matrix page matches
    /// on IndexA and IndexB to find a cell's result, so these must be list indices with IndexA
    /// below IndexB.
    /// </summary>
    private sealed record MemberPair(int IndexA, int IndexB, FamilyMatrixMember A, FamilyMatrixMember B, KyuseiCompatibilityResult Result);

    /// <summary>
    /// Used only in Export to build each member's annual fortune rows; pair compatibility goes
    /// through the static analyzer instead.
    /// </summary>
    private readonly IKyuseiCalculationEngine _engine;

    public FamilyMatrixPdfExporter(IKyuseiCalculationEngine engine)
    {
        _engine = engine;
    }

    // ---- 表示用の小さな関数（ラムダの代わりに名前付きで用意） ------------------

    /// <summary>
    /// 総合評価点の表示記号。優劣の印象が強すぎないよう、4段階の標準的な表現に揃える。
    /// </summary>
    private static string GradeSymbol(int totalScore)
    {
        // Thresholds are tested from the top and each is inclusive: 80 gives ◎, 79 and 65 give ○,
        // 64 and 50 give △, and 49 or anything lower, negative values included, gives ▲.
        return (totalScore >= 80) ? "◎" : (totalScore >= 65) ? "○" : (totalScore >= 50) ? "△" : "▲";
    }

    private const bool IsPremiumBuild = true;
    /// <summary>
    /// Number of consecutive years, starting from the current year, requested per member for the
    /// fortune calendar.
    /// </summary>
    private const int TimelineYears = 12;
    /// <summary>
    /// Cap on the pair blocks printed on the detail pages; six members yield exactly fifteen pairs.
    /// </summary>
    private const int MaxPairDetails = 15;

    public FamilyMatrixPdfResult Export(FamilyMatrixPdfRequest request)
    {
        // All request checks run before anything is created on disk, so an invalid request throws
        // without leaving a directory behind.
        if (string.IsNullOrWhiteSpace(request.FamilyName)) throw new ArgumentException("Family name is required.", nameof(request));
        if (string.IsNullOrWhiteSpace(request.OutputDirectory)) throw new ArgumentException("Output directory is required.", nameof(request));
        int memberCount = request.Members.Count;
        // Both ends are inclusive: 3 and 6 pass, 2 and 7 throw, and the message reports the count
        // that was given.
        if (memberCount < 3 || memberCount > 6)
            throw new ArgumentOutOfRangeException(nameof(request), $"家族相性マトリクスは3〜6名に対応しています（{request.Members.Count}名が指定されました）。");

        // Creates the folder and any missing parent folders; an existing folder is left as it is,
        // so repeated exports into the same place work.
        Directory.CreateDirectory(request.OutputDirectory);

        // Registration has to come before rendering, because every page builder sets its text in
        // this font through the context.
        PdfFonts.EnsureRegistered(FontName, Path.Combine(AppContext.BaseDirectory, "resources", "fonts"), BundledFontFiles);
        // A missing profile falls back to the default branding; the last two strings are
        // trial-version labels handed to the shared components with the IsTrial flag.
        var ctx = new PdfReportContext(
            request.Profile ?? KyuseiBranding.DefaultProfile,
            request.IsTrial,
            FontName,
            KyuseiPremiumDesignThemes.Resolve(request.DesignThemeId),
            "体験版\u3000SAMPLE",
            "【体験版・SAMPLE】 ");

        var members = request.Members;
        // Pairs are analysed once here and reused by both the matrix and the detail pages, so each
        // pair's analysis runs once per export.
        var pairs = BuildPairs(members);
        // The calendar starts at the local clock's current year, and the same value labels the
        // calendar's header.
        int currentYear = DateTime.Now.Year;
        // ToList materializes the lazy Select, so the engine is called once per member and not
        // again whenever the sequence is enumerated.
        var timelines = members
            .Select(m => (Name: m.DisplayName, Rows: _engine.BuildAnnualRange(m.Chart, currentYear, TimelineYears)))
            .ToList();

        // QuestPDF lays out pages in the order they are added, so this sequence of calls is the
        // page order of the finished report.
        var document = Document.Create(container =>
        {
            AddCoverPage(container, ctx, request.FamilyName, members);
            AddMemberOverviewPage(container, ctx, members);
            AddMatrixPage(container, ctx, members, pairs);
            AddPairDetailPages(container, ctx, pairs);
            AddFortuneTimelinePage(container, ctx, timelines, currentYear);
            AddClosingPage(container, ctx, request.FamilyName);
        });

        // The name joins the family name, a local timestamp to the second and a fixed suffix, and
        // is sanitized before it is joined to the output directory.
        string fileName = PdfReportComponents.MakeSafeFileName($"{request.FamilyName}_{DateTime.Now:yyyyMMdd_HHmmss}_家族相性マトリクス.pdf");
        string outputPath = Path.Combine(request.OutputDirectory, fileName);
        // The page count and size below are read back from the file written here, so they describe
        // what actually reached disk.
        document.GeneratePdf(outputPath);

        int pageCount = PdfPageCounter.Count(outputPath);
        long fileSize = new FileInfo(outputPath).Length;
        // The pair count reports every pair, even when the detail pages print fewer blocks.
        return new FamilyMatrixPdfResult(outputPath, fileSize, pageCount, pairs.Count, DateTimeOffset.Now,
            $"家族相性マトリクスPDF（{members.Count}名・{pairs.Count}組）を作成しました。");
    }

    /// <summary>
    /// 相性計算は対称な2者間処理のため、N名なら組み合わせ数は N×(N-1)/2 で、最大15組になる。
    /// </summary>
    private static List<MemberPair> BuildPairs(IReadOnlyList<FamilyMatrixMember> members)
    {
        var pairs = new List<MemberPair>();
        for (int i = 0; i < members.Count; i++)
        {
            // j starts at i + 1, so each unordered pair appears once and no member is paired with
            // itself; for four members the order is (0,1), (0,2), (0,3), (1,2), (1,3), (2,3),
            // which gives 4×3/2 = 6 results.
            for (int j = i + 1; j < members.Count; j++)
            {
                // Analyze always gets the lower-indexed member's chart first; the matrix shows
                // that one result for both (i,j) and (j,i).
                pairs.Add(new MemberPair(i, j, members[i], members[j], KyuseiCompatibilityAnalyzer.Analyze(members[i].Chart, members[j].Chart)));
            }
        }
        return pairs;
    }

    // ---- カバーページ ------------------------------------------------------

    private static void AddCoverPage(IDocumentContainer container, PdfReportContext ctx, string familyName, IReadOnlyList<FamilyMatrixMember> members)
    {
        var p = ctx.Palette;

        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);

            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "家族相性マトリクス鑑定書", $"{familyName} 様\u3000ご家族・親しいご関係にある{members.Count}名の相性を一覧できる鑑定書");

                // The table has three columns, so each member row below must add exactly three
                // cells; QuestPDF fills cells left to right and starts a new row after the last
                // column.
                column.Item().PaddingTop(20).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(30);
                        columns.RelativeColumn();
                        columns.ConstantColumn(120);
                    });

                    table.Header(header =>
                    {
                        foreach (string label in new[] { "No", "お名前", "生年月日" })
                        {
                            header.Cell().Background(p.Navy).Padding(6).Text(label).FontColor(Colors.White).FontSize(9.5f).SemiBold();
                        }
                    });

                    for (int i = 0; i < members.Count; i++)
                    {
                        var m = members[i];
                        // Only odd-indexed rows get the Washi background, so the first member's
                        // row is white and shading alternates from the second row onward.
                        string rowBack = (i % 2 == 1) ? p.Washi : "#FFFFFF";
                        table.Cell().Background(rowBack).BorderBottom(0.8f).BorderColor(p.Line).Padding(6).Text((i + 1).ToString()).FontSize(10);
                        table.Cell().Background(rowBack).BorderBottom(0.8f).BorderColor(p.Line).Padding(6).Text(m.DisplayName).FontSize(11).SemiBold().FontColor(p.Navy);
                        // The birth date comes from the chart's profile and is formatted without
                        // leading zeros, e.g. 1985年3月7日.
                        table.Cell().Background(rowBack).BorderBottom(0.8f).BorderColor(p.Line).Padding(6).Text(m.Chart.Profile.BirthDate.ToString("yyyy年M月d日")).FontSize(10);
                    }
                });

                column.Item().PaddingTop(20).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(12).Text("本書は、ご家族や親しいご関係にある皆さまの間柄を、九星気学の相性鑑定でまとめてご覧いただくための資料です。どなたかを評価したり比較したりするものではなく、お互いの持ち味を知り、日々の関わり方を見つめ直すヒントとしてご活用ください。").FontSize(9.8f).LineHeight(1.6f);

                // The creation date is read from the local clock separately from the timestamp in
                // the file name.
                column.Item().PaddingTop(12).Text($"作成日\u3000{DateTime.Now:yyyy年M月d日}").FontSize(10).FontColor(p.SubInk);
            });

            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    // ---- メンバー一覧ページ ------------------------------------------------

    private static void AddMemberOverviewPage(IDocumentContainer container, PdfReportContext ctx, IReadOnlyList<FamilyMatrixMember> members)
    {
        var p = ctx.Palette;

        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);

            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "メンバー一覧", "各人の本命星・月命星・傾斜宮・最大吉方");

                // Five columns, matched by the five cells each member row adds below.
                column.Item().PaddingTop(12).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.RelativeColumn(1.3f);
                        columns.RelativeColumn(1.3f);
                        columns.RelativeColumn(1.3f);
                        columns.RelativeColumn(1.3f);
                        columns.RelativeColumn(1.4f);
                    });

                    table.Header(header =>
                    {
                        foreach (string label in new[] { "お名前", "本命星", "月命星", "傾斜宮", "最大吉方" })
                        {
                            header.Cell().Background(p.Navy).Padding(5).Text(label).FontColor(Colors.White).FontSize(8.8f).SemiBold();
                        }
                    });

                    for (int i = 0; i < members.Count; i++)
                    {
                        var c = members[i].Chart;
                        string rowBack = (i % 2 == 1) ? p.Washi : "#FFFFFF";
                        table.Cell().Background(rowBack).BorderBottom(0.8f).BorderColor(p.Line).Padding(5).Text(members[i].DisplayName).FontSize(9.6f).SemiBold().FontColor(p.Navy);
                        table.Cell().Background(rowBack).BorderBottom(0.8f).BorderColor(p.Line).Padding(5).Text(c.Honmei.Name).FontSize(9);
                        table.Cell().Background(rowBack).BorderBottom(0.8f).BorderColor(p.Line).Padding(5).Text(c.Getsumei.Name).FontSize(9);
                        table.Cell().Background(rowBack).BorderBottom(0.8f).BorderColor(p.Line).Padding(5).Text(c.KeishaName).FontSize(9);
                        // An empty MaxKichiStars list prints a dash; otherwise each star number is
                        // looked up for its short name and the names are joined, so two numbers
                        // give two short names with one ・ between them.
                        table.Cell().Background(rowBack).BorderBottom(0.8f).BorderColor(p.Line).Padding(5).Text(c.MaxKichiStars.Count == 0
                            ? "―"
                            : string.Join("・", c.MaxKichiStars.Select(no => KyuseiStarTables.Get(no).ShortName))).FontSize(8.6f).FontColor(p.SubInk);
                    }
                });

                column.Item().PaddingTop(10).Text("※ 傾斜宮は生まれ月の月盤において本命星が回座する宮で決まる、生涯不変の内面の傾向です。最大吉方は本命星・月命星に共通する開運方位です。").FontSize(8.4f).FontColor(p.SubInk);
            });

            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    // ---- マトリクスページ --------------------------------------------------

    private static void AddMatrixPage(IDocumentContainer container, PdfReportContext ctx, IReadOnlyList<FamilyMatrixMember> members, IReadOnlyList<MemberPair> pairs)
    {
        var p = ctx.Palette;

        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);

            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "相性マトリクス", "総合評価\u3000◎良好・○おおむね良好・△普通・▲要調整（対角線は該当なしの―）");

                column.Item().PaddingTop(12).Table(table =>
                {
                    // One fixed label column plus one relative column per member, so four members
                    // give five columns and every row below must add five cells.
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(78);
                        foreach (var _ in members)
                        {
                            columns.RelativeColumn();
                        }
                    });

                    // ヘッダー行
                    table.Header(header =>
                    {
                        // The empty corner cell keeps the member headers above their own columns
                        // and not above the label column.
                        header.Cell().Background(p.Navy).Padding(5).Text(string.Empty).FontColor(Colors.White).FontSize(8.6f);

                        foreach (var m in members)
                        {
                            header.Cell().Background(p.Navy).Padding(4).AlignCenter().Text(m.DisplayName).FontColor(Colors.White).FontSize(8f).SemiBold();
                        }
                    });

                    // 通常行
                    for (int i = 0; i < members.Count; i++)
                    {
                        string rowBack = (i % 2 == 1) ? p.Washi : "#FFFFFF";
                        table.Cell().Background(rowBack).BorderBottom(0.8f).BorderColor(p.Line).Padding(5).Text(members[i].DisplayName).FontSize(9).SemiBold().FontColor(p.Navy);
                        for (int j = 0; j < members.Count; j++)
                        {
                            // A member has no pair with themselves, so the diagonal shows a dash;
                            // the continue skips the lookup, which would find no match and throw
                            // from First.
                            if (i == j)
                            {
                                table.Cell().Background(rowBack).BorderBottom(0.8f).BorderColor(p.Line).Padding(5).AlignCenter().Text("―").FontSize(11).FontColor(p.SubInk);
                                continue;
                            }
                            // Pairs are stored with the lower index first only, so the lookup
                            // accepts either order; cell (2,0) finds the (0,2) pair and shows the
                            // same symbol as cell (0,2).
                            var pair = pairs.First(pr => (pr.IndexA == i && pr.IndexB == j) || (pr.IndexA == j && pr.IndexB == i));
                            table.Cell().Background(rowBack).BorderBottom(0.8f).BorderColor(p.Line).Padding(5).AlignCenter().Text(GradeSymbol(pair.Result.TotalScore)).FontSize(13).Bold().FontColor(p.Navy);
                        }
                    }
                });

                column.Item().PaddingTop(10).Text("※ 評価記号は既存の1対1相性鑑定（対話・恋愛・結婚・仕事・同居の5テーマの総合スコア）の区分をそのまま用いています。優劣ではなく、関わり方の目安としてご覧ください。").FontSize(8.6f).FontColor(p.SubInk);
            });

            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    // ---- ペア別詳細ページ --------------------------------------------------

    private static void AddPairDetailPages(IDocumentContainer container, PdfReportContext ctx, IReadOnlyList<MemberPair> pairs)
    {
        var p = ctx.Palette;
        // Only the first MaxPairDetails pairs in BuildPairs order are printed, and the heading's
        // count is taken from this shortened list.
        var shown = pairs.Take(MaxPairDetails).ToList();

        // All pair blocks go into one page definition; QuestPDF carries the column over as many
        // physical pages as the content needs.
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);

            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "ペア別\u3000相性の詳しい所見", $"{shown.Count}組・本命同士-月命同士-交差の3層評価／テーマ別スコア／ひとこと所見");

                foreach (var pair in shown)
                {
                    // 「途中までしか描画されない」ことを防ぐため、ペアの詳細ブロックを1枠として改ページで切らせない
                    column.Item().PaddingTop(14).ShowEntire().Column(block =>
                    {
                        int total = pair.Result.TotalScore;

                        block.Item().Background(p.Washi).Border(0.8f).BorderColor(p.Line).Padding(8).Row(row =>
                        {
                            row.RelativeItem().Text(pair.A.DisplayName + "\u3000×\u3000" + pair.B.DisplayName).FontSize(12).Bold().FontColor(p.Navy);
                            row.AutoItem().Text($"{GradeSymbol(total)}\u3000総合{total}点").FontSize(12).Bold().FontColor(p.Enji);
                        });

                        block.Item().PaddingTop(5).Text("本命同士\u3000" + pair.Result.HonmeiRelationLabel + "\u3000／\u3000月命同士\u3000" + pair.Result.GetsumeiRelationLabel).FontSize(8.8f).LineHeight(1.5f).FontColor(p.Ink);

                        block.Item().PaddingTop(6).Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                columns.ConstantColumn(64);
                                columns.RelativeColumn();
                            });

                            // Each theme adds two cells to match the two-column definition, in the
                            // order ThemeScores yields them.
                            foreach (var (theme, score) in pair.Result.ThemeScores)
                            {
                                table.Cell().BorderBottom(0.5f).BorderColor(p.Line).Padding(3).Text(theme).FontSize(8.6f).SemiBold();
                                table.Cell().BorderBottom(0.5f).BorderColor(p.Line).Padding(3).Text($"{score}点").FontSize(8.4f).FontColor(p.Navy);
                            }
                        });

                        block.Item().PaddingTop(6).Text("ひとこと\u3000" + pair.Result.Summary).FontSize(8.6f).LineHeight(1.5f).FontColor(p.Ink);
                    });
                }

                // The note compares the full pair count with the cap, so it appears only when some
                // pairs were left out.
                if (pairs.Count > MaxPairDetails)
                {
                    column.Item().PaddingTop(12).Text($"※ 組み合わせが多いため、ペア詳細は{MaxPairDetails}組まで掲載しています。全体のご関係は前ページの相性マトリクスをご覧ください。").FontSize(8.4f).FontColor(p.SubInk);
                }
            });

            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    // ---- 運気カレンダーページ ----------------------------------------------

    private static void AddFortuneTimelinePage(IDocumentContainer container, PdfReportContext ctx, IReadOnlyList<(string Name, IReadOnlyList<AnnualFortuneRow> Rows)> timelines, int currentYear)
    {
        var p = ctx.Palette;
        // The column count comes from the first member's row count, and falls back to
        // TimelineYears when there are no timelines. Every member's Rows must have this same
        // length, because each table row adds one name cell plus one cell per row.
        int years = timelines.Count > 0 ? timelines[0].Rows.Count : TimelineYears;

        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);

            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "家族の運気カレンダー", $"{currentYear}年から{years}年間・誰がいつ頂上運（◎）を迎えるかをまとめて確認できる一覧");

                column.Item().PaddingTop(10).DefaultTextStyle(x => x.LineHeight(1.2f)).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(86);
                        for (int i = 0; i < years; i++)
                        {
                            columns.RelativeColumn();
                        }
                    });

                    table.Header(header =>
                    {
                        header.Cell().Background(p.Navy).Padding(4).Text("お名前").FontColor(Colors.White).FontSize(7.8f).SemiBold();
                        for (int i = 0; i < years; i++)
                        {
                            // Header years count up from currentYear: with twelve columns starting
                            // at year Y, the last column is labelled Y + 11.
                            header.Cell().Background(p.Navy).Padding(3).AlignCenter().Text((currentYear + i).ToString()).FontColor(Colors.White).FontSize(7f);
                        }
                    });

                    for (int r = 0; r < timelines.Count; r++)
                    {
                        string rowBack = (r % 2 == 1) ? p.Washi : "#FFFFFF";
                        table.Cell().Background(rowBack).BorderBottom(0.6f).BorderColor(p.Line).Padding(4).Text(timelines[r].Name).FontSize(8.4f).SemiBold().FontColor(p.Navy);

                        foreach (var row in timelines[r].Rows)
                        {
                            // Symbols are printed as the engine supplies them; only ◎ gets the
                            // Enji colour, and every other symbol uses SubInk.
                            table.Cell().Background(rowBack).BorderBottom(0.6f).BorderColor(p.Line).Padding(3).AlignCenter().Text(row.Symbol).FontSize(9).FontColor(row.Symbol == "◎" ? p.Enji : p.SubInk);
                        }
                    }
                });

                column.Item().PaddingTop(8).Text("※ ◎○△▲×は各年の運気の目安（同会法・9年周期）です。ご家族どうしで重なる年・重ならない年を知り、お互いを労わり合う参考にしてください。").FontSize(8.4f).FontColor(p.SubInk);
            });

            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    // ---- 結びページ --------------------------------------------------------

    private static void AddClosingPage(IDocumentContainer container, PdfReportContext ctx, string familyName)
    {
        var p = ctx.Palette;

        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);

            page.Content().Column(column =>
            {
                // The subtitle is null, so the closing heading shows only its title.
                PdfReportComponents.AddHeading(column, ctx, "結び・ご利用にあたって", null);

                column.Item().PaddingTop(12).Text(familyName + " 様のご家族・親しいご関係にある皆さまが、それぞれの持ち味を知り、日々の関わり方を見つめ直すきっかけになれば幸いです。本書の評価は優劣を示すものではなく、お互いを理解し合うためのヒントとしてご活用ください。").FontSize(10.5f).LineHeight(1.65f);

                column.Item().PaddingTop(18).Text("免責事項").FontSize(11).SemiBold().FontColor(p.Enji);
                // The profile's disclaimer text comes first, then a fixed line about copying,
                // after a line break.
                column.Item().PaddingTop(4).Text(ctx.Profile.Disclaimer + "\n・本書の内容を許可なく複製・転載することはご遠慮ください。").FontSize(9.5f).LineHeight(1.6f);
            });

            PdfReportComponents.AddFooter(page, ctx);
        });
    }
}
