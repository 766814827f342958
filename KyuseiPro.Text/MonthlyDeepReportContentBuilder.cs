/*
 * Picks one monthly fortune for each calendar month of the given year and pairs it with its palace
 * theme and a stored reading. Returns these with a year-independent inclination-palace
 * description.
 */
using KyuseiPro.Application.Operations;
using KyuseiPro.Core.Domain;
using KyuseiPro.Core.Services;
using KyuseiPro.Text.Library;

namespace KyuseiPro.Text;

/// <summary>月別深掘り・傾斜一文を組み立てる（FortuneKit には依存しない）。</summary>
public static class MonthlyDeepReportContentBuilder
{
    public sealed record BuildResult(
        IReadOnlyList<MonthlyDoukaiDetail> MonthlyDetails,
        string KeishaNarrative);

    public static BuildResult Build(IKyuseiCalculationEngine engine, KyuseiChart chart, int year)
    {
        // Fetches three years so months that start before January or run past December are still
        // present, then sorts by start so the first match found is the earliest.
        var monthly = engine.BuildMonthlyFortunes(chart, year - 1)
            .Concat(engine.BuildMonthlyFortunes(chart, year))
            .Concat(engine.BuildMonthlyFortunes(chart, year + 1))
            .OrderBy(m => m.SetsuStart)
            .ToList();

        var monthlyDetails = new List<MonthlyDoukaiDetail>(12);
        for (var m = 1; m <= 12; m++)
        {
            var monthStart = new DateOnly(year, m, 1);
            var monthEnd = new DateOnly(year, m, DateTime.DaysInMonth(year, m));
            // Takes the month starting inside this calendar month. If none starts there, it takes
            // the latest one that began before day 1.
            var row = monthly.FirstOrDefault(x => x.SetsuStart >= monthStart && x.SetsuStart <= monthEnd)
                      ?? monthly.Where(x => x.SetsuStart <= monthStart)
                          .OrderByDescending(x => x.SetsuStart)
                          .FirstOrDefault();
            if (row is null)
            {
                // Leaves the month out, so the result can hold fewer than twelve entries.
                continue;
            }

            var theme = KyuseiReadingMaster.DoukaiTheme(row.DoukaiPalace);
            var entry = DoukaiFortuneLibrary.Find(chart.Honmei.No, row.DoukaiPalace);
            // The title and body stay null when no stored reading matches.
            monthlyDetails.Add(new MonthlyDoukaiDetail(m, row, theme, entry?.Title, entry?.Body));
        }

        var keisha = KyuseiReadingMaster.KeishaDescription(chart.KeishaPalace);
        return new BuildResult(monthlyDetails, keisha);
    }
}
