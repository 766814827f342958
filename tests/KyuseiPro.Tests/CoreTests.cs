/*
 * Tests of the calculation core (KyuseiPro.Core) and the rule-set catalog (KyuseiPro.Rulesets): the golden values of the
 * desktop self-test, the searches, compatibility, timelines, follow-ups, theme scores and the
 * user-defined rule set.
 */
using FortuneKit.Domain;
using KyuseiPro.Core.Domain;
using KyuseiPro.Core.Services;
using KyuseiPro.Rulesets;

namespace KyuseiPro.Tests;

/// <summary>
/// The engine and catalog are shared as static, read-only objects. Most tests get charts either
/// from fixed birth dates or by scanning for a given Honmei/Getsumei pair with FindChart.
/// </summary>
public class CoreTests
{
    private static readonly KyuseiCalculationEngine Engine = new();
    /// <summary>
    /// This catalog is built without a user store.
    /// </summary>
    private static readonly DefaultRuleSetCatalog Catalog = new();

    /// <summary>
    /// The helper resolves the rule set's CalculationProfile by id before calculating. By default
    /// there is no birth time and the gender is female.
    /// </summary>
    private static KyuseiChart Chart(int y, int m, int d, TimeOnly? time = null, Gender g = Gender.Female, string ruleSet = "KYUSEI_STANDARD") =>
        Engine.Calculate(new BirthProfile("検証", new DateOnly(y, m, d), time, g), Catalog.GetRequired(ruleSet).Profile);

    /// <summary>Same scan as App.FindChart: the 15th of every month 1950–2030, first hit.</summary>
    private static KyuseiChart? FindChart(int honmei, int getsumei, string ruleSet = "KYUSEI_STANDARD")
    {
        // The scan covers 81 years × 12 months, 972 charts at most. Dates are tried in order, so a
        // given pair always returns the same chart. It uses male and no birth time.
        for (var y = 1950; y <= 2030; y++)
            for (var m = 1; m <= 12; m++)
            {
                var chart = Chart(y, m, 15, null, Gender.Male, ruleSet);
                if (chart.Honmei.No == honmei && chart.Getsumei.No == getsumei) return chart;
            }
        // Null when no date in the range gives the pair. Callers either use ?. or assert non-null
        // with !.
        return null;
    }

    [Fact]
    public void GoldenValuesOfTheSelfTest()
    {
        static string Fmt(KyuseiStarInfo s) => $"{s.Name}({s.No})";
        Assert.Equal("六白金星(6)", Fmt(Chart(1985, 8, 1).Honmei));
        Assert.Equal("二黒土星(2)", Fmt(Chart(2007, 2, 15).Getsumei));
        Assert.Equal("四緑木星(4)", Fmt(Chart(2026, 7, 2).Getsumei));
        Assert.Equal("三碧木星(3)", Fmt(Chart(2026, 7, 15).Getsumei));
        // Two minutes apart on the same day, SetsuYear changes. At 4:59 the year is still the
        // previous one, and at 5:02 it is the new one.
        Assert.Equal(2025, Chart(2026, 2, 4, new TimeOnly(4, 59)).SetsuYear);
        Assert.Equal(2026, Chart(2026, 2, 4, new TimeOnly(5, 2)).SetsuYear);
        Assert.Equal("乙未", Chart(2007, 1, 1).DayKanshi);
        Assert.Equal("丁丑", Chart(2026, 7, 2).DayKanshi);
        // The leap switch of 2008-12-20 (youton from star 7) follows an ordinary inton period of 210 days.
        Assert.True(KyuseiCalendar.GetDayInfo(new DateOnly(2008, 12, 20)).IsIntercalary);
        // A day in an ordinary stretch is not flagged.
        Assert.False(KyuseiCalendar.GetDayInfo(new DateOnly(2008, 6, 1)).IsIntercalary);

        // BuildPlates returns several plates for a moment, and only the Year plate is checked.
        var plate = Engine.BuildPlates(new DateTime(2026, 7, 1, 12, 0, 0), false).First(p => p.Kind == PlateKind.Year);
        Assert.Equal(1, plate.CenterStarNo);
        Assert.Equal(Direction.South, plate.GoousatsuDirection);
        Assert.Equal(Direction.North, plate.AnkensatsuDirection);
        Assert.Equal(Direction.North, plate.HaDirection);

        Assert.Equal("震宮傾斜", FindChart(1, 3)?.KeishaName);
        Assert.Equal("7", string.Join("-", FindChart(1, 6)!.MaxKichiStars));
    }

    [Fact]
    public void KichiStarsFollowTheKippouSelectionRules()
    {
        var standard = FindChart(1, 6)!;
        // Under the standard rule set these Kichi stars narrow to the single MaxKichi star 7, as
        // the golden values show.
        Assert.Equal(new[] { 3, 4, 6, 7 }, standard.KichiStars);
        // 本命星のみ: no intersection with the getsumei side.
        var honmeiOnly = FindChart(1, 6, "KYUSEI_HONMEI_ONLY")!;
        Assert.Equal(honmeiOnly.KichiStars, honmeiOnly.MaxKichiStars);
        // 本命=月命: 中宮傾斜 with a reference palace; the pair substitution narrows to the 生気 stars.
        var same = FindChart(1, 1)!;
        Assert.Equal("中宮傾斜", same.KeishaName);
        Assert.Equal(Palace.Ri, same.KeishaReferencePalace);
        Assert.Equal(new[] { 6, 7 }, same.MaxKichiStars);
        // Calculation is a record: recalculating with only the pair-substitution flag turned off
        // makes MaxKichiStars no longer narrower than KichiStars.
        var noSubstitution = Engine.Calculate(same.Profile, same.Calculation with { UsePairSubstitutionForMaxKippou = false });
        Assert.Equal(noSubstitution.KichiStars, noSubstitution.MaxKichiStars);
    }

    [Fact]
    public void SearchKichihouKeepsOnlyDaysWithCleanKichiDirections()
    {
        var chart = Chart(1985, 8, 1);
        var result = Engine.SearchKichihou(chart, new DateOnly(2026, 5, 1), new DateOnly(2026, 6, 30));
        // The range includes both ends: 31 days of May plus 30 of June makes 61.
        Assert.Equal(61, result.Days.Count);
        Assert.NotEmpty(result.RecommendedDays);
        // Every best direction of a recommended day has no Satsu entries, and its star is among
        // the chart's Kichi stars.
        foreach (var day in result.RecommendedDays)
            foreach (var dir in day.BestDirections)
            {
                var j = day.Directions.Single(x => x.Direction == dir);
                Assert.Empty(j.Satsu);
                Assert.Contains(j.StarNo, chart.KichiStars);
            }
        // The filter uses a direction known to be recommended, so the filtered result shows that
        // recommended days must contain it.
        var dirFilter = result.RecommendedDays[0].BestDirections[0];
        var filtered = Engine.SearchKichihou(chart, new DateOnly(2026, 5, 1), new DateOnly(2026, 6, 30), dirFilter);
        Assert.All(filtered.RecommendedDays, d => Assert.Contains(dirFilter, d.BestDirections));
        // An end date before the start date is rejected.
        Assert.Throws<ArgumentOutOfRangeException>(() => Engine.SearchKichihou(chart, new DateOnly(2026, 3, 2), new DateOnly(2026, 3, 1)));
    }

    [Fact]
    public void SearchMovingWindowsNeedsKippouInYearAndMonthAndAtMostTenYears()
    {
        var chart = Chart(1985, 8, 1);
        var result = Engine.SearchMovingWindows(chart, 2026, 2028);
        Assert.NotEmpty(result.Recommended);
        Assert.All(result.Recommended, r => Assert.True(r.YearFavorable && r.MonthFavorable));
        // Recommended windows come out sorted by year and then month.
        Assert.Equal(result.Recommended.OrderBy(r => r.Year).ThenBy(r => r.MonthNo).Select(r => (r.Year, r.MonthNo)),
            result.Recommended.Select(r => (r.Year, r.MonthNo)));
        // Three years from 2026 cover the searched 2026..2028. The direction of each window must
        // be Kippou on that year's plate.
        var annual = Engine.BuildAnnualRange(chart, 2026, 3).ToDictionary(a => a.Year);
        Assert.All(result.Recommended, r => Assert.True(annual[r.Year].Directions.Single(d => d.Direction == r.Direction).IsKippou));
        Assert.All(Engine.SearchMovingWindows(chart, 2020, 2029, Direction.East).Recommended, r => Assert.Equal(Direction.East, r.Direction));
        // 2020..2029 is ten years and is accepted; 2020..2030 is eleven and throws.
        Assert.Throws<ArgumentOutOfRangeException>(() => Engine.SearchMovingWindows(chart, 2020, 2030));
    }

    [Fact]
    public void CompatibilityScoresTheElementRelations()
    {
        var a = FindChart(1, 6)!;   // 一白（水）
        var b = Chart(1985, 8, 1);  // 六白（金）: metal generates water → 生気 seen from A
        var result = Engine.Analyze(a, b);
        Assert.Equal(GogyoRelation.SeiNyu, result.HonmeiRelation);
        Assert.Equal("生気（生入）", result.HonmeiRelationLabel);
        // Reversing the pair turns SeiNyu into SeiShutsu.
        Assert.Equal(GogyoRelation.SeiShutsu, Engine.Analyze(b, a).HonmeiRelation);
        int inner = KyuseiCompatibilityAnalyzer.RelationScore(result.GetsumeiRelation);
        // The Honmei score counts twice: (2×95 + inner)/3, rounded half away from zero. With an
        // inner score of 70 that is 260/3 = 86.67, which rounds to 87.
        Assert.Equal((int)Math.Round((2d * 95 + inner) / 3d, MidpointRounding.AwayFromZero), result.TotalScore);
        // The keys must match ThemeNames in the same order.
        Assert.Equal(KyuseiCompatibilityAnalyzer.ThemeNames, result.ThemeScores.Keys);
        Assert.Contains("本命同士は生気（生入）", result.Summary);
    }

    [Fact]
    public void TimelineAndCockpitFollowTheRisshunDate()
    {
        var chart = Chart(1985, 8, 1);
        var events = KyuseiChangeTimelineBuilder.Build(Engine, chart, new DateOnly(2026, 1, 1), new DateOnly(2026, 3, 31));
        // 2025 (center 2) puts 六白 in 離宮, 2026 (center 1) in 坎宮: the annual change falls on 立春.
        var annual = events.Single(e => e.Category == "年運");
        Assert.Equal(new DateOnly(2026, 2, 4), annual.Date);
        Assert.Contains("離宮から坎宮", annual.Title);
        // Events come out in date order.
        Assert.Equal(events.OrderBy(e => e.Date).Select(e => e.Date), events.Select(e => e.Date));
        Assert.Contains(events, e => e.Category == "月運" && e.Date == new DateOnly(2026, 3, 5));
        // A window of one day with no change in it gives no events.
        Assert.Empty(KyuseiChangeTimelineBuilder.Build(Engine, chart, new DateOnly(2026, 3, 1), new DateOnly(2026, 3, 1)));

        // The day before and the day of the same boundary fall in different years for the cockpit
        // as well.
        var before = KyuseiCockpitSnapshotBuilder.Build(Engine, chart, new DateOnly(2026, 2, 3));
        var on = KyuseiCockpitSnapshotBuilder.Build(Engine, chart, new DateOnly(2026, 2, 4));
        Assert.Equal(2025, before.ThisYear.Year);
        Assert.Equal(2026, on.ThisYear.Year);
        Assert.Equal(new DateOnly(2026, 2, 4), on.ThisMonth.SetsuStart);
        Assert.Equal(new DateOnly(2026, 2, 4), on.Today.Date);
        Assert.Equal(41, on.Age);
    }

    [Fact]
    public void FollowUpsCollectTransitionsAndBirthdaysAndSkipBrokenCharts()
    {
        var today = new DateOnly(2026, 1, 20);
        // 12 months are asked for.
        var events = KyuseiFollowUpDetector.Detect(Engine, "c1", "花子", new DateOnly(1985, 3, 1), null, Gender.Female, today, 12);
        // months is clamped to 3, so the window ends on 2026-04-20.
        Assert.Contains(events, e => e.Kind == FollowUpKinds.Birthday && e.Date == new DateOnly(2026, 3, 1) && e.Title == "41歳の誕生日");
        Assert.Contains(events, e => e.Kind == FollowUpKinds.AnnualDoukai && e.Date == new DateOnly(2026, 2, 4));
        // Every event falls between today and today plus three months, both ends included.
        Assert.All(events, e => Assert.InRange(e.Date, today, new DateOnly(2026, 4, 20)));
        // A birth before the solar-term table makes Calculate throw: that client contributes nothing.
        Assert.Empty(KyuseiFollowUpDetector.Detect(Engine, "c2", "古い", new DateOnly(1850, 2, 1), null, Gender.Male, today, 3));
        var all = KyuseiFollowUpDetector.DetectAll(Engine,
            new[] { ("c1", "花子", new DateOnly(1985, 3, 1), (TimeOnly?)null, Gender.Female), ("c2", "古い", new DateOnly(1850, 2, 1), (TimeOnly?)null, Gender.Male) },
            today, 3);
        // Detecting both clients together gives the same count as the first one alone, because the
        // second adds nothing.
        Assert.Equal(events.Count, all.Count);
    }

    [Fact]
    public void ThemeScoresCoverEveryThemeAndYear()
    {
        var chart = FindChart(1, 6)!;
        // Nine years from 2024, so 2024..2032.
        var annuals = Engine.BuildAnnualRange(chart, 2024, 9);
        var scores = ThemeScoreCalculator.Compute(chart, annuals, Engine);
        // There is exactly one score per theme and year.
        Assert.Equal(ThemeScoreCalculator.AllThemes.Count * 9, scores.Count);
        foreach (var theme in ThemeScoreCalculator.AllThemes)
            foreach (var a in annuals)
                Assert.Single(scores, s => s.Theme == theme && s.Year == a.Year);
        // 2028 (center 8) puts 一白 in 兌宮: the strongest wealth year.
        Assert.Equal(2, scores.Single(s => s.Theme == ThemeKind.Wealth && s.Year == 2028).Level);
        // A moving year can only rise when that year's plate has a lucky direction.
        Assert.All(scores.Where(s => s.Theme == ThemeKind.Moving && s.Level is 1 or 2),
            s => Assert.Contains(annuals.Single(a => a.Year == s.Year).Directions, d => d.IsKippou));
        // Since at least one level (wealth in 2028) is 2, the set is not all normal.
        Assert.False(ThemeScoreCalculator.IsAllNormal(scores));
        // One year and a single theme filter give one score.
        Assert.Single(ThemeScoreCalculator.Compute(chart, annuals.Take(1).ToList(), Engine, new[] { ThemeKind.Health }));

        var partner = Chart(1985, 8, 1);
        var overlap = ThemeScoreCalculator.ComputeCompatibilityOverlap(chart, annuals, "A", partner,
            Engine.BuildAnnualRange(partner, 2026, 3), "B", Engine);
        // A covers 2024–2032 and B covers 2026–2028, so the overlap lists 2026, 2027 and 2028.
        Assert.Equal(new[] { 2026, 2027, 2028 }, overlap.Select(o => o.Year));
    }

    [Fact]
    public void UserDefinedRuleSetReplacesTheDefaultAndUnknownIdsThrow()
    {
        // A unique folder per run. It is removed at the end only if the test gets that far.
        var path = Path.Combine(Path.GetTempPath(), "kyusei-core-tests", Guid.NewGuid().ToString("N"), "user-ruleset.json");
        var store = new JsonUserRuleSetStore(path);
        // With no file yet, Load returns null.
        Assert.Null(store.Load());
        // These values differ from a default CalculationProfile, so the checks below can tell the
        // saved profile from the default one.
        var saved = new CalculationProfile(YearBoundaryMode.RisshunDate, MonthBoundaryMode.SetsuDate,
            KippouSelectionMode.HonmeiOnly, false, true, false, false, false, FortuneCurveModel.ChuguuPeak);
        store.Save(saved);

        // A catalog given the store maps the user rule-set id to the saved profile. A catalog
        // without the store maps the same id to the default profile.
        var catalog = new DefaultRuleSetCatalog(store);
        Assert.Equal(saved, catalog.GetRequired(JsonUserRuleSetStore.RuleSetId).Profile);
        Assert.Equal(new CalculationProfile(), catalog.GetRequired("KYUSEI_STANDARD").Profile);
        Assert.Equal(new CalculationProfile(), new DefaultRuleSetCatalog().GetRequired(JsonUserRuleSetStore.RuleSetId).Profile);
        // The catalog holds five rule sets, the user one included.
        Assert.Equal(5, catalog.GetAll().Count);
        var ex = Assert.Throws<InvalidOperationException>(() => catalog.GetRequired("standard"));
        // The error for an unknown id mentions KYUSEI_STANDARD.
        Assert.Contains("KYUSEI_STANDARD", ex.Message);

        File.WriteAllText(path, "{ broken");
        // A corrupt file reads as null instead of throwing.
        Assert.Null(store.Load());
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }
}
