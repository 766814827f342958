/*
 * Every exporter of KyuseiPro.Pdf writes a real file: the five reading reports and their PNG
 * preview, the almanac, the lucky-day report, the yearly planner, the family matrix, the monthly
 * deep report, the theme detail, the text report (txt and rtf) and the iCalendar export. Each test
 * makes its input, exports into a temporary folder and reads the written file back (PdfPig for
 * pages and text). The trial ribbon and prefix appear only on trial output.
 */
using System.Text;
using System.Text.RegularExpressions;
using FortuneKit.Application.Operations;
using FortuneKit.Application.Practice;
using FortuneKit.Domain;
using KyuseiPro.Application.Operations;
using KyuseiPro.Core.Domain;
using KyuseiPro.Core.Services;
using KyuseiPro.Pdf;
using KyuseiPro.Rulesets;
using KyuseiPro.Text;
using UglyToad.PdfPig;

namespace KyuseiPro.Tests;

/// <summary>
/// Exercises each exporter of KyuseiPro.Pdf end to end. A shared calculation engine, rule-set
/// catalog and text generator build charts and reading text, and each exporter writes into a
/// per-instance temporary folder. Read then reopens the PDF with PdfPig to check the page count and
/// the text with all whitespace stripped. Request assembles the reading-report input for one kind,
/// adding compatibility or lifetime rows only for those kinds. Each test instance gets its own
/// folder name from a fresh GUID, and Dispose removes that folder recursively, so runs do not see
/// each other's files.
/// </summary>
public sealed class PdfExporterTests : IDisposable
{
    private static readonly KyuseiCalculationEngine Engine = new();
    private static readonly DefaultRuleSetCatalog Catalog = new();
    private static readonly ProfessionalReadingTextGenerator Generator = new();
    /// <summary>
    /// The practitioner profile supplies the studio name, signature and disclaimer that the
    /// reading-report and text-report tests search for, so a change to these strings must be
    /// matched in those assertions.
    /// </summary>
    private static readonly PractitionerProfile Profile = new("星読み工房", "山田花子", "hoshi@example.jp", "本書は参考資料です。", "#1F2A44");
    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens. xUnit builds a new class instance per
    /// test, so every test writes into a folder of its own. The folder is not created here.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "kyusei-pdf-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // Exists is checked because Directory.Delete throws on a missing folder, and a test may
        // fail before anything is written. The delete is recursive because the trial test writes
        // into the subfolders "t" and "f".
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Every chart uses the KYUSEI_STANDARD rule-set profile and a fixed birth time of 9:30, so
    /// only the name, date and gender vary. Gender defaults to female.
    /// </summary>
    private static KyuseiChart Chart(string name, int y, int m, int d, Gender g = Gender.Female) =>
        Engine.Calculate(new BirthProfile(name, new DateOnly(y, m, d), new TimeOnly(9, 30), g), Catalog.GetRequired("KYUSEI_STANDARD").Profile);

    /// <summary>Page count and the text of all pages (PdfPig), whitespace removed.</summary>
    private static (int Pages, string Text) Read(string path)
    {
        // The path is passed as the failure message, so a missing file is named in the test
        // output.
        Assert.True(File.Exists(path), path);
        using var doc = PdfDocument.Open(path);
        // Page texts are joined with no separator, and every \s character is then removed.
        // Expected phrases must therefore be written without spaces, as in "鑑定士" followed directly
        // by the name, whatever line breaks or glyph spacing the PDF layout produced.
        var text = string.Concat(doc.GetPages().Select(p => p.Text));
        return (doc.NumberOfPages, Regex.Replace(text, @"\s", ""));
    }

    /// <summary>
    /// Builds a 300 by 200 SVG figure whose only text is the label. Request passes six of these as
    /// the report figures, labelled 図0 to 図5.
    /// </summary>
    private static string Svg(string label) =>
        $"<svg xmlns='http://www.w3.org/2000/svg' width='300' height='200' viewBox='0 0 300 200'><rect x='10' y='10' width='280' height='180' fill='#F6F1E7' stroke='#1F2A44'/><circle cx='150' cy='100' r='60' fill='none' stroke='#B08D57' stroke-width='3'/><text x='150' y='105' font-family='sans-serif' font-size='20' text-anchor='middle'>{label}</text></svg>";

    /// <summary>
    /// Builds the report input from one fixed female chart and six base lines: the three basic
    /// stars, the maximum lucky direction, the masters used and one domain row. Compatibility swaps
    /// in a compatibility reading against a second, male chart. Lifetime appends three life-span
    /// rows. Every other kind uses the generator's reading for the 仕事 theme. The trial and theme
    /// arguments pass straight into the request.
    /// </summary>
    private static ReportExportRequest Request(ReportExportKind kind, string dir, bool trial = false, string? theme = null)
    {
        var chart = Chart("佐藤花子", 1985, 8, 1);
        string reading;
        List<ReadingLineDto> lines =
        [
            new("基本", "本命星", chart.Honmei.Name, chart.YearKanshi),
            new("基本", "月命星", chart.Getsumei.Name, ""),
            new("基本", "傾斜", chart.KeishaName, ""),
            new("吉方", "最大吉方", string.Join("・", chart.MaxKichiStars.Select(s => KyuseiStarTables.Get(s).ShortName)), ""),
            new("監査", "使用master", chart.MastersUsed, ""),
            new("領域リーディング", "北｜仕事", "一白水星", "比和"),
        ];
        // Only the compatibility kind adds a row, and that row carries the analyzer's relation
        // label and its total score in points.
        if (kind == ReportExportKind.Compatibility)
        {
            var result = KyuseiCompatibilityAnalyzer.Analyze(chart, Chart("佐藤太郎", 1983, 3, 20, Gender.Male));
            reading = Generator.GenerateCompatibility(result);
            lines.Add(new("相性", "本命同士の相性（主）", result.HonmeiRelationLabel, $"総合スコア {result.TotalScore}点"));
        }
        else
        {
            reading = Generator.Generate(chart, "仕事");
        }

        // These rows are what the Lifetime theory case finds as "年齢期ブロック青年期" and "23歳" once
        // whitespace is removed.
        if (kind == ReportExportKind.Lifetime)
        {
            lines.Add(new("一生の見取り図", "本命星", chart.Honmei.Name, "本命星"));
            lines.Add(new("年齢期まとめ", "青年期", "20〜29歳", "土台を固める時期です。"));
            lines.Add(new("年齢期年表", "青年期｜23", "坎宮同会・充電", "五黄殺：南"));
        }

        var svgs = Enumerable.Range(0, 6).Select(i => Svg($"図{i}")).ToList();
        // The old-calendar birth text "1985年 立春後" is what the Houi case expects as "1985年立春後"
        // after stripping.
        return new ReportExportRequest("佐藤花子", "仕事", "標準（立春・節入り）", reading, lines, dir, kind, Profile, svgs, trial,
            BirthOldCalendar: "1985年 立春後", DesignThemeId: theme);
    }

    /// <summary>
    /// Each row gives the kind, the tag the file name must end with, and headings expected in the
    /// stripped text.
    /// </summary>
    [Theory]
    [InlineData(ReportExportKind.Standard, "標準版鑑定書", new[] { "総合鑑定", "基本三星と傾斜", "領域リーディング", "鑑定本文", "本命星から見る人物像", "吉方位・凶方位", "総論" })]
    [InlineData(ReportExportKind.Summary, "要約版鑑定書", new[] { "要約版", "基本三星と吉方位の要点", "本質と活かし方", "総論" })]
    [InlineData(ReportExportKind.Houi, "方位鑑定書", new[] { "基本情報と計算条件", "1985年立春後", "本日の日盤", "吉方位カレンダー", "祐気取りの読み解き" })]
    [InlineData(ReportExportKind.Compatibility, "相性鑑定書", new[] { "二人の基本三星", "相性の図版", "相性の読み解き", "相性鑑定の総論" })]
    [InlineData(ReportExportKind.Lifetime, "一生鑑定書", new[] { "生涯9年サイクル全展開", "人生運気サイクル図", "一生の見取り図", "年齢期ブロック青年期", "23歳" })]
    public async Task ReadingReportKindsWriteTheirPages(ReportExportKind kind, string tag, string[] expected)
    {
        var result = await new KyuseiPdfReportExporter().ExportAsync(Request(kind, _dir));

        Assert.EndsWith($"_{tag}.pdf", result.OutputPath);
        // The exporter's reported BytesWritten must equal the file's real size on disk.
        Assert.Equal(new FileInfo(result.OutputPath).Length, result.BytesWritten);
        var (pages, text) = Read(result.OutputPath);
        // Every kind must produce at least four pages.
        Assert.True(pages >= 4, $"{pages} pages");
        // Cover, signature and disclaimer come from the practitioner's profile.
        Assert.Contains("九星気学鑑定書", text);
        Assert.Contains("佐藤花子様", text);
        Assert.Contains("鑑定士山田花子", text);
        Assert.Contains("本書は参考資料です。", text);
        foreach (var part in expected) Assert.Contains(part, text);
        // Non-trial output carries no SAMPLE marking anywhere.
        Assert.DoesNotContain("SAMPLE", text);
        // Deep-dive sections are left out of the summary and direction narratives only.
        if (kind is ReportExportKind.Summary or ReportExportKind.Houi) Assert.DoesNotContain("深読み", text);
    }

    [Fact]
    public async Task PreviewRendersOnePngPerPdfPage()
    {
        var exporter = new KyuseiPdfReportExporter();
        // The design theme id "kikkyo-ai" makes this test cover a non-default theme as well.
        var request = Request(ReportExportKind.Summary, _dir, theme: "kikkyo-ai");

        var images = await exporter.RenderPagesAsync(request);
        var (pages, _) = Read((await exporter.ExportAsync(request)).OutputPath);

        // The preview renders exactly one image for each page of the PDF exported from the same
        // request.
        Assert.Equal(pages, images.Count);
        // Each image starts with the first four bytes of the PNG signature: 0x89 followed by
        // "PNG".
        foreach (var png in images) Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, png[..4]);
    }

    [Fact]
    public async Task TrialMarkingAppearsOnlyOnTrialOutput()
    {
        var report = new KyuseiPdfReportExporter();
        // The two exports go into separate subfolders, so each file is read back from its own
        // folder even if the exporter gives both the same name.
        var (_, trial) = Read((await report.ExportAsync(Request(ReportExportKind.Summary, Path.Combine(_dir, "t"), trial: true))).OutputPath);
        var (_, full) = Read((await report.ExportAsync(Request(ReportExportKind.Summary, Path.Combine(_dir, "f")))).OutputPath);
        // The trial ribbon reads "体験版SAMPLE" after stripping. The prefix is then checked on the
        // summary's first section heading.
        Assert.Contains("体験版SAMPLE", trial);
        Assert.Contains("【体験版・SAMPLE】基本三星と吉方位の要点", trial);
        // Full output contains "体験版" nowhere at all.
        Assert.DoesNotContain("体験版", full);
    }

    [Fact]
    public void CalendarExportersWriteAllMonths()
    {
        var chart = Chart("佐藤花子", 1985, 8, 1);

        var koyomi = new KyuseiKoyomiPdfExporter(Engine).Export(new KyuseiKoyomiPdfRequest(2026, _dir, Profile));
        var (pages, text) = Read(koyomi.OutputPath);
        // For every calendar exporter, the PageCount it reports must equal the page count that
        // PdfPig reads.
        Assert.Equal(pages, koyomi.PageCount);
        // The 2026 almanac must have at least 14 pages and must reach 12月.
        Assert.True(pages >= 14, $"{pages} pages");
        Assert.Contains("2026年", text);
        Assert.Contains("12月", text);

        var techo = new KaiunTechoPdfExporter(Engine).Export(new KaiunTechoPdfRequest("佐藤花子", 2026, chart, _dir, Profile));
        (pages, text) = Read(techo.OutputPath);
        Assert.Equal(pages, techo.PageCount);
        Assert.True(pages >= 16, $"{pages} pages");
        Assert.Contains("年間開運手帳", text);
        Assert.Contains("2026年の年間概観", text);

        var takujitsu = new TakujitsuReportPdfExporter(Engine).Export(
            new TakujitsuReportPdfRequest("佐藤花子", chart, new DateOnly(2026, 1, 1), 120, null, _dir, Profile));
        (pages, text) = Read(takujitsu.OutputPath);
        Assert.Equal(pages, takujitsu.PageCount);
        // The report's own RecommendedCount must be positive and must appear in the text as
        // "候補日N件".
        Assert.True(takujitsu.RecommendedCount > 0);
        Assert.Contains($"候補日{takujitsu.RecommendedCount}件", text);
        Assert.Contains("佐藤花子", text);
        Assert.Contains("2026", text);
    }

    [Fact]
    public void PersonalReportExportersWriteTheirContent()
    {
        var chart = Chart("佐藤花子", 1985, 8, 1);

        var family = new FamilyMatrixPdfExporter(Engine).Export(new FamilyMatrixPdfRequest("佐藤家",
            [new("花子", chart), new("太郎", Chart("太郎", 1983, 3, 20, Gender.Male)), new("健太", Chart("健太", 2012, 11, 5, Gender.Male))], _dir, Profile));
        var (pages, text) = Read(family.OutputPath);
        // Three members give 3 × 2 / 2 = 3 pairs.
        Assert.Equal(3, family.PairCount);
        Assert.Equal(pages, family.PageCount);
        Assert.Contains("家族相性マトリクス鑑定書", text);
        Assert.Contains("健太", text);

        // The monthly content is built first and passed into the request, so the PDF can be
        // checked against its own source text.
        var content = MonthlyDeepReportContentBuilder.Build(Engine, chart, 2026);
        var monthly = new MonthlyDeepReportPdfExporter().Export(new MonthlyDeepReportPdfRequest(
            "佐藤花子", 2026, chart, content.MonthlyDetails, content.KeishaNarrative, _dir, Profile));
        (pages, text) = Read(monthly.OutputPath);
        Assert.Equal(pages, monthly.PageCount);
        Assert.True(pages >= 12, $"{pages} pages");
        // The first ten characters of the first month's theme text, whitespace removed, must
        // appear in the PDF. The [..10] slice throws if that text is shorter than ten characters.
        Assert.Contains(Regex.Replace(content.MonthlyDetails[0].ThemeText, @"\s", "")[..10], text);

        // Relationship carries the theme's note on the annual table page.
        var theme = new ThemeDetailPdfExporter(Engine).Export(new ThemeDetailPdfRequest(
            "佐藤花子", chart, ThemeKind.Relationship, [2026, 2027, 2028, 2029, 2030], _dir, Profile));
        (pages, text) = Read(theme.OutputPath);
        Assert.Equal(pages, theme.PageCount);
        Assert.Contains("婚期・出産の時期を断定するものではありません", text);
        // With the five years 2026 to 2030, the last year must also appear in the PDF.
        Assert.Contains("2030年", text);
    }

    [Fact]
    public void TextReportWritesPlainTextAndRtf()
    {
        var chart = Chart("佐藤花子", 1985, 8, 1);
        var reading = Generator.Generate(chart, "仕事");
        var exporter = new TextReportExporter();
        IReadOnlyList<ReadingLineDto> lines = [new("基本", "本命星", chart.Honmei.Name, chart.YearKanshi)];

        // The customer name contains a slash, and the same request is exported once as plain text
        // and once as RTF.
        var txt = exporter.Export(new TextReportExportRequest("佐藤/花子", "仕事", "標準", reading, lines, _dir, TextReportFormat.PlainText, Profile));
        var rtf = exporter.Export(new TextReportExportRequest("佐藤/花子", "仕事", "標準", reading, lines, _dir, TextReportFormat.Rtf, Profile));

        // The slash of the name cannot stay in a file name.
        Assert.StartsWith("佐藤_花子_", Path.GetFileName(txt.OutputPath));
        var bytes = File.ReadAllBytes(txt.OutputPath);
        // The plain-text file begins with the UTF-8 byte order mark EF BB BF.
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes[..3]);
        var plain = Encoding.UTF8.GetString(bytes);
        Assert.Contains("お名前：佐藤/花子 様", plain);
        // A basic line is rendered as "・label：value（detail）".
        Assert.Contains($"・本命星：{chart.Honmei.Name}（{chart.YearKanshi}）", plain);
        Assert.Contains("■ 本命星から見る人物像", plain);
        Assert.Contains("本書は参考資料です。", plain);

        var raw = File.ReadAllText(rtf.OutputPath);
        Assert.StartsWith(@"{\rtf1", raw);
        Assert.EndsWith("}", raw);
        // Every character in the RTF is below 0x80, so all Japanese text must reach the file as
        // escapes.
        Assert.True(raw.All(c => c < 0x80), "RTF holds ASCII only");
        var decoded = Regex.Replace(raw, @"\\u(-?\d+)\?", m => ((char)(short)int.Parse(m.Groups[1].Value)).ToString());
        Assert.Contains("お名前：佐藤/花子 様", decoded);
        // Headings are bold at \fs26. RTF font sizes are given in half-points, so this is 13
        // points.
        Assert.Contains(@"\b\fs26 本命星から見る人物像", decoded);
    }

    [Fact]
    public void IcsExportHoldsOnlyTheAppointmentsInRange()
    {
        // Appointment times are built in Japan time, UTC+9.
        var jst = TimeSpan.FromHours(9);
        // Every appointment has a theme text containing a comma and a memo containing a semicolon,
        // so the ICS text escaping gets exercised.
        AppointmentDto At(string id, string name, int month, int day, int hour) =>
            new(id, name, new DateTimeOffset(2026, month, day, hour, 0, 0, jst), 8000, "仕事運, 転職", "予約", "初回;紹介");
        // 1 May to 10 May: the 11th and 30 April fall outside.
        IReadOnlyList<AppointmentDto> appointments =
            [At("a3", "鈴木一郎", 5, 10, 23), At("a1", "佐藤花子", 5, 1, 10), At("a4", "範囲外", 5, 11, 9), At("a0", "範囲前", 4, 30, 23)];

        // The range is the start date plus a length of 10, which covers 1 to 10 May. The 23:00
        // appointment on 10 May is inside, while the one at 23:00 on 30 April is outside.
        var result = new IcsExporter().Export(new IcsExportRequest(appointments, new DateOnly(2026, 5, 1), 10, _dir));

        Assert.Equal(2, result.EventCount);
        var raw = File.ReadAllText(result.OutputPath);
        // Every physical line must fit the iCalendar limit of 75 octets, counted in UTF-8 bytes.
        Assert.All(raw.Split("\r\n"), l => Assert.True(Encoding.UTF8.GetByteCount(l) <= 75, l));
        // A CRLF followed by a space is a folded continuation, so removing that sequence unfolds
        // the lines before matching.
        var ics = raw.Replace("\r\n ", "");
        Assert.StartsWith("BEGIN:VCALENDAR\r\n", ics);
        Assert.Equal(2, Regex.Matches(ics, "BEGIN:VEVENT").Count);
        // In time order, in UTC, with commas and semicolons escaped.
        Assert.True(ics.IndexOf("佐藤花子", StringComparison.Ordinal) < ics.IndexOf("鈴木一郎", StringComparison.Ordinal));
        // 10:00 at UTC+9 is 01:00Z, and DTEND is one hour later.
        Assert.Contains("DTSTART:20260501T010000Z\r\nDTEND:20260501T020000Z", ics);
        // The comma in the theme is escaped as "\," as iCalendar TEXT values require.
        Assert.Contains(@"SUMMARY:鑑定：佐藤花子 様（仕事運\, 転職）", ics);
        Assert.Contains(@"メモ：初回\;紹介", ics);
        // Both out-of-range names contain "範囲", so neither of them may appear.
        Assert.DoesNotContain("範囲", ics);
    }
}
