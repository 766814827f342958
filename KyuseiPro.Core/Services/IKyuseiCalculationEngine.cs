/*
 * The contract for all calculations: Calculate turns a birth profile and its settings into a
 * chart, and most other members take that chart to build fortune tables, search lucky directions
 * or compare two charts.
 */
using KyuseiPro.Core.Domain;

namespace KyuseiPro.Core.Services;

public interface IKyuseiCalculationEngine
{
    KyuseiChart Calculate(BirthProfile profile, CalculationProfile calc);
    IReadOnlyList<AnnualFortuneRow> BuildAnnualRange(KyuseiChart chart, int startYear, int years);
    IReadOnlyList<MonthlyFortuneRow> BuildMonthlyFortunes(KyuseiChart chart, int year);
    IReadOnlyList<DailyFortuneRow> BuildDailyFortunes(KyuseiChart chart, int year, int month);
    IReadOnlyList<HourPlateRow> BuildHourPlates(DateOnly date);
    KichihouCalendarResult SearchKichihou(KyuseiChart chart, DateOnly from, DateOnly to, Direction? direction = null);
    MovingWindowResult SearchMovingWindows(KyuseiChart chart, int fromYear, int toYear, Direction? direction = null);
    KyuseiCompatibilityResult Analyze(KyuseiChart a, KyuseiChart b);
    /// <summary>
    /// Like BuildHourPlates, this needs no chart, so its plates depend only on the given moment and
    /// flag.
    /// </summary>
    IReadOnlyList<KyuseiPlate> BuildPlates(DateTime momentJst, bool includeHour);
    string? CheckBirthBoundaryWarning(BirthProfile profile, CalculationProfile calc);
}
