/*
 * Builds nine-star reading reports with QuestPDF. It can either save one PDF to disk or return
 * every page as a PNG byte array for preview. Both entry points check the request, register the
 * bundled Mincho fonts, build a PdfReportContext from the request's profile, trial flag and design
 * theme, and then call BuildDocument, which picks one of five builders by report kind. Standard
 * and lifetime reports build a keyed chapter list that stored layout settings can reorder or hide,
 * and they may insert a custom page before the closing page; the other three kinds use a fixed
 * page order. Page methods take rows from SummaryLines by group name and charts from ChartSvgs by
 * fixed index, and skip a page when its chart is absent.
 */
using FortuneKit.Application.Operations;
using FortuneKit.Pdf;
using KyuseiPro.Application.Operations;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace KyuseiPro.Pdf;

/// <summary>
/// QuestPDF実装の九星気学PDF書き出し。
/// 鑑定書5種（標準版・要約版・一生鑑定書・相性鑑定書・方位鑑定書）と、ページ画像のプレビューに対応する。
/// 本文は明朝体。デザインは<see cref="FortuneKit.Pdf.PdfReportComponents"/>の共通部品に委譲する。
/// </summary>
public sealed class KyuseiPdfReportExporter : IReadingReportExporter, IReadingReportPreviewer
{
    /// <summary>
    /// The layout store is optional. When it is null, LoadLayoutSettings yields null, every chapter
    /// keeps its built-in order and no custom chapter page is added.
    /// </summary>
    public KyuseiPdfReportExporter(IReportLayoutStore? layoutStore = null)
    {
        _layoutStore = layoutStore;
    }

    /// <summary>
    /// All the work runs synchronously and a completed Task is returned, so awaiting it does not
    /// free the calling thread while the PDF is generated.
    /// </summary>
    public Task<ReportExportResultDto> ExportAsync(ReportExportRequest request, CancellationToken cancellationToken = default)
    {
        // Both checks run before any directory is created, so a rejected request leaves nothing on
        // disk.
        if (string.IsNullOrWhiteSpace(request.CustomerName))
        {
            throw new ArgumentException("Customer name is required.", nameof(request));
        }

        if (string.IsNullOrWhiteSpace(request.OutputDirectory))
        {
            throw new ArgumentException("Output directory is required.", nameof(request));
        }

        // Cancellation is checked only here. Once the directory and document work start, the token
        // is not consulted again.
        cancellationToken.ThrowIfCancellationRequested();

        // CreateDirectory also creates missing parent folders and does nothing when the folder
        // already exists.
        Directory.CreateDirectory(request.OutputDirectory);

        // The default branch covers Standard and any other value, the same as the default branch
        // in BuildDocument, so the file label always matches the report that is built.
        string tag = request.Kind switch
        {
            ReportExportKind.Summary => "要約版鑑定書",
            ReportExportKind.Lifetime => "一生鑑定書",
            ReportExportKind.Compatibility => "相性鑑定書",
            ReportExportKind.Houi => "方位鑑定書",
            _ => "標準版鑑定書",
        };
        // The whole composed name, including the customer name, the second-resolution timestamp
        // and the tag, goes through MakeSafeFileName. Two exports for the same customer and kind
        // within the same second therefore target the same path.
        string fileName = PdfReportComponents.MakeSafeFileName($"{request.CustomerName}_{DateTime.Now:yyyyMMdd_HHmmss}_{tag}.pdf");
        string outputPath = Path.Combine(request.OutputDirectory, fileName);

        // 日本語フォントの事前登録
        PdfFonts.EnsureRegistered(FontName, Path.Combine(AppContext.BaseDirectory, "resources", "fonts"), BundledFontFiles);

        // A null Profile falls back to KyuseiBranding.DefaultProfile, and the theme id is resolved
        // to a palette here. RenderPagesAsync builds an identical context, so the two must be
        // changed together or the preview will stop matching the PDF.
        var ctx = new PdfReportContext(
            request.Profile ?? KyuseiBranding.DefaultProfile,
            request.IsTrial,
            FontName,
            KyuseiPremiumDesignThemes.Resolve(request.DesignThemeId),
            TrialRibbon: "体験版　SAMPLE",
            TrialTextPrefix: "【体験版・SAMPLE】 ");

        // Layout settings are read from the store on every export, so edits to chapter order or
        // the custom chapter apply to the next export without rebuilding this object.
        Document document = BuildDocument(request, ctx, LoadLayoutSettings());
        // GeneratePdf writes straight to outputPath and replaces any file of the same name.
        document.GeneratePdf(outputPath);

        // The size is read back from the written file instead of being tracked during generation.
        long size = new FileInfo(outputPath).Length;
        // The completion time is taken again here, so it can differ from the timestamp embedded in
        // the file name.
        return Task.FromResult(new ReportExportResultDto(outputPath, size, DateTimeOffset.Now, $"{tag}（PDF）を作成しました。"));
    }

    private ReportLayoutSettings? LoadLayoutSettings() => _layoutStore?.Load();

    /// <summary>
    /// 各章の表示・非表示・並び順（<see cref="ReportLayoutSettings"/>）を章の一覧へ反映する。
    /// 設定の順に有効な章を並べ、設定にない章は元の順のまま末尾へ追加する。
    /// 無効化された章は出力せず、現行の章構成にないキーや重複キーは無視する。
    /// </summary>
    private static List<ChapterDescriptor> ApplyChapterLayout(List<ChapterDescriptor> all, IReadOnlyList<ReportChapterSetting>? settings)
    {
        // With no settings, the same list instance is returned unchanged, which keeps the built-in
        // chapter order.
        if (settings is null || settings.Count == 0)
        {
            return all;
        }

        // ToDictionary throws on duplicate keys, so every descriptor passed in must have a
        // distinct Key.
        var byKey = all.ToDictionary(d => d.Key);
        // seen collects every key the settings mention, enabled or not. A disabled chapter
        // therefore cannot reappear in the tail pass below.
        var seen = new HashSet<string>();
        var ordered = new List<ChapterDescriptor>();

        foreach (ReportChapterSetting setting in settings)
        {
            // When a key appears more than once, the first setting wins and later ones are ignored
            // even if their Enabled flag differs.
            if (!seen.Add(setting.Key))
            {
                continue;
            }

            // A disabled key has already been marked as seen by the Add above, which is what keeps
            // it out of the output.
            if (!setting.Enabled)
            {
                continue;
            }

            // A key with no matching descriptor is still marked as seen but adds nothing. Stale
            // settings are harmless this way.
            if (byKey.TryGetValue(setting.Key, out ChapterDescriptor? descriptor))
            {
                ordered.Add(descriptor);
            }
        }

        // Chapters the settings never mention keep their original relative order at the end. For
        // example, with all = [A,B,C,D] and settings [C on, A off, X on, C off], the first pass
        // gives [C], seen becomes {C,A,X}, and this pass appends B and D, so the result is
        // [C,B,D].
        foreach (ChapterDescriptor descriptor in all)
        {
            if (seen.Add(descriptor.Key))
            {
                ordered.Add(descriptor);
            }
        }

        return ordered;
    }

    /// <summary>
    /// 所見ミニコーナー（<see cref="ReportLayoutSettings.CustomChapterTitle"/> / <see cref="ReportLayoutSettings.CustomChapterBody"/>）が両方記入されている場合のみ、
    /// 締めくくりページの直前へ単章ページを1枚挿入する（<see cref="AddCustomChapterPage"/>）。
    /// </summary>
    private static void AppendCustomChapterIfPresent(IDocumentContainer container, PdfReportContext ctx, ReportLayoutSettings? layoutSettings)
    {
        // Without settings no custom page is added, which is always the case when no store was
        // supplied.
        if (layoutSettings is null)
        {
            return;
        }

        // Null fields count as empty and surrounding whitespace is trimmed, so a whitespace-only
        // title or body counts as missing.
        string title = (layoutSettings.CustomChapterTitle ?? "").Trim();
        string body = (layoutSettings.CustomChapterBody ?? "").Trim();
        if (title.Length == 0 || body.Length == 0)
        {
            return;
        }

        // The trimmed title and body are passed on, so the page never starts or ends with stray
        // blank lines.
        AddCustomChapterPage(container, ctx, title, body);
    }

    /// <summary>
    /// Only the standard and lifetime builders receive layout settings. Summary, direction and
    /// compatibility reports ignore chapter order, visibility and the custom chapter.
    /// </summary>
    private static Document BuildDocument(ReportExportRequest request, PdfReportContext ctx, ReportLayoutSettings? layoutSettings) => request.Kind switch
    {
        ReportExportKind.Summary => BuildSummary(request, ctx),
        ReportExportKind.Houi => BuildHoui(request, ctx),
        ReportExportKind.Compatibility => BuildCompatibility(request, ctx),
        ReportExportKind.Lifetime => BuildLifetime(request, ctx, layoutSettings),
        _ => BuildStandard(request, ctx, layoutSettings),
    };

    private static Document BuildStandard(ReportExportRequest request, PdfReportContext ctx, ReportLayoutSettings? layoutSettings)
    {
        // The descriptors are only built here; nothing is drawn until Document.Create invokes its
        // lambda and each Render runs.
        List<ChapterDescriptor> all = BuildStandardChapterDescriptors(request, ctx);
        // Standard reports read StandardChapters, which is kept separate from the lifetime layout.
        List<ChapterDescriptor> ordered = ApplyChapterLayout(all, layoutSettings?.StandardChapters);

        return Document.Create(container =>
        {
            // The cover is added outside the chapter list, so layout settings can neither hide it
            // nor move it.
            AddCoverPage(container, request, ctx, "標準版\u3000総合鑑定");
            foreach (ChapterDescriptor chapter in ordered)
            {
                chapter.Render(container);
            }

            // The custom page always follows the configured chapters and comes directly before the
            // closing page, which is always last.
            AppendCustomChapterIfPresent(container, ctx, layoutSettings);
            PdfReportComponents.AddClosingPage(container, ctx, request.ReadingText, SummaryHeading);
        });
    }

    /// <summary>
    /// Each descriptor's lambda captures request and ctx, so a descriptor list belongs to a single
    /// export. The keys are what stored settings refer to: renaming one makes saved entries for it
    /// ignored and puts the chapter back at the tail in default order.
    /// </summary>
    private static List<ChapterDescriptor> BuildStandardChapterDescriptors(ReportExportRequest request, PdfReportContext ctx)
    {
        var lines = request.SummaryLines;

        return new List<ChapterDescriptor>
        {
            new("basic-info", c => AddBasicInfoPage(c, request, ctx)),
            new("sanmei-keisha", c => PdfReportComponents.AddGroupTablePage(c, ctx, "基本三星と傾斜", "本命星・月命星・日命星と傾斜宮", lines, new[] { "基本三星", "本命", "月命", "日命", "傾斜" })),
            new("domain-reading", c => AddDomainReadingPage(c, request, ctx)),
            new("chart", c => AddChartPage(c, request, ctx, "年盤・月盤の方位盤", 0, 1)),
            new("fortune-graph", c => AddFortuneGraphPage(c, request, ctx)),
            new("life-cycle-chart", c => AddLifeCycleChartPage(c, request, ctx)),
            new("narrative", c => PdfReportComponents.AddReadingNarrativePages(c, ctx, request.ReadingText, "鑑定本文", "本命星・月命星・傾斜が物語る、性質と運気のすべて", null)),
            new("kippou-kyouhoui", c => PdfReportComponents.AddGroupTablePage(c, ctx, "吉方位・凶方位", "最大吉方・吉方と五黄殺・暗剣殺などの凶方位", lines, new[] { "吉方", "凶方", "方位", "殺" })),
            new("doukai-full-guide", c => AddDoukaiFullGuidePage(c, request, ctx)),
            new("satsu-full-guide", c => AddSatsuFullGuidePage(c, request, ctx)),
        };
    }

    /// <summary>
    /// Same assembly as BuildStandard, but it reads LifetimeChapters and uses a longer chapter
    /// list.
    /// </summary>
    private static Document BuildLifetime(ReportExportRequest request, PdfReportContext ctx, ReportLayoutSettings? layoutSettings)
    {
        List<ChapterDescriptor> all = BuildLifetimeChapterDescriptors(request, ctx);
        List<ChapterDescriptor> ordered = ApplyChapterLayout(all, layoutSettings?.LifetimeChapters);

        return Document.Create(container =>
        {
            AddCoverPage(container, request, ctx, "一生鑑定書\u3000生涯9年サイクル全展開");
            foreach (ChapterDescriptor chapter in ordered)
            {
                chapter.Render(container);
            }

            AppendCustomChapterIfPresent(container, ctx, layoutSettings);
            PdfReportComponents.AddClosingPage(container, ctx, request.ReadingText, SummaryHeading);
        });
    }

    /// <summary>
    /// 一生鑑定書の章構成。標準版の全章に、一生鑑定書専用の章を続ける。
    /// </summary>
    private static List<ChapterDescriptor> BuildLifetimeChapterDescriptors(ReportExportRequest request, PdfReportContext ctx)
    {
        // It starts from a fresh standard list, so every standard key is also valid in
        // LifetimeChapters. The lifetime-only chapters are appended after it and follow the
        // standard chapters by default.
        List<ChapterDescriptor> chapters = BuildStandardChapterDescriptors(request, ctx);
        chapters.Add(new("lifetime-overview", c => AddLifetimeOverviewPage(c, request, ctx)));
        chapters.Add(new("doukai-guide", c => AddDoukaiGuidePage(c, request, ctx)));
        chapters.Add(new("age-blocks", c => AddAgeBlocksPages(c, request, ctx)));
        chapters.Add(new("keisha-lifetime-theme", c => AddKeishaLifetimeThemePage(c, request, ctx)));
        chapters.Add(new("kippou-lifetime-guide", c => AddKippouLifetimeGuidePage(c, request, ctx)));
        // This chapter emits only the deep-dive groups that actually have rows and adds no page
        // when none do.
        chapters.Add(new("premium-deep-dive", c => AddLifetimePremiumDeepDivePages(c, request, ctx)));
        return chapters;
    }

    /// <summary>
    /// The summary report has a fixed order, and it ignores both chapter layout and the custom
    /// chapter.
    /// </summary>
    private static Document BuildSummary(ReportExportRequest request, PdfReportContext ctx)
    {
        var lines = request.SummaryLines;

        return Document.Create(container =>
        {
            AddCoverPage(container, request, ctx, "要約版\u3000鑑定書");
            PdfReportComponents.AddGroupTablePage(container, ctx, "基本三星と吉方位の要点", "本命星・月命星・傾斜と最大吉方", lines, new[] { "基本三星", "本命", "月命", "日命", "傾斜", "吉方", "凶方" });
            // Deep-dive sections are removed from the narrative here, and only the listed headings
            // are passed to the narrative component.
            PdfReportComponents.AddReadingNarrativePages(container, ctx, ExcludeDeepDiveSections(request.ReadingText), "本質と活かし方", "あなたの軸となる性質と開運の指針", new[] { "総合所見", "本命", "月命", "傾斜", "性格", "開運", "吉方位の活かし方" });
            // The closing page gets the unfiltered ReadingText, not the text used for the
            // narrative.
            PdfReportComponents.AddClosingPage(container, ctx, request.ReadingText, SummaryHeading);
        });
    }

    /// <summary>
    /// The direction report has a fixed order. Pages whose charts are missing from ChartSvgs are
    /// skipped, so the page count depends on how many SVGs the caller supplies.
    /// </summary>
    private static Document BuildHoui(ReportExportRequest request, PdfReportContext ctx)
    {
        var lines = request.SummaryLines;

        return Document.Create(container =>
        {
            AddCoverPage(container, request, ctx, "方位鑑定書");
            AddBasicInfoPage(container, request, ctx);
            AddChartPage(container, request, ctx, "年盤・月盤の方位盤", 0, 1);
            AddDayChartPage(container, request, ctx);
            PdfReportComponents.AddGroupTablePage(container, ctx, "個人の方位判定（8方位）", "方位ごとの吉凶・殺・記号", lines, new[] { "方位判定", "方位", "吉方", "凶方", "殺" });
            AddKichihouCalendarPage(container, request, ctx);
            PdfReportComponents.AddReadingNarrativePages(container, ctx, ExcludeDeepDiveSections(request.ReadingText), "祐気取りの読み解き", "吉方位を暮らしに活かす祐気取りの指針", new[] { "吉方", "祐気取り", "方位の活かし方", "引越", "開運" });
            PdfReportComponents.AddClosingPage(container, ctx, request.ReadingText, SummaryHeading);
        });
    }

    private static Document BuildCompatibility(ReportExportRequest request, PdfReportContext ctx)
    {
        var lines = request.SummaryLines;

        return Document.Create(container =>
        {
            AddCoverPage(container, request, ctx, "相性鑑定書");
            PdfReportComponents.AddGroupTablePage(container, ctx, "二人の基本三星", "それぞれの本命星・月命星と五行の関係", lines, new[] { "基本三星", "本命", "月命", "相性", "五行" });
            AddCompatibilityChartPage(container, request, ctx);
            // The compatibility narrative gets the full reading text, with no deep-dive filtering.
            PdfReportComponents.AddReadingNarrativePages(container, ctx, request.ReadingText, "相性の読み解き", "二つの本命星が織りなす関係性の傾向", new[] { "総合所見", "相性", "本命", "月命", "恋愛", "結婚", "仕事", "同居", "つきあい方" });
            // Compatibility is the only kind whose closing page uses a different summary heading.
            PdfReportComponents.AddClosingPage(container, ctx, request.ReadingText, CompatibilitySummaryHeading);
        });
    }

    /// <summary>
    /// The family name under which the bundled files are registered and which the context uses for
    /// all text. Both uses must refer to this one constant.
    /// </summary>
    private const string FontName = "KyuseiMincho";
    private const bool IsPremiumBuild = true;
    private readonly IReportLayoutStore? _layoutStore;
    private const string SummaryHeading = "総論";
    private const string CompatibilitySummaryHeading = "相性鑑定の総論";
    /// <summary>
    /// File names looked up in resources/fonts under the application base directory.
    /// </summary>
    private static readonly string[] BundledFontFiles = ["ShipporiMincho-Medium.ttf", "ShipporiMincho-SemiBold.ttf", "ShipporiMincho-Bold.ttf"];

    /// <summary>
    /// 鑑定本文から、見出しに「深読み」を含むセクションを除いた本文を返す。
    /// </summary>
    public static string ExcludeDeepDiveSections(string readingText)
    {
        // Null or blank input is returned as it is, so null stays null.
        if (string.IsNullOrWhiteSpace(readingText))
        {
            return readingText;
        }

        // SplitReadingTextOrdered yields heading and body pairs in document order. Any heading
        // that contains 深読み is dropped by an ordinal, case-sensitive match.
        var sections = PdfReportComponents.SplitReadingTextOrdered(readingText)
            .Where(s => !s.Heading.Contains("深読み", StringComparison.Ordinal));
        // The kept sections are rebuilt as 【heading】, a newline and the body, joined by blank
        // lines. For example, the pairs (総合所見, A), (本命星深読み, B) and (開運, C) become
        // "【総合所見】\nA\n\n【開運】\nC".
        return string.Join("\n\n", sections.Select(s => $"【{s.Heading}】\n{s.Body}"));
    }

    // ================================================================
    // プレビュー用: 帳票デザインは共有したまま、ページ単位のPNG配列を返す
    // ================================================================
    public Task<IReadOnlyList<byte[]>> RenderPagesAsync(ReportExportRequest request, CancellationToken cancellationToken = default)
    {
        // Only the customer name is required, because a preview writes no file and needs no output
        // directory.
        if (string.IsNullOrWhiteSpace(request.CustomerName))
        {
            throw new ArgumentException("Customer name is required.", nameof(request));
        }

        // As in ExportAsync, cancellation is checked once before rendering starts and not again
        // during it.
        cancellationToken.ThrowIfCancellationRequested();

        PdfFonts.EnsureRegistered(FontName, Path.Combine(AppContext.BaseDirectory, "resources", "fonts"), BundledFontFiles);

        // This must stay identical to the context in ExportAsync so the preview shows the same
        // theme, profile and trial marking as the exported PDF.
        var ctx = new PdfReportContext(
            request.Profile ?? KyuseiBranding.DefaultProfile,
            request.IsTrial,
            FontName,
            KyuseiPremiumDesignThemes.Resolve(request.DesignThemeId),
            TrialRibbon: "体験版　SAMPLE",
            TrialTextPrefix: "【体験版・SAMPLE】 ");

        // Pages are rasterised at 150 DPI as PNG, so the image size follows the page size QuestPDF
        // lays out.
        var settings = new ImageGenerationSettings
        {
            RasterDpi = 150,
            ImageFormat = ImageFormat.Png,
            ImageCompressionQuality = ImageCompressionQuality.High
        };
        // ToList renders every page up front. The list holds one PNG byte array per page in
        // document order, including the cover and closing pages.
        IReadOnlyList<byte[]> pages = BuildDocument(request, ctx, LoadLayoutSettings()).GenerateImages(settings).ToList();
        return Task.FromResult(pages);
    }

    // ================================================================
    // 表紙・基本情報
    // ================================================================
    private static void AddCoverPage(IDocumentContainer container, ReportExportRequest request, PdfReportContext ctx, string typeLabel)
    {
        // Only the type label changes between report kinds; the main title, subtitle, centre mark
        // and disclaimer are the same on every cover.
        PdfReportComponents.AddClassicCoverPage(container, ctx, request.CustomerName, request.Theme, request.RuleSetName, new(
            MainTitle: "九\u3000星\u3000気\u3000学\u3000鑑\u3000定\u3000書",
            SubTitle: "―\u3000本命星と傾斜が照らす、性質と運気の流れ\u3000―",
            CenterMark: "九",
            TypeLabel: typeLabel,
            Disclaimer: "本書は九星気学に基づく鑑定の参考資料です。"));
    }

    private static void AddBasicInfoPage(IDocumentContainer container, ReportExportRequest request, PdfReportContext ctx)
    {
        var p = ctx.Palette;

        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "基本情報と計算条件");

                // A fixed 120pt label column and a value column that takes the remaining width.
                column.Item().PaddingTop(14).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(120);
                        columns.RelativeColumn();
                    });

                    PdfReportComponents.AddKeyValueRow(table, ctx, "お名前", request.CustomerName + " 様");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "鑑定テーマ", request.Theme);
                    PdfReportComponents.AddKeyValueRow(table, ctx, "使用流派", request.RuleSetName);
                    // The row for the solar-term basis appears only when the request supplies a
                    // non-blank value.
                    if (!string.IsNullOrWhiteSpace(request.BirthOldCalendar))
                    {
                        PdfReportComponents.AddKeyValueRow(table, ctx, "節入りの基準", request.BirthOldCalendar);
                    }

                    PdfReportComponents.AddKeyValueRow(table, ctx, "暦の基準", "立春・節入りの正確なJST時刻で節年・節月を確定（後天定位・同会法）");
                    // The creation date is taken when the page is rendered, so a preview and a
                    // later export of the same request can show different dates.
                    PdfReportComponents.AddKeyValueRow(table, ctx, "作成日", DateTime.Now.ToString("yyyy年M月d日"));
                });

                // This explanatory paragraph is fixed text and does not depend on the request.
                column.Item().PaddingTop(20).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(12).Text(
                    "九星気学は、生年月日から本命星・月命星を求め、傾斜（誕生月の巡座による内面・潜在性格）と同会法（年盤・月盤・日盤の回座宮による運勢の巡り）を軸に、性質と運気の流れ、そして吉方位・凶方位を読み解く東洋の運命学です。本命星・月命星の境界は立春・節入りで判定し、本書では上記の流派設定で計算しています。")
                    .FontSize(10.5f).LineHeight(1.5f);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// プレミアム深読み（本命星・同会・年齢期・傾斜）を、行のあるグループごとに1ページずつ描画する。
    /// </summary>
    private static void AddLifetimePremiumDeepDivePages(IDocumentContainer container, ReportExportRequest request, PdfReportContext ctx)
    {
        // The four groups are emitted in this fixed order, one page per group that has rows.
        var lines = request.SummaryLines;
        var p = ctx.Palette;
        var groups = new[] { "本命星深読み", "同会深読み", "年齢期深読み", "傾斜深読み" };

        for (int gi = 0; gi < groups.Length; gi++)
        {
            string groupName = groups[gi];
            // Rows are matched by exact group name. Rows that belong to none of the four groups
            // are never shown here.
            var rows = lines.Where(l => l.Group == groupName).ToList();
            if (rows.Count == 0)
            {
                // Empty groups get no page at all, so this chapter can add anywhere from zero to
                // four pages.
                continue;
            }

            container.Page(page =>
            {
                PdfReportComponents.ConfigurePage(page, ctx);
                page.Content().Column(column =>
                {
                    PdfReportComponents.AddHeading(column, ctx, groupName, "プロプレミアム限定の深読み解説（解説文庫）");
                    foreach (var row in rows)
                    {
                        // Each row's Value is drawn as a bold sub-heading and its Note as the body
                        // text below it.
                        column.Item().PaddingTop(14).Text(row.Value).FontSize(10.5f).SemiBold().FontColor(p.Navy);
                        column.Item().PaddingTop(4).Text(row.Note).FontSize(9.6f).LineHeight(1.62f).FontColor(p.Ink);
                    }
                });
                PdfReportComponents.AddFooter(page, ctx);
            });
        }
    }

    /// <summary>
    /// 所見ミニコーナーの単章ページ。本文は改行ごとに段落として描画する。
    /// </summary>
    private static void AddCustomChapterPage(IDocumentContainer container, PdfReportContext ctx, string title, string body)
    {
        var p = ctx.Palette;

        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, title, "鑑定士からのメッセージ");

                // CRLF is normalised to LF before splitting. Empty lines are dropped and each
                // paragraph is trimmed, so blank lines in the body never turn into extra gaps.
                string[] paragraphs = body.Replace("\r\n", "\n").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (paragraphs.Length == 0)
                {
                    column.Item().PaddingTop(14).Text(body).FontSize(10.2f).LineHeight(1.62f).FontColor(p.Ink);
                    return;
                }

                foreach (string paragraph in paragraphs)
                {
                    column.Item().PaddingTop(14).Text(paragraph).FontSize(10.2f).LineHeight(1.62f).FontColor(p.Ink);
                }
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// 一生の見取り図章（生涯の骨格の一覧と、現在の年盤）。
    /// </summary>
    private static void AddLifetimeOverviewPage(IDocumentContainer container, ReportExportRequest request, PdfReportContext ctx)
    {
        // Only rows in the 一生の見取り図 group are listed. With none, the table is drawn without rows
        // under the heading.
        var rows = request.SummaryLines.Where(l => l.Group == "一生の見取り図").ToList();
        var p = ctx.Palette;

        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "一生の見取り図", "本命星・月命星・傾斜・最大吉方から読む、生涯の骨格");

                column.Item().PaddingTop(10).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(120);
                        columns.RelativeColumn();
                    });
                    foreach (var row in rows)
                    {
                        // A non-empty Note is appended in full-width parentheses; for example,
                        // Value 一白水星 and Note 本命星 become 一白水星（本命星）. Note is read without a null
                        // check.
                        PdfReportComponents.AddKeyValueRow(table, ctx, row.Label, row.Note.Length > 0 ? $"{row.Value}（{row.Note}）" : row.Value);
                    }
                });

                var svgs = request.ChartSvgs;
                // The null-conditional comparison is false for a null list, so the year chart
                // block appears only when at least one SVG exists. The first SVG is labelled as
                // the current year chart and drawn 300pt wide.
                if (svgs?.Count > 0)
                {
                    column.Item().PaddingTop(18).Text("年盤（現在）").FontSize(11).SemiBold().FontColor(p.Navy);
                    column.Item().PaddingTop(4).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(8).AlignCenter().Width(300).Svg(svgs[0]);
                }

                column.Item().PaddingTop(14).Text("九星気学では、本命星・月命星・傾斜宮という生まれ持った骨格の上に、同会法（9年周期）で毎年めぐる運気の波を重ねて読みます。以降の章では、この9年周期を生涯0〜100歳にわたって展開します。").FontSize(9.6f).LineHeight(1.60f).FontColor(p.Ink);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// 9年サイクルの読み方章（同会9パターンの解説と、八方塞がりの心得）。
    /// </summary>
    private static void AddDoukaiGuidePage(IDocumentContainer container, ReportExportRequest request, PdfReportContext ctx)
    {
        // Reads the 9年サイクルの読み方 group. AddDoukaiFullGuidePage uses the same layout with a different
        // group.
        var rows = request.SummaryLines.Where(l => l.Group == "9年サイクルの読み方").ToList();
        var p = ctx.Palette;

        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "9年サイクルの読み方", "本命星が9年かけて巡る、同会9パターンの解説");

                // The 八方塞がりの心得 row is left out of the main list and always drawn last in its own
                // box, wherever it sits among the rows.
                foreach (var row in rows.Where(r => r.Label != "八方塞がりの心得"))
                {
                    (string heading, string? suffix) = SplitDoukaiLabel(row.Label);
                    column.Item().PaddingTop(12).Row(r =>
                    {
                        r.ConstantItem(180).Text(heading).FontSize(10).FontColor(p.SubInk);
                        r.RelativeItem().Text(row.Value).FontSize(13).SemiBold().FontColor(p.Navy);
                    });
                    string note = suffix is null ? row.Note : suffix + "\u3000" + row.Note;
                    column.Item().PaddingTop(3).Text(note).FontSize(9.5f).LineHeight(1.6f).FontColor(p.Ink);
                }

                // Only the first row with that label is drawn; any later duplicates are dropped.
                var happouFusagariRow = rows.FirstOrDefault(r => r.Label == "八方塞がりの心得");
                if (happouFusagariRow is not null)
                {
                    column.Item().PaddingTop(16).Text("八方塞がりの心得").FontSize(11).SemiBold().FontColor(p.Navy);
                    column.Item().PaddingTop(4).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(10).Text(happouFusagariRow.Note).FontSize(9.6f).LineHeight(1.6f).FontColor(p.Ink);
                }
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// 同会ラベルを、全角括弧の手前の見出しと括弧以降の補足に分ける。括弧が無ければ補足はnull。
    /// </summary>
    public static (string Heading, string? Suffix) SplitDoukaiLabel(string label)
    {
        // Only the first full-width parenthesis counts. The suffix keeps the parenthesis itself,
        // and only the heading is trimmed. For example, 離宮同会 （頂点） gives (離宮同会, （頂点）). A label that
        // starts with the parenthesis gives an empty heading.
        int index = label.IndexOf('（');
        if (index >= 0)
        {
            return (label.Substring(0, index).TrimEnd(), label.Substring(index));
        }

        return (label, null);
    }

    private static string StripAgeBlockPrefix(string label)
    {
        // The label is split at the first full-width vertical bar, and everything after it is
        // returned. For example, 青年期｜23 gives 23. A label without the bar is returned whole.
        int index = label.IndexOf('｜');
        if (index < 0)
        {
            return label;
        }

        return label.Substring(index + 1);
    }

    /// <summary>
    /// 年齢期ブロックごとに、期のまとめ読みと各年の年表を1ページずつ描画する。
    /// </summary>
    private static void AddAgeBlocksPages(IDocumentContainer container, ReportExportRequest request, PdfReportContext ctx)
    {
        var p = ctx.Palette;
        // Each summary row defines one age block and one page, in summary order. Timeline rows are
        // attached to blocks by label prefix alone.
        var summaries = request.SummaryLines.Where(l => l.Group == "年齢期まとめ").ToList();
        // A timeline row whose prefix matches no summary label is never printed.
        var yearRows = request.SummaryLines.Where(l => l.Group == "年齢期年表").ToList();

        foreach (var summary in summaries)
        {
            string blockLabel = summary.Label;
            // The separator is part of the prefix, so a block named 青年期 does not also pick up rows
            // for a block such as 青年期後半.
            string prefix = blockLabel + "｜";
            var rowsForBlock = yearRows.Where(r => r.Label.StartsWith(prefix, StringComparison.Ordinal)).ToList();

            container.Page(page =>
            {
                PdfReportComponents.ConfigurePage(page, ctx);
                page.Content().Column(column =>
                {
                    // The summary's Value is shown as the target span under the block heading, and
                    // its Note becomes the block reading below.
                    PdfReportComponents.AddHeading(column, ctx, "年齢期ブロック　" + blockLabel, "対象 " + summary.Value);
                    column.Item().PaddingTop(10).Text("期のまとめ読み").FontSize(11).SemiBold().FontColor(p.Navy);
                    column.Item().PaddingTop(4).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(10).Text(summary.Note).FontSize(9.6f).LineHeight(1.62f).FontColor(p.Ink);

                    // A block with no matching timeline rows still gets its page, with only the
                    // block reading and the closing note.
                    if (rowsForBlock.Count > 0)
                    {
                        column.Item().PaddingTop(16).Text("各年の年表").FontSize(11).SemiBold().FontColor(p.Navy);
                        column.Item().PaddingTop(5).Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                // The age column is a fixed 40pt. The two other columns share the
                                // remaining width in a 2:1 ratio.
                                columns.ConstantColumn(40);
                                columns.RelativeColumn(2);
                                columns.RelativeColumn(1);
                            });

                            // A QuestPDF table header is repeated on each page when a long
                            // timeline table flows past one page.
                            table.Header(header =>
                            {
                                foreach (string h in new[] { "年齢", "年盤・同会・フェーズ", "万人共通の凶方位" })
                                {
                                    header.Cell().Background(p.Navy).Padding(4).Text(h).FontSize(8.6f).SemiBold().FontColor(Colors.White);
                                }
                            });

                            for (int i = 0; i < rowsForBlock.Count; i++)
                            {
                                var item = rowsForBlock[i];
                                string age = StripAgeBlockPrefix(item.Label);
                                // Rows are striped: odd indexes use the palette's washi colour and
                                // even indexes plain white, starting from white.
                                string rowBg = i % 2 == 1 ? p.Washi : "#FFFFFF";

                                // The 歳 suffix is appended to whatever follows the separator, so
                                // the label must carry only the age number there.
                                table.Cell().Background(rowBg).BorderBottom(0.7f).BorderColor(p.Line).Padding(4).Text(age + "歳").FontSize(8.6f);
                                table.Cell().Background(rowBg).BorderBottom(0.7f).BorderColor(p.Line).Padding(4).Text(item.Value).FontSize(8.6f).FontColor(p.Navy);
                                table.Cell().Background(rowBg).BorderBottom(0.7f).BorderColor(p.Line).Padding(4).Text(item.Note).FontSize(8f).FontColor(p.SubInk);
                            }
                        });
                    }

                    column.Item().PaddingTop(12).Text("※ 五黄殺・暗剣殺・歳破は万人共通の凶方位です。本命殺・月命殺など個人別の凶方位は「方位鑑定書」でご確認ください。運気の高低（最も高まる年・底にあたる年）は同会法の通説に基づく本ソフト独自の指標です。").FontSize(9).FontColor(p.Navy);
                });
                PdfReportComponents.AddFooter(page, ctx);
            });
        }
    }

    /// <summary>
    /// 傾斜と生涯テーマ章（傾斜宮が示す、生涯を通じた内面のテーマ）。
    /// </summary>
    private static void AddKeishaLifetimeThemePage(IDocumentContainer container, ReportExportRequest request, PdfReportContext ctx)
    {
        // Only the first row of the group is used. Without one, the page keeps its heading but has
        // no body.
        var row = request.SummaryLines.FirstOrDefault(l => l.Group == "傾斜と生涯テーマ");
        var p = ctx.Palette;

        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "傾斜と生涯テーマ", "傾斜宮が示す、生涯を通じた内面のテーマ");
                if (row is not null)
                {
                    // The row's Label is the title and its Note the body; its Value is not shown
                    // on this page.
                    column.Item().PaddingTop(10).Text(row.Label).FontSize(12).SemiBold().FontColor(p.Navy);
                    column.Item().PaddingTop(6).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(12).Text(row.Note).FontSize(10.2f).LineHeight(1.62f).FontColor(p.Ink);
                }
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// 吉方位の生涯活用指針章（最大吉方・吉方の生涯にわたる活かし方と、
    /// 祐気取り・お水取り・引っ越しの実践法）。
    /// </summary>
    private static void AddKippouLifetimeGuidePage(IDocumentContainer container, ReportExportRequest request, PdfReportContext ctx)
    {
        // Each row is drawn with Label beside Value and then Note below, in the order the rows
        // arrive.
        var rows = request.SummaryLines.Where(l => l.Group == "吉方位の生涯活用指針").ToList();
        var p = ctx.Palette;

        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "吉方位の生涯活用指針", "最大吉方・吉方の生涯にわたる活かし方と、祐気取り・お水取り・引っ越しの実践法");

                foreach (var row in rows)
                {
                    column.Item().PaddingTop(12).Row(r =>
                    {
                        r.ConstantItem(150).Text(row.Label).FontSize(9.8f).FontColor(p.SubInk);
                        r.RelativeItem().Text(row.Value).FontSize(10.5f).SemiBold().FontColor(p.Navy);
                    });
                    column.Item().PaddingTop(4).Text(row.Note).FontSize(9.6f).LineHeight(1.62f).FontColor(p.Ink);
                }
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    // ================================================================
    // 星図ページ（年盤・月盤・日盤）と図版
    // ================================================================

    private static void AddChartPage(IDocumentContainer container, ReportExportRequest request, PdfReportContext ctx, string heading, int firstIndex, int secondIndex)
    {
        var svgs = request.ChartSvgs;
        // The first index must exist or the whole page is skipped; the second chart is optional.
        // The standard and direction reports pass 0 for the year chart and 1 for the month chart.
        if (svgs is null || svgs.Count <= 0 || svgs.Count <= firstIndex)
        {
            return;
        }

        var p = ctx.Palette;

        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, heading, "後天定位を基準とした年盤・月盤の方位盤（上＝南 下＝北 左＝東 右＝西）");

                column.Item().Row(row =>
                {
                    row.RelativeItem().Column(col =>
                    {
                        col.Item().Text("年盤").FontSize(11).SemiBold().FontColor(p.Navy);
                        col.Item().PaddingTop(4).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(8).Svg(svgs[firstIndex]);
                    });

                    // When only the first chart exists it is the sole relative item and fills the
                    // full row width.
                    if (svgs.Count > secondIndex)
                    {
                        // The 12pt gap is added only when a second chart follows.
                        row.ConstantItem(12);
                        row.RelativeItem().Column(col =>
                        {
                            col.Item().Text("月盤").FontSize(11).SemiBold().FontColor(p.Navy);
                            col.Item().PaddingTop(4).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(8).Svg(svgs[secondIndex]);
                        });
                    }
                });

                column.Item().PaddingTop(10).Row(row =>
                {
                    row.AutoItem().Text("吉方＝◎印").FontSize(9.5f).FontColor(p.Navy);
                    row.ConstantItem(16);
                    row.AutoItem().Text("殺＝網掛け").FontSize(9.5f).FontColor(p.SubInk);
                });

                // This note is fixed text; the same legend row also appears on the day-chart page.
                column.Item().PaddingTop(6).Text("※ 図はご本人の本命星・月命星から自動生成した方位盤です。五黄殺・暗剣殺・歳破/月破は万人共通、本命殺等は個人別に判定しています。").FontSize(9).FontColor(p.Navy);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    private static void AddFortuneGraphPage(IDocumentContainer container, ReportExportRequest request, PdfReportContext ctx)
    {
        var svgs = request.ChartSvgs;
        // At least three SVGs are needed, because index 2 holds the yearly fortune graph. Index 3,
        // the monthly graph, is drawn only when a fourth SVG exists.
        if (svgs is null || svgs.Count <= 2)
        {
            return;
        }

        var p = ctx.Palette;

        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "年運・月運の流れ", "同会法による運気スコアの推移");

                column.Item().Text("年運（同会法）").FontSize(11).SemiBold().FontColor(p.Navy);
                column.Item().PaddingTop(4).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(10).Svg(svgs[2]);

                if (svgs.Count > 3)
                {
                    column.Item().PaddingTop(14).Text("月運（同会法）").FontSize(11).SemiBold().FontColor(p.Navy);
                    column.Item().PaddingTop(4).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(10).Svg(svgs[3]);
                }

                column.Item().PaddingTop(10).Text("※ 運気スコアは、同会法（本命星が回座する宮）の通説に基づく本ソフト独自の指標です。的中や成果を保証するものではありません。").FontSize(9).FontColor(p.Navy);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    private static void AddDomainReadingPage(IDocumentContainer container, ReportExportRequest request, PdfReportContext ctx)
    {
        // This page is a plain group table that shows only rows whose group matches 領域リーディング.
        PdfReportComponents.AddGroupTablePage(
            container,
            ctx,
            "領域リーディング（後天定位盤が示す人生の領域）",
            "8方位＋中宮を仕事・家庭・健康・金運・対人・学びの6領域へ再グルーピングし、本命星との五行関係を添えて掲載",
            request.SummaryLines,
            new[] { "領域リーディング" });
    }

    private static void AddLifeCycleChartPage(IDocumentContainer container, ReportExportRequest request, PdfReportContext ctx)
    {
        var svgs = request.ChartSvgs;
        // Index 4 must exist, so at least five SVGs are needed for the life-cycle chart to appear.
        if (svgs is null || svgs.Count <= 4)
        {
            return;
        }

        var p = ctx.Palette;

        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "人生運気サイクル図", "0〜100歳を通して見る、本命星の同会9年周期の運気の流れ");
                column.Item().PaddingTop(10).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(10).Svg(svgs[4]);
                column.Item().PaddingTop(10).Text("※ 本図は同会法（本命星が回座する宮）の通説に基づく本ソフト独自の5段階運気指標を、生涯0〜100歳の年齢軸に展開した独自の可視化です。特定の流派に基づく伝統的な図法ではありません。的中や成果を保証するものではありません。").FontSize(9).FontColor(p.Navy);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    private static void AddDoukaiFullGuidePage(IDocumentContainer container, ReportExportRequest request, PdfReportContext ctx)
    {
        // Same layout as AddDoukaiGuidePage, but it reads the 同会完全ガイド group and uses a slightly
        // smaller note size.
        var rows = request.SummaryLines.Where(l => l.Group == "同会完全ガイド").ToList();
        var p = ctx.Palette;

        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "同会完全ガイド", "同会9パターンそれぞれの1年の流れと過ごし方");

                // As on the shorter guide, the 八方塞がりの心得 row is drawn last in its own box and not
                // in the main list.
                foreach (var row in rows.Where(r => r.Label != "八方塞がりの心得"))
                {
                    (string heading, string? suffix) = SplitDoukaiLabel(row.Label);
                    column.Item().PaddingTop(12).Row(r =>
                    {
                        r.ConstantItem(180).Text(heading).FontSize(10).FontColor(p.SubInk);
                        r.RelativeItem().Text(row.Value).FontSize(13).SemiBold().FontColor(p.Navy);
                    });
                    string note = suffix is null ? row.Note : suffix + "\u3000" + row.Note;
                    column.Item().PaddingTop(3).Text(note).FontSize(9.4f).LineHeight(1.6f).FontColor(p.Ink);
                }

                var happouFusagariRow = rows.FirstOrDefault(r => r.Label == "八方塞がりの心得");
                if (happouFusagariRow is not null)
                {
                    column.Item().PaddingTop(16).Text("八方塞がりの心得").FontSize(11).SemiBold().FontColor(p.Navy);
                    column.Item().PaddingTop(4).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(10).Text(happouFusagariRow.Note).FontSize(9.6f).LineHeight(1.6f).FontColor(p.Ink);
                }
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    private static void AddSatsuFullGuidePage(IDocumentContainer container, ReportExportRequest request, PdfReportContext ctx)
    {
        // Every row of the 凶方位完全ガイド group is drawn in arrival order, with no filtering or
        // de-duplication.
        var rows = request.SummaryLines.Where(l => l.Group == "凶方位完全ガイド").ToList();
        var p = ctx.Palette;

        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "凶方位完全ガイド", "五黄殺・暗剣殺・歳破など凶方位11種の意味と心得");

                foreach (var row in rows)
                {
                    column.Item().PaddingTop(12).Row(r =>
                    {
                        r.ConstantItem(110).Text(row.Label).FontSize(11).SemiBold().FontColor(p.Navy);
                        r.RelativeItem().Text(row.Value).FontSize(9.4f).FontColor(p.SubInk);
                    });
                    column.Item().PaddingTop(3).Text(row.Note).FontSize(9.4f).LineHeight(1.6f).FontColor(p.Ink);
                }

                column.Item().PaddingTop(12).Text("※ 凶方位は「絶対に犯してはいけない」ものではなく、行動の目安です。過度に不安を感じず、参考としてお役立てください。").FontSize(9).FontColor(p.Navy);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    private static void AddDayChartPage(IDocumentContainer container, ReportExportRequest request, PdfReportContext ctx)
    {
        var svgs = request.ChartSvgs;
        // The day chart sits at index 5, so six SVGs are needed for this page to appear.
        if (svgs is null || svgs.Count <= 5)
        {
            return;
        }

        var p = ctx.Palette;

        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "本日の日盤", "作成日時点の日盤の方位盤（上＝南 下＝北 左＝東 右＝西）");

                column.Item().Text("日盤").FontSize(11).SemiBold().FontColor(p.Navy);
                // The chart is centred at a fixed 320pt width instead of filling the column.
                column.Item().PaddingTop(4).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(8).AlignCenter().Width(320).Svg(svgs[5]);

                column.Item().PaddingTop(10).Row(row =>
                {
                    row.AutoItem().Text("吉方＝◎印").FontSize(9.5f).FontColor(p.Navy);
                    row.ConstantItem(16);
                    row.AutoItem().Text("殺＝網掛け").FontSize(9.5f).FontColor(p.SubInk);
                });

                column.Item().PaddingTop(6).Text("※ 日盤は日ごとに切り替わる盤です。祐気取り（吉方位カレンダー）と合わせてご確認ください。").FontSize(9).FontColor(p.Navy);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    private static void AddKichihouCalendarPage(IDocumentContainer container, ReportExportRequest request, PdfReportContext ctx)
    {
        var svgs = request.ChartSvgs;
        // This page also reads index 4, the same position the life-cycle page uses, so the image
        // shown depends on how the caller fills ChartSvgs for each report kind.
        if (svgs is null || svgs.Count <= 4)
        {
            return;
        }

        var p = ctx.Palette;

        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "吉方位カレンダー（祐気取り）", "期間内の日ごとの吉方位・記号");

                column.Item().PaddingTop(8).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(10).Svg(svgs[4]);

                column.Item().PaddingTop(10).Row(row =>
                {
                    // The legend colours are fixed hex values and do not follow the resolved
                    // design theme's palette.
                    row.AutoItem().Text("◎ 最大吉方").FontSize(9.5f).FontColor("#1F9D57");
                    row.ConstantItem(16);
                    row.AutoItem().Text("○ 吉方").FontSize(9.5f).FontColor("#2F77C7");
                    row.ConstantItem(16);
                    row.AutoItem().Text("△ 要注意").FontSize(9.5f).FontColor("#D8943B");
                    row.ConstantItem(16);
                    row.AutoItem().Text("× 凶方").FontSize(9.5f).FontColor("#B23B3B");
                });

                column.Item().PaddingTop(8).Text("※ 年盤・月盤・日盤の3盤を合算し、ご本人の本命星・月命星から吉方位となる日を判定した祐気取りの目安です。").FontSize(9).FontColor(p.Navy);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    private static void AddCompatibilityChartPage(IDocumentContainer container, ReportExportRequest request, PdfReportContext ctx)
    {
        var svgs = request.ChartSvgs;
        // The compatibility report puts the element diagram at index 0, which is required. The
        // theme score chart at index 1 is optional.
        if (svgs is null || svgs.Count <= 0)
        {
            return;
        }

        var p = ctx.Palette;

        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "相性の図版", "五行の関係とテーマ別スコア");

                column.Item().Text("相性五行図").FontSize(11).SemiBold().FontColor(p.Navy);
                // The element diagram is centred at a fixed 320pt width, while the score chart
                // below takes the full column width.
                column.Item().PaddingTop(4).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(10).AlignCenter().Width(320).Svg(svgs[0]);

                if (svgs.Count > 1)
                {
                    column.Item().PaddingTop(14).Text("テーマ別スコア").FontSize(11).SemiBold().FontColor(p.Navy);
                    column.Item().PaddingTop(4).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(10).Svg(svgs[1]);
                }

                column.Item().PaddingTop(10).Text("※ 相性は五行の生気・退気・比和・殺気・死気の関係から算出した傾向であり、優劣や断定を示すものではありません。").FontSize(9).FontColor(p.Navy);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>章キーと、その章を描画する処理の組。</summary>
    private sealed record ChapterDescriptor(string Key, Action<IDocumentContainer> Render);
}
