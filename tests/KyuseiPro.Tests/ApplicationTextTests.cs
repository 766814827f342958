/*
 * Tests of the application layer (KyuseiPro.Application) and the reading text (KyuseiPro.Text) through their own entry points:
 * the reading use case with the real generator, the mail draft bounds, the SNS
 * cards, the monthly deep report, the premium batch plan, the prep sheet, the JSON stores, the SNS
 * file names and the presentation script.
 */
using FortuneKit.Application.Customers;
using FortuneKit.Application.Practice;
using FortuneKit.Domain;
using KyuseiPro.Application.Operations;
using KyuseiPro.Application.Readings;
using KyuseiPro.Core.Domain;
using KyuseiPro.Core.Services;
using KyuseiPro.Rulesets;
using KyuseiPro.Text;

namespace KyuseiPro.Tests;

/// <summary>
/// Every test here works on static, read-only shared objects: one engine, plus one reading use case
/// built on that engine. Only JsonStoresRoundTrip touches the disk, and it uses a fresh temporary
/// folder, so the tests do not depend on each other's order.
/// </summary>
public class ApplicationTextTests
{
    /// <summary>
    /// The same engine instance also goes to the SNS, monthly report and prep sheet builders, so
    /// their results line up with the charts from Reading.ComputeChart.
    /// </summary>
    private static readonly KyuseiCalculationEngine Engine = new();
    /// <summary>
    /// The use case looks up the request's RuleSetId in DefaultRuleSetCatalog. An id the catalog
    /// does not know makes ComputeChart throw InvalidOperationException.
    /// </summary>
    private static readonly ExecuteReadingUseCase Reading =
        new(new DefaultRuleSetCatalog(), Engine, new ProfessionalReadingTextGenerator());

    /// <summary>
    /// ReadingRequest is a record: the tests vary RuleSetId with a `with` expression. This helper
    /// itself varies only the theme, and the birth data always includes a birth time.
    /// </summary>
    private static ReadingRequest Sample(string theme = "総合") =>
        new("サンプル 花子", new DateOnly(1985, 8, 1), new TimeOnly(10, 30), Gender.Female, "KYUSEI_STANDARD", theme);

    [Fact]
    public void ExecuteReadingGivesTheChartAndASectionedReading()
    {
        var output = Reading.Execute(Sample());
        Assert.Equal("KYUSEI_STANDARD", output.Chart.RuleSetId);
        // No 6 for this birth date is the same golden Honmei value that CoreTests checks.
        Assert.Equal(6, output.Chart.Honmei.No);
        // Split yields heading and body pairs. The first heading carries the theme label in
        // full-width parentheses.
        var sections = ReadingTextSections.Split(output.ReadingText).ToList();
        Assert.Equal("【総論（総合）】", sections[0].Heading);
        Assert.Contains(sections, s => s.Heading == "【結びに】" && s.Body.Length > 0);
        Assert.All(sections, s => Assert.False(string.IsNullOrWhiteSpace(s.Body)));

        // A loose theme resolves to its label; the rule set comes from the request.
        var love = Reading.Execute(Sample("恋愛") with { RuleSetId = "KYUSEI_HONMEI_ONLY" });
        Assert.Contains("【テーマ別の深掘り（恋愛・結婚）】", love.ReadingText);
        Assert.Equal("KYUSEI_HONMEI_ONLY", love.Chart.RuleSetId);
        // The id must match exactly: lower-case "standard" is refused even though
        // "KYUSEI_STANDARD" exists.
        Assert.Throws<InvalidOperationException>(() => Reading.ComputeChart(Sample() with { RuleSetId = "standard" }));
    }

    [Fact]
    public void MailDraftKeepsToItsBounds()
    {
        // A loose text maps to a category that has both an id and the reading theme used to
        // generate the text. A null text falls back to "general".
        var category = MailDraftBuilder.ResolveCategoryFromLoose("仕事の相談");
        Assert.Equal(("work", "仕事・転職"), (category.Id, category.ReadingTheme));
        Assert.Equal("general", MailDraftBuilder.ResolveCategoryFromLoose(null).Id);
        var text = Reading.Execute(Sample(category.ReadingTheme)).ReadingText;
        // The bounds are target*7/8 and target*9/8 with integer division. A target of 400 gives
        // 350..450, and 1600 gives 1400..1800.
        foreach (var target in new[] { 400, 1600 })
        {
            var draft = MailDraftBuilder.Build(text, category.Id, target);
            Assert.Equal((target * 7 / 8, target * 9 / 8), (draft.LowerBound, draft.UpperBound));
            Assert.InRange(draft.CharCount, draft.LowerBound, draft.UpperBound);
            // CharCount counts every character except '\n', so line breaks use up none of the
            // budget.
            Assert.Equal(draft.Text.Count(c => c != '\n'), draft.CharCount);
            // The draft opens with the section for the category's own theme, not with the general
            // opening section.
            Assert.Equal("【テーマ別の深掘り（仕事・転職）】", draft.UsedHeadings[0]);
        }

        // A reading shorter than the bounds is used whole and reported below the lower bound.
        var shortDraft = MailDraftBuilder.Build("【総論】\n短い本文。", "general", 1600);
        // Here the whole reading is one section, so the draft uses every heading there is.
        Assert.Equal(["【総論】"], shortDraft.UsedHeadings);
        Assert.True(shortDraft.CharCount < shortDraft.LowerBound);
    }

    [Fact]
    public void SnsContentBuilderMakesTheThreeCards()
    {
        var chart = Reading.ComputeChart(Sample());
        // This card needs only a date, no chart. Its DayKanshi matches the value CoreTests gets
        // from Calculate for the same day.
        var day = SnsContentBuilder.BuildTodayNichiban(new DateOnly(2026, 7, 2));
        Assert.Equal("丁丑", day.DayKanshi);
        Assert.EndsWith("星", day.StarName);

        var month = SnsContentBuilder.BuildMonthlyKippou(Engine, chart, new DateOnly(2026, 7, 20));
        // A date in the middle of the month still gives a month that starts on the first.
        Assert.Equal(new DateOnly(2026, 7, 1), month.MonthStart);
        Assert.Equal("六白金星", month.HonmeiName);
        // Every direction must be one of the eight compass names.
        Assert.All(month.KippouDirections, d => Assert.Contains(d, new[] { "北", "北東", "東", "南東", "南", "南西", "西", "北西" }));

        var year = SnsContentBuilder.BuildYearlyStarThemes(Engine, 2026);
        // The rows must cover stars 1 through 9 in order, and their nine phase names must all
        // differ.
        Assert.Equal(Enumerable.Range(1, 9), year.Rows.Select(r => r.StarNo));
        Assert.Equal(9, year.Rows.Select(r => r.PhaseName).Distinct().Count());
    }

    [Fact]
    public void MonthlyDeepReportHasTwelveMonths()
    {
        var chart = Reading.ComputeChart(Sample());
        var result = MonthlyDeepReportContentBuilder.Build(Engine, chart, 2026);
        // The months come out as 1..12 in calendar order, each with non-empty theme text.
        Assert.Equal(Enumerable.Range(1, 12), result.MonthlyDetails.Select(d => d.Month));
        Assert.All(result.MonthlyDetails, d => Assert.False(string.IsNullOrEmpty(d.ThemeText)));
        Assert.Equal(KyuseiReadingMaster.KeishaDescription(chart.KeishaPalace), result.KeishaNarrative);
    }

    [Fact]
    public void PremiumBatchPicksTheAskedIdsAndReportsTheSkipped()
    {
        // The tuples are (id, name, birth date, birth time, gender). c3 has a default DateOnly and
        // an unknown gender.
        var customers = new[]
        {
            ("c1", "一郎", new DateOnly(1980, 1, 1), (TimeOnly?)null, Gender.Male),
            ("c2", "花子", new DateOnly(1990, 5, 5), (TimeOnly?)null, Gender.Female),
            ("c3", "不明", default(DateOnly), (TimeOnly?)null, Gender.Unknown),
        };
        // Targets follow the order of the requested ids, not the list order. The unknown id "zz"
        // is reported by its id; c3 is skipped and reported by its name.
        var picked = PremiumBatchPlanner.SelectTargets(customers, ["c2", "zz", "c1", "c3"]);
        Assert.Equal(["c2", "c1"], picked.Targets.Select(t => t.CustomerId));
        Assert.Equal(["zz", "不明"], picked.SkippedNames);
        // With null ids every customer is considered in list order, and c3 is still left out.
        var all = PremiumBatchPlanner.SelectTargets(customers, null);
        Assert.Equal(["c1", "c2"], all.Targets.Select(t => t.CustomerId));

        // "Diff, monthly,diff,x" gives Diff then Monthly. Case and spaces around commas are
        // ignored, the duplicate "diff" and the unknown "x" are dropped, and first-seen order is
        // kept.
        Assert.Equal([PremiumBatchKind.Diff, PremiumBatchKind.Monthly], PremiumBatchKinds.Parse("Diff, monthly,diff,x"));
        // A blank string does not give an empty set: it gives three kinds.
        Assert.Equal(3, PremiumBatchKinds.Parse(" ").Count);
    }

    [Fact]
    public void PrepSheetEntryShowsTheLinkedCustomerOrWhyNot()
    {
        var at = new DateTimeOffset(2026, 7, 2, 14, 0, 0, TimeSpan.FromHours(9));
        var customer = new PrepSheetContentBuilder.CustomerLookup("c1", "サンプル 花子", new DateOnly(1985, 8, 1), null, Gender.Female);
        var note = new CockpitNoteEntry(at.AddDays(-30), "金運", 60, "転職を検討中", "K-1");
        // The appointment name has spaces around it, and the entry reports it trimmed. Because a
        // customer lookup is passed and the ambiguity flag is false, Notice stays empty.
        var entry = PrepSheetContentBuilder.Build(Engine, new AppointmentDto("a1", " サンプル 花子 ", at, 5000, "総合", "予約", ""), customer,
            new DateOnly(2026, 7, 2), new ReadingSessionDto("s1", "c1", "KYUSEI_STANDARD", "仕事・転職", "", "女性", "1985/08/01", "", "女", at.AddDays(-30)), note, null, false);
        Assert.Equal(("サンプル 花子", "c1", ""), (entry.CustomerName, entry.CustomerId, entry.Notice));
        Assert.StartsWith("本命星 六白金星（6）", entry.CoreStarsLine);
        Assert.StartsWith("2026年　", entry.ThisYearLine);
        Assert.Contains("丁丑", entry.TodayLine);
        Assert.Contains("仕事・転職", entry.LastSessionLine);
        Assert.Contains("転職を検討中", entry.LastNoteLine);

        // With no customer and the ambiguity flag true, there is no id, and the notice mentions
        // 複数. Lines that need a chart stay empty strings.
        var ambiguous = PrepSheetContentBuilder.Build(Engine, new AppointmentDto("a2", "同名", at, 0, "", "", ""), null, new DateOnly(2026, 7, 2), null, null, null, true);
        Assert.Null(ambiguous.CustomerId);
        Assert.Contains("複数", ambiguous.Notice);
        Assert.Equal("", ambiguous.CoreStarsLine);
    }

    [Fact]
    public void JsonStoresRoundTrip()
    {
        // Each run gets a unique folder, and the finally block deletes it even when an assertion
        // fails.
        var dir = Path.Combine(Path.GetTempPath(), "kyusei-apptext-" + Guid.NewGuid().ToString("N"));
        try
        {
            // The "notes" subfolder does not exist yet. Load reads that as no notes, and Append
            // has to create it.
            var notes = new JsonCockpitNoteStore(Path.Combine(dir, "notes", "cockpit.json"));
            Assert.Empty(notes.Load("c1"));
            var first = new CockpitNoteEntry(DateTimeOffset.Now, "総合", 12, "一件目", "K-1");
            // One file holds notes for many customer ids. Update finds the entry by EntryId "K-1"
            // and replaces its text; Delete removes "K-2" by id.
            notes.Append("c1", first);
            notes.Append("c1", first with { EntryId = "K-2", Text = "二件目" });
            notes.Append("c2", first with { EntryId = "K-3" });
            notes.Update("c1", first with { Text = "修正" });
            notes.Delete("c1", "K-2");
            // A new store instance reads the file again, which shows the changes were written to
            // disk.
            var reread = new JsonCockpitNoteStore(Path.Combine(dir, "notes", "cockpit.json")).Load("c1");
            Assert.Equal([first with { Text = "修正" }], reread);
            Assert.Single(notes.Load("c2"));

            var mailPath = Path.Combine(dir, "mail.json");
            var mail = new JsonMailTemplateStore(mailPath);
            // With no file yet, Load returns the default templates, whose greeting has the
            // {customerName} placeholder.
            Assert.Contains("{customerName}", mail.Load().Greeting);
            var book = new MailTemplateBook("拝啓 {customerName} 様", "敬具", "免責");
            mail.Save(book);
            // MailTemplateBook compares by value, so a saved and reloaded book must equal the
            // original.
            Assert.Equal(book, new JsonMailTemplateStore(mailPath).Load());

            // A corrupt file reads as no notes and as the default templates.
            File.WriteAllText(mailPath, "{not json");
            File.WriteAllText(Path.Combine(dir, "notes", "cockpit.json"), "[");
            Assert.Contains("{customerName}", mail.Load().Greeting);
            Assert.Empty(notes.Load("c1"));
            // ...but a change refuses to write over notes it could not read.
            Assert.ThrowsAny<System.Text.Json.JsonException>(() => notes.Append("c1", first));
            // The failed Append leaves the corrupt content exactly as it was.
            Assert.Equal("[", File.ReadAllText(Path.Combine(dir, "notes", "cockpit.json")));
        }
        finally
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void SnsCardFileNamesUseTheSlugs()
    {
        // The name is "sns", the template slug, the date as yyyyMMdd, the size slug and the colour
        // slug, joined by '_' and ending in ".png".
        Assert.Equal("sns_monthly-kippou_20260702_portrait_navy.png", SnsCardFileNaming.BuildFileName(
            SnsCardTemplateKind.MonthlyKippou, new DateOnly(2026, 7, 2), SnsCardSizeKind.Portrait, SnsCardColorThemeKind.Navy));
    }

    [Fact]
    public void PresentationScriptSharesTheCourseOverTheSections()
    {
        var text = Reading.Execute(Sample()).ReadingText;
        var sections = ReadingTextSections.Split(text).Count();
        foreach (var course in PresentationScriptBuilder.AvailableCourseMinutes)
        {
            // Each course length on offer is shared out as one chapter per section of the same
            // reading.
            var chapters = PresentationScriptBuilder.Build(text, course);
            Assert.Equal(sections, chapters.Count);
            Assert.Equal(course, chapters.Sum(c => c.Minutes));
            // The minutes add up to the course exactly, and no chapter gets less than one minute.
            Assert.All(chapters, c => Assert.True(c.Minutes >= 1));
            // A chapter's StartMinute is the sum of the minutes of the chapters with a lower No.
            // So the first starts at 0 and each one starts where the previous one ends.
            Assert.Equal(chapters.Select(c => c.StartMinute), chapters.Select(c => chapters.TakeWhile(p => p.No < c.No).Sum(p => p.Minutes)));
        }

        // Empty text has no sections, so there are no chapters.
        Assert.Empty(PresentationScriptBuilder.Build("", 60));
    }
}
