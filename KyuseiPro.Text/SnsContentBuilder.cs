/*
 * Turns Core calendar data, star tables and engine results into SNS cards: the daily card joins
 * day info with its day star's table entry, the monthly card picks one row from three years of
 * monthly fortunes, and the yearly card maps each star's year-plate direction to a palace phase
 * and theme. The static methods share no state.
 */
using KyuseiPro.Core.Domain;
using KyuseiPro.Core.Services;

namespace KyuseiPro.Text;

/// <summary>
/// SNS 投稿用の、暦と九星のコンテンツ組み立てサービス。
/// 計算ルールは UI に持ち込まず、Core 層に集約する。
/// </summary>
public static class SnsContentBuilder
{
    public static SnsTodayNichibanCard BuildTodayNichiban(DateOnly date)
    {
        // DayStarNo from the day info selects the star whose name and keywords fill the card.
        var info = KyuseiCalendar.GetDayInfo(date);
        var star = KyuseiStarTables.Get(info.DayStarNo);
        return new SnsTodayNichibanCard(date, info.KanshiName, star.Name, info.TonType, star.Keywords);
    }

    /// <summary>
    /// 指定月の本命・月命と吉方位。月ごとの判定は Core のエンジンを用いる。
    /// </summary>
    public static SnsMonthlyKippouCard BuildMonthlyKippou(
        IKyuseiCalculationEngine engine,
        KyuseiChart referenceChart,
        DateOnly monthAnchor)
    {
        // Rows from three years are merged so rows near a year boundary are candidates, and
        // sorting by SetsuStart makes FirstOrDefault below pick the earliest.
        var monthly = engine.BuildMonthlyFortunes(referenceChart, monthAnchor.Year - 1)
            .Concat(engine.BuildMonthlyFortunes(referenceChart, monthAnchor.Year))
            .Concat(engine.BuildMonthlyFortunes(referenceChart, monthAnchor.Year + 1))
            .OrderBy(m => m.SetsuStart)
            .ToList();
        // 指定月内に節入りする行を優先し、無ければ月初以前で最も新しい節入りの行を用いる。
        var monthStart = new DateOnly(monthAnchor.Year, monthAnchor.Month, 1);
        // Last day of the month, e.g. 29 for February 2024.
        var monthEnd = new DateOnly(monthAnchor.Year, monthAnchor.Month, DateTime.DaysInMonth(monthAnchor.Year, monthAnchor.Month));
        // The final First throws if no row starts on or before the month start.
        var row = monthly.FirstOrDefault(x => x.SetsuStart >= monthStart && x.SetsuStart <= monthEnd)
                ?? monthly.Where(x => x.SetsuStart <= monthStart).OrderByDescending(x => x.SetsuStart).First();
        // Only directions flagged IsKippou are kept, as display names, so the list may be empty.
        var kippou = row.Directions.Where(d => d.IsKippou).Select(d => KyuseiStarTables.DirectionName(d.Direction)).ToList();
        return new SnsMonthlyKippouCard(monthStart, referenceChart.Honmei.Name, referenceChart.Getsumei.Name, kippou);
    }

    /// <summary>
    /// 指定年の年盤における、各星の同会宮の位相と主要テーマ。
    /// </summary>
    public static SnsYearlyStarThemesCard BuildYearlyStarThemes(IKyuseiCalculationEngine engine, int year)
    {
        var time = new TimeOnly(12, 0);
        // Noon on 1 July is the sample moment for the year; First throws if no Year plate is
        // returned.
        var plate = engine.BuildPlates(new DateOnly(year, 7, 1).ToDateTime(time), false).First(pl => pl.Kind == PlateKind.Year);
        var rows = new List<SnsYearlyStarThemeRow>(9);
        foreach (var starNo in Enumerable.Range(1, 9))
        {
            // First throws unless every star from 1 to 9 sits in some direction of the plate.
            var dir = plate.Stars.First(kv => kv.Value == starNo).Key;
            var palace = KyuseiStarTables.PalaceOfDirection(dir);
            var (phaseName, _, symbol) = KyuseiStarTables.DoukaiPhase(palace, FortuneCurveModel.StandardAction);
            var star = KyuseiStarTables.Get(starNo);
            rows.Add(new SnsYearlyStarThemeRow(starNo, star.Name, phaseName, symbol, KyuseiReadingMaster.DoukaiTheme(palace)));
        }

        return new SnsYearlyStarThemesCard(year, rows);
    }
}
