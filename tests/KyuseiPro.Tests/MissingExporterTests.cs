/*
 * The seven PDF exporters App.ConfigureServices registers besides the original ones of KyuseiPro.Pdf: the
 * change report, the rule-set comparison, the mail reading, the lecturer kit, the follow-up letter,
 * the prep sheet and the theme life map. Each test makes its input, exports into a temporary folder
 * and reads the written PDF back with PdfPig: the file and its pages are there, and the customer's
 * name and the data passed in are printed.
 */
using System.Text.RegularExpressions;
using FortuneKit.Application.Operations;
using FortuneKit.Application.Practice;
using FortuneKit.Domain;
using KyuseiPro.Application.Operations;
using KyuseiPro.Core.Domain;
using KyuseiPro.Core.Services;
using KyuseiPro.Pdf;
using KyuseiPro.Rulesets;
using UglyToad.PdfPig;

namespace KyuseiPro.Tests;

public sealed class MissingExporterTests : IDisposable
{
    /// <summary>
    /// One engine is shared by all tests and also handed to the builders and exporters that need
    /// it.
    /// </summary>
    private static readonly KyuseiCalculationEngine Engine = new();
    /// <summary>
    /// The fourth argument is the disclaimer text that the diff report test looks for in the PDF.
    /// </summary>
    private static readonly PractitionerProfile Profile = new("星読み工房", "山田花子", "hoshi@example.jp", "本書は参考資料です。", "#1F2A44");
    /// <summary>
    /// The folder is not created here; the exporters create it, which is why Dispose first checks
    /// that it exists.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "kyusei-pdf7-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    /// <summary>
    /// The birth time is fixed at 9:30 and the KYUSEI_STANDARD rule set is used, so each chart
    /// depends only on name, date and gender.
    /// </summary>
    private static KyuseiChart Chart(string name, int y, int m, int d, Gender g = Gender.Female) =>
        Engine.Calculate(new BirthProfile(name, new DateOnly(y, m, d), new TimeOnly(9, 30), g), new DefaultRuleSetCatalog().GetRequired("KYUSEI_STANDARD").Profile);

    private static string Squash(string s) => Regex.Replace(s, @"\s", "");

    /// <summary>The text of each page, whitespace removed; checks that the file and the result's page count agree.</summary>
    private static List<string> Pages(string path, int pageCount, long bytes)
    {
        Assert.True(File.Exists(path), path);
        // The byte and page counts in the export result must match the file on disk, so the result
        // cannot report figures for a file it did not write.
        Assert.Equal(new FileInfo(path).Length, bytes);
        using var doc = PdfDocument.Open(path);
        Assert.Equal(doc.NumberOfPages, pageCount);
        return doc.GetPages().Select(p => Squash(p.Text)).ToList();
    }

    private static void AssertAll(string text, IEnumerable<string> parts)
    {
        // Expected parts are squashed the same way, so they may be written with spaces.
        foreach (var part in parts) Assert.Contains(Squash(part), text);
    }

    [Fact]
    public void DiffReportShowsBothTimelinesAndTheStatusLine()
    {
        var chart = Chart("佐藤花子", 1985, 8, 1);
        var from = new DateOnly(2025, 9, 1);
        var today = new DateOnly(2026, 3, 1);
        // "since" covers the previous reading date up to today, and "upcoming" the six months
        // after today; the assertion requires at least one past change to print.
        var since = KyuseiChangeTimelineBuilder.Build(Engine, chart, from, today);
        var upcoming = KyuseiChangeTimelineBuilder.Build(Engine, chart, today, today.AddMonths(6));
        Assert.NotEmpty(since);
        var exporter = new DiffReportPdfExporter();

        // True marks an earlier reading, and the last text before the folder is the status line
        // printed for the current year.
        var r = exporter.Export(new DiffReportPdfRequest("佐藤花子", from, today, true, since, upcoming, "2026年　同会 坤宮（停滞）", _dir, Profile));

        var text = string.Concat(Pages(r.OutputPath, r.PageCount, r.BytesWritten));
        Assert.True(r.PageCount >= 2);
        AssertAll(text, ["佐藤花子様", "2025年9月1日（前回）", "2026年同会坤宮（停滞）", "本書は参考資料です。"]);
        // Every event's title and detail, past and upcoming, must be printed.
        AssertAll(text, since.Concat(upcoming).SelectMany(e => new[] { e.Title, e.Detail }));
        // The message counts both timelines together.
        Assert.Contains($"変化点{since.Count + upcoming.Count}件", r.Message);

        // A first report (no prior reading, as the batch makes it) says so instead of a past timeline.
        var first = exporter.Export(new DiffReportPdfRequest("佐藤花子", today, today, false, [], upcoming, null, Path.Combine(_dir, "b"), Profile));
        Assert.Contains("前回の鑑定記録はありません", string.Concat(Pages(first.OutputPath, first.PageCount, first.BytesWritten)));
    }

    [Fact]
    public void RuleSetComparisonHasARowPerSchoolAndNamesTheDifferences()
    {
        List<RuleSetComparisonPdfEntry> entries =
        [
            new("KYUSEI_STANDARD", "標準（正時刻切替）", "標準", "立春・節入りを時刻で切り替えます。", "一白(1)", "六白(6)", "乾宮傾斜", "6-7", "不採用", "標準条件"),
            new("KYUSEI_DATE", "日単位切替", "派生", "立春・節入りを日単位で扱います。", "一白(1)", "七赤(7)", "兌宮傾斜", "6-7", "不採用", "立春=日単位-節入り=日単位"),
            new("KYUSEI_TAICHU", "定位対冲採用", "派生", "定位対冲を凶方位に採ります。", "一白(1)", "六白(6)", "乾宮傾斜", "6-7", "採用", "定位対冲を採用"),
        ];

        var r = new RuleSetComparisonPdfExporter().Export(new RuleSetComparisonPdfRequest("佐藤花子", entries, _dir, Profile, DesignThemeId: "kinari-cha"));

        var text = string.Concat(Pages(r.OutputPath, r.PageCount, r.BytesWritten));
        Assert.Equal(2, r.PageCount);
        // The header gives the number of schools, here 3, after the customer's name.
        Assert.Contains("佐藤花子様3流派", text);
        foreach (var e in entries)
        {
            // Once whitespace is removed, one table row reads as its cells concatenated in column
            // order.
            AssertAll(text, [e.DisplayName + e.Honmei + e.Getsumei + e.Keisha + e.MaxKichi + e.TeiiTaichu, e.Description, "計算条件：" + e.DifferenceMemo, "ID：" + e.RuleSetId]);
        }

        // Only the columns whose values differ are named: 月命星 (六白 and 七赤), 傾斜 (乾宮, 兌宮) and 定位対冲
        // (不採用, 採用); 本命星 and the 6-7 column agree in every row.
        Assert.Contains("流派によって結果が分かれる項目：月命星・傾斜・定位対冲", text);
    }

    [Fact]
    public void MailReadingPrintsTheLetterAndCountsTheBody()
    {
        const string body = "■ 仕事運の流れ\n今年は土台を固める一年です。\n\n■ 転職の時期\n秋以降に動きが出ます。";

        var r = new MailReadingPdfExporter().Export(new MailReadingPdfRequest(
            "佐藤花子", "仕事・転職", 800, body, "佐藤花子 様\n\nご依頼ありがとうございます。", "またのご相談をお待ちしております。", "※傾向をお伝えするものです。", _dir, Profile, true));

        var text = string.Concat(Pages(r.OutputPath, r.PageCount, r.BytesWritten));
        // The count covers every character of the body except line breaks.
        Assert.Equal(body.Count(c => c != '\n'), r.CharCount);
        // The final true argument adds the trial marking to the title.
        AssertAll(text, ["【体験版・SAMPLE】メール鑑定", "仕事・転職佐藤花子様", $"{r.CharCount}字（目安800字）", "ご依頼ありがとうございます。", "仕事運の流れ今年は土台を固める一年です。", "転職の時期秋以降に動きが出ます。", "またのご相談をお待ちしております。", "※傾向をお伝えするものです。"]);
        // The ■ heading markers in the body are not printed.
        Assert.DoesNotContain("■", text);
    }

    [Fact]
    public void LecturerKitLeavesMaskedCellsBlankAndAnswersThemForTheLecturer()
    {
        // Cells flagged true are masked, so two of the three are blanks.
        var request = new LecturerKitPdfRequest("教材用命式", new DateOnly(1990, 6, 15), Gender.Male, LecturerKitLevel.Intermediate,
            [new("本命星", "一白水星", true), new("日命星", "三碧木星", false), new("傾斜宮", "坎宮傾斜", true)],
            [new("1", "本命星を出す", "1990年（節年 1990）→ 一白水星", "立春で切り替えます。")],
            [new("1", "この人の『本命星』はどれ？", [new("ア", "二黒土星", false), new("イ", "一白水星", true)], "イ　一白水星", "立春切りで数えます。")],
            _dir, Profile);

        var r = new LecturerKitPdfExporter().Export(request);

        var pages = Pages(r.OutputPath, r.PageCount, r.BytesWritten);
        // Page 1 is the worksheet, page 2 the quiz and page 3 the lecturer's answers.
        Assert.Equal(3, pages.Count);
        // Handouts: the worksheet shows only the unmasked answer, the quiz no answer.
        AssertAll(pages[0], ["命式ワークシート", "教材用命式中級受講者用", "1990年6月15日", "男性", "空欄の2か所", "日命星三碧木星"]);
        // The masked values must not appear anywhere on the handout.
        Assert.DoesNotContain("一白水星", pages[0]);
        Assert.DoesNotContain("坎宮傾斜", pages[0]);
        AssertAll(pages[1], ["問1この人の『本命星』はどれ？", "ア．二黒土星", "イ．一白水星"]);
        Assert.DoesNotContain("正解", pages[1]);
        // The answer page marks masked cells with ★ and the correct choice with ◎.
        AssertAll(pages[2], ["★本命星一白水星", "★傾斜宮坎宮傾斜", "手順1本命星を出す", "1990年（節年1990）→一白水星", "問1正解：イ一白水星", "◎イ．一白水星", "立春切りで数えます。"]);
        // "空欄2/3" means 2 masked cells out of 3.
        Assert.Contains("空欄2/3", r.Message);
    }

    [Fact]
    public void FollowUpLetterListsTheCustomersEvents()
    {
        List<FollowUpEvent> events =
        [
            new("c-1", "佐藤花子", new DateOnly(2026, 4, 5), FollowUpKinds.MonthlyDoukai, "月運の同会が坤宮から震宮へ切り替わります", "4月5日節入り"),
            new("c-1", "佐藤花子", new DateOnly(2026, 8, 1), FollowUpKinds.Birthday, "お誕生日", "41歳の誕生日です"),
        ];

        var r = new FollowUpLetterPdfExporter().Export(new FollowUpLetterPdfRequest(
            "c-1", "佐藤花子", "坤宮", "停滞", "△", "震宮回座　発展◎", events, "佐藤花子 様\nいつもありがとうございます。", "季節の変わり目、ご自愛ください。", "※目安です。", _dir, Profile));

        var text = string.Concat(Pages(r.OutputPath, r.PageCount, r.BytesWritten));
        AssertAll(text, ["運気のお便り", "佐藤花子様", "いつもありがとうございます。", "今年の運気坤宮停滞△", "今月の運気震宮回座発展◎", "季節の変わり目、ご自愛ください。", "※目安です。", "お客様番号c-1", "星読み工房山田花子"]);
        // Dates are expected as yyyy/M/d, for example "2026/4/5" without leading zeros.
        AssertAll(text, events.SelectMany(e => new[] { $"{e.Date:yyyy/M/d}", e.Kind, e.Title, e.Detail }));
    }

    [Fact]
    public void PrepSheetHasABlockPerAppointmentInTimeOrder()
    {
        var date = new DateOnly(2026, 5, 12);
        var jst = TimeSpan.FromHours(9);
        // The 15:00 appointment is listed first so the order check below can fail if the exporter
        // keeps list order.
        var linked = new AppointmentDto("a1", "佐藤花子", new DateTimeOffset(2026, 5, 12, 15, 0, 0, jst), 8000, "仕事", "予約", "");
        var unknown = new AppointmentDto("a2", "鈴木一郎", new DateTimeOffset(2026, 5, 12, 10, 30, 0, jst), 8000, "恋愛", "予約", "");
        var customer = new PrepSheetContentBuilder.CustomerLookup("c-1", "佐藤花子", new DateOnly(1985, 8, 1), null, Gender.Female);
        List<PrepSheetEntry> entries =
        [
            PrepSheetContentBuilder.Build(Engine, linked, customer, date, null, null, null, false),
            PrepSheetContentBuilder.Build(Engine, unknown, null, date, null, null, null, true),
        ];

        var r = new PrepSheetPdfExporter().Export(new PrepSheetPdfRequest(date, entries, _dir, Profile));

        var text = string.Concat(Pages(r.OutputPath, r.PageCount, r.BytesWritten));
        // The header gives the date, its weekday and the number of appointments.
        AssertAll(text, ["2026年5月12日（火）ご予約2件", "顧客IDc-1", "同名の顧客が複数", entries[1].Notice, "前回の鑑定記録なし"]);
        var first = entries[0];
        AssertAll(text, [first.CoreStarsLine, first.ThisYearLine, first.ThisMonthLine, first.TodayLine, first.KippouLine]);
        // The 10:30 appointment comes before the 15:00 one, whatever the list order.
        var early = $"{unknown.ScheduledAt.ToLocalTime():HH:mm}鈴木一郎様";
        var late = $"{linked.ScheduledAt.ToLocalTime():HH:mm}佐藤花子様";
        // The earlier time must be found, and before the later one; the failure message shows the
        // whole text.
        Assert.True(text.IndexOf(early, StringComparison.Ordinal) is >= 0 and var i && i < text.IndexOf(late, StringComparison.Ordinal), text);
    }

    [Fact]
    public void LifeMapHasEveryThemeRowAndThePartnersRow()
    {
        var chart = Chart("佐藤花子", 1985, 8, 1);
        var partner = Chart("佐藤太郎", 1983, 3, 20, Gender.Male);
        // Ten years, 2026 to 2035.
        var years = Enumerable.Range(2026, 10).ToList();
        var exporter = new LifeMapPdfExporter(Engine);

        // The trailing arguments give a design theme, the two charts for the compatibility row and
        // the short names used in its label.
        var r = exporter.Export(new LifeMapPdfRequest("佐藤花子", chart, years, _dir, Profile, false, "kikkyo-ai", chart, partner, "花子", "太郎"));

        var pages = Pages(r.OutputPath, r.PageCount, r.BytesWritten);
        Assert.True(pages.Count >= 2);
        var text = string.Concat(pages);
        // The last year's column shows the age computed by the same calculator.
        AssertAll(pages[0], ["テーマ別ライフマップ", "2026〜2035年佐藤花子様", "相性（太郎様）", $"2035{ThemeScoreCalculator.AgeOf(chart, 2035)}歳"]);
        foreach (var theme in ThemeScoreCalculator.AllThemes) Assert.Contains(ThemeScoreCalculator.DisplayName(theme), pages[0]);
        // Every year that is not normal is explained with the calculator's reason.
        var annuals = years.Select(y => Engine.BuildAnnualRange(chart, y, 1)[0]).ToList();
        // Levels 1, 2 and 3 are taken as the years that are not normal and must carry an
        // explanation.
        var moving = ThemeScoreCalculator.Compute(chart, annuals, Engine).Where(s => s.Level is 1 or 2 or 3).ToList();
        Assert.NotEmpty(moving);
        AssertAll(text, moving.Select(s => s.ReasonText));
        Assert.Contains("流れの目安であり、出来事を断定するものではありません。", text);

        // Without the partner charts there is no compatibility row.
        var alone = exporter.Export(new LifeMapPdfRequest("佐藤花子", chart, years, Path.Combine(_dir, "a"), Profile));
        Assert.DoesNotContain("相性（", string.Concat(Pages(alone.OutputPath, alone.PageCount, alone.BytesWritten)));
    }
}
