/*
 * Builds the snapshot for one date. The fiscal year is found from that calendar year's risshun
 * date. The annual, monthly and daily engine rows for the date are then picked and packed together
 * with an approximate age.
 */
using KyuseiPro.Core.Domain;

namespace KyuseiPro.Core.Services;

/// <summary>
/// 今を機軸にした当年・当月・当日の状態だけを返す。
/// 数値は <c>BuildAnnualRange</c> / <c>BuildMonthlyFortunes</c> / <c>BuildDailyFortunes</c> が返す値をそのまま使う。
/// </summary>
public static class KyuseiCockpitSnapshotBuilder
{
    /// <summary>
    /// 指定した日を含む節入り年度の当年・当月・当日の状態を組み立てる。
    /// 当年は <c>BuildAnnualRange(年度, 1)</c> の先頭、当月は <c>BuildMonthlyFortunes(年度)</c>
    /// のうち <c>SetsuStart ≤ 基準日</c> の最大、当日は <c>BuildDailyFortunes(属する月)</c> のうち <c>Date == 基準日</c>。
    /// </summary>
    public static KyuseiCockpitSnapshot Build(IKyuseiCalculationEngine engine, KyuseiChart chart, DateOnly asOf)
    {
        // Only the years are subtracted, so someone born 1990-12-31 is 35 on 2025-01-01, and a
        // birth year later than asOf gives 0.
        int age = Math.Max(0, asOf.Year - chart.Profile.BirthDate.Year);

        // 「今」が属する節入り年度は、立春日より前なら前年度、以降なら当年度。
        int setsuYear = ResolveSetsuYear(engine, asOf);

        AnnualFortuneRow thisYear = engine.BuildAnnualRange(chart, setsuYear, 1)[0];

        var asOfDateTime = asOf.ToDateTime(TimeOnly.MinValue);
        // Picks the latest month of the fiscal year that has already begun by asOf.
        MonthlyFortuneRow thisMonth = engine.BuildMonthlyFortunes(chart, setsuYear)
            .Where(m => m.SetsuStart.ToDateTime(TimeOnly.MinValue) <= asOfDateTime)
            .OrderByDescending(m => m.SetsuStart)
            .FirstOrDefault()!;

        // Daily rows are fetched by calendar year and month, not by fiscal year.
        DailyFortuneRow today = engine.BuildDailyFortunes(chart, asOf.Year, asOf.Month)
            .First(d => d.Date == asOf);

        return new KyuseiCockpitSnapshot(thisYear, thisMonth, today, age);
    }

    /// <summary>
    /// 節入り年度の決定。起算日は立春日そのもの。
    /// </summary>
    private static int ResolveSetsuYear(IKyuseiCalculationEngine engine, DateOnly asOf)
    {
        DateOnly risshunDate = KyuseiChangeTimelineBuilder.FindRisshunDate(engine, asOf.Year);
        // With risshun on Feb 4, the date 2025-02-03 belongs to fiscal year 2024 and 2025-02-04
        // belongs to 2025.
        return asOf < risshunDate ? asOf.Year - 1 : asOf.Year;
    }
}
