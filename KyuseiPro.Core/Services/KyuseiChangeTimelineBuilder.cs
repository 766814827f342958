/*
 * Turns a chart and a date range into a dated list of change points: yearly palace switches,
 * changes in the set of lucky directions, and monthly palace switches. Both paths ask the engine
 * for rows covering padded fiscal years, walk adjacent pairs, and keep a change only if the later
 * row's start date falls inside the range. Yearly rows carry no start date, so each one is dated
 * by probing the engine's year plate in early February. The cockpit builder reuses that probe to
 * decide the current fiscal year.
 */
using KyuseiPro.Core.Domain;

namespace KyuseiPro.Core.Services;

/// <summary>
/// 年月の変化点タイムラインの生成。
/// 年運側は <see cref="IKyuseiCalculationEngine.BuildAnnualRange"/>、月運側は <see cref="IKyuseiCalculationEngine.BuildMonthlyFortunes"/> を
/// 期間の前後に余白を取って取得し、隣り合う項目の差分のうち期間内に入るものを変化点として拾う。
/// </summary>
public static class KyuseiChangeTimelineBuilder
{
    public static IReadOnlyList<ChangeEvent> Build(
        IKyuseiCalculationEngine engine,
        KyuseiChart chart,
        DateOnly from,
        DateOnly to)
    {
        var result = new List<ChangeEvent>();
        // An empty or reversed range, including from equal to to, returns an empty list without
        // calling the engine.
        if (to <= from)
        {
            return result;
        }

        result.AddRange(BuildAnnualEvents(engine, chart, from, to));
        result.AddRange(BuildMonthlyEvents(engine, chart, from, to));

        // Annual and kippou events for the same year share the risshun date, so the ordinal
        // category sort fixes their relative order on equal dates.
        return result
            .OrderBy(e => e.Date)
            .ThenBy(e => e.Category, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// 年運の同会方位・吉方位入れ替わり。前年の行との比較だけが差分の対象で、日付はその年の立春日とする。
    /// 取得レンジは <c>from</c> の年度の前に1年、<c>to</c> の年度の後に2年の余白を取る。
    /// </summary>
    private static IEnumerable<ChangeEvent> BuildAnnualEvents(
        IKyuseiCalculationEngine engine, KyuseiChart chart, DateOnly from, DateOnly to)
    {
        // With from 2024-03-01 and to 2025-01-15, both map to fiscal year 2024, so years 2023 to
        // 2026 are requested, a count of 4. The earliest row only serves as the previous row for
        // the first year in range.
        int firstYear = ApproxSetsuYear(from) - 1;
        int lastYear = ApproxSetsuYear(to) + 2;
        IReadOnlyList<AnnualFortuneRow> rows = engine.BuildAnnualRange(chart, firstYear, lastYear - firstYear + 1);
        var events = new List<ChangeEvent>();
        // The loop starts at 1 because each row is compared with the one before it, so a single
        // returned row produces no events.
        for (int i = 1; i < rows.Count; i++)
        {
            AnnualFortuneRow prev = rows[i - 1];
            AnnualFortuneRow cur = rows[i];
            // A year's change is kept only when its probed risshun day itself lies between from
            // and to, both ends inclusive.
            DateOnly risshun = FindRisshunDate(engine, cur.Year);
            if (risshun < from || risshun > to)
            {
                continue;
            }

            if (prev.DoukaiPalace != cur.DoukaiPalace)
            {
                events.Add(new ChangeEvent(
                    Date: risshun,
                    Category: "年運",
                    Title: $"同会が{KyuseiStarTables.PalaceName(prev.DoukaiPalace)}から{KyuseiStarTables.PalaceName(cur.DoukaiPalace)}へ切り替わります",
                    Detail: $"{cur.Year}年　{cur.PhaseName}{cur.Symbol}（前年は{prev.PhaseName}{prev.Symbol}）"));
            }

            // Only directions flagged IsKippou are compared, and they are compared as sets, so the
            // same directions in a different order do not count as a change.
            var prevKippou = KippouDirections(prev);
            var curKippou = KippouDirections(cur);
            if (!prevKippou.SetEquals(curKippou))
            {
                // gained holds directions that became lucky this year and lost holds those that
                // stopped being lucky; a set {X, Y} becoming {Y, Z} gives gained Z and lost X.
                var gained = curKippou.Except(prevKippou).Select(KyuseiStarTables.DirectionName).ToList();
                var lost = prevKippou.Except(curKippou).Select(KyuseiStarTables.DirectionName).ToList();
                string detail =
                    (gained.Count == 0 ? "" : $"新たに吉方: {string.Join("・", gained)}。")
                    + (lost.Count == 0 ? "" : $"吉方から外れる: {string.Join("・", lost)}。");
                events.Add(new ChangeEvent(
                    Date: risshun,
                    Category: "吉方位",
                    Title: $"{cur.Year}年の吉方位が入れ替わります",
                    Detail: string.IsNullOrEmpty(detail) ? "吉方位の組み合わせが変わります。" : detail));
            }
        }

        return events;
    }

    private static HashSet<Direction> KippouDirections(AnnualFortuneRow row) =>
        row.Directions.Where(d => d.IsKippou).Select(d => d.Direction).ToHashSet();

    /// <summary>
    /// 月運の同会切り替わり（節入り日ごと）。前後1年度の余白を含めて年度ごとの月運を集め、節入り日順に並べて
    /// 隣接する項目の <c>DoukaiPalace</c> を比較する。
    /// </summary>
    private static IEnumerable<ChangeEvent> BuildMonthlyEvents(
        IKyuseiCalculationEngine engine, KyuseiChart chart, DateOnly from, DateOnly to)
    {
        // Only one year of padding is added on each side here. Merging neighbouring fiscal years
        // lets the first month of a year be compared with the last month of the year before.
        int firstYear = ApproxSetsuYear(from) - 1;
        int lastYear = ApproxSetsuYear(to) + 1;
        var merged = new List<MonthlyFortuneRow>();
        for (int y = firstYear; y <= lastYear; y++)
        {
            merged.AddRange(engine.BuildMonthlyFortunes(chart, y));
        }

        // Sorting by SetsuStart joins the per-year lists into one chronological sequence, so
        // adjacent pairs can cross fiscal-year boundaries.
        List<MonthlyFortuneRow> ordered = merged.OrderBy(r => r.SetsuStart).ToList();
        var events = new List<ChangeEvent>();
        for (int i = 1; i < ordered.Count; i++)
        {
            MonthlyFortuneRow prev = ordered[i - 1];
            MonthlyFortuneRow cur = ordered[i];
            // Both bounds are inclusive, the same as in the annual check.
            if (cur.SetsuStart < from || cur.SetsuStart > to)
            {
                continue;
            }

            if (prev.DoukaiPalace != cur.DoukaiPalace)
            {
                events.Add(new ChangeEvent(
                    Date: cur.SetsuStart,
                    Category: "月運",
                    Title: $"月運の同会が{KyuseiStarTables.PalaceName(prev.DoukaiPalace)}から{KyuseiStarTables.PalaceName(cur.DoukaiPalace)}へ切り替わります",
                    Detail: $"{cur.SetsuStart:yyyy年M月d日}節入り　{cur.PhaseName}{cur.Symbol}"));
            }
        }

        return events;
    }

    /// <summary>指定年の立春日の解決。2月2日〜7日のうち年盤の中宮が前日から変わる最初の日を返し、見つからなければ2月4日とする。</summary>
    internal static DateOnly FindRisshunDate(IKyuseiCalculationEngine engine, int setsuYear)
    {
        // Every probe uses noon on its day, so the result depends only on the date.
        var time = new TimeOnly(12, 0);
        // Feb 1 is the baseline, and each day from Feb 2 is compared with the day before it. If
        // the center star is the same from Feb 1 to Feb 3 and different on Feb 4, Feb 4 is
        // returned.
        int previousCenter = engine.BuildPlates(new DateOnly(setsuYear, 2, 1).ToDateTime(time), false).First(p => p.Kind == PlateKind.Year).CenterStarNo;
        for (var d = new DateOnly(setsuYear, 2, 2); d <= new DateOnly(setsuYear, 2, 7); d = d.AddDays(1))
        {
            int center = engine.BuildPlates(d.ToDateTime(time), false).First(p => p.Kind == PlateKind.Year).CenterStarNo;
            if (center != previousCenter)
            {
                return d;
            }

            previousCenter = center;
        }

        // This line is reached when the year plate's center star is the same on every day from Feb
        // 1 to Feb 7.
        return new DateOnly(setsuYear, 2, 4);
    }

    /// <summary>2月10日より前は前年の節入り年度、それ以降は当年の節入り年度とする簡易判定。</summary>
    private static int ApproxSetsuYear(DateOnly date)
    {
        // This is a coarse rule with no engine call: 2025-02-05 maps to 2024 and 2025-02-10 maps
        // to 2025. Both callers pad the year range by at least one year on each side.
        if (date.Month == 1 || date is { Month: 2, Day: < 10 })
        {
            return date.Year - 1;
        }

        return date.Year;
    }
}
