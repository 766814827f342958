/*
 * Collects each client's follow-up events that fall within a window of one to three months from
 * today: star transitions taken from the change timeline, plus the next birthday. Each client's
 * events are sorted by date. DetectAll runs Detect for every client and merges the results. A
 * client whose chart throws during calculation contributes no events at all.
 */
using FortuneKit.Domain;
using KyuseiPro.Core.Domain;

namespace KyuseiPro.Core.Services;

/// <summary>
/// 全 N 人の今後 N ヶ月内のフォロー対象イベントを検出する。
/// 本命G/月命G のトランジションはエンジンから取得し、誕生日は生年月日から求める。
/// </summary>
public static class KyuseiFollowUpDetector
{
    public static IReadOnlyList<FollowUpEvent> Detect(
        IKyuseiCalculationEngine engine,
        string customerId,
        string customerName,
        DateOnly birthDate,
        TimeOnly? birthTime,
        Gender gender,
        DateOnly today,
        int months,
        CalculationProfile? calcProfile = null)
    {
        var events = new List<FollowUpEvent>();
        // Months is clamped to 1..3, so 0 becomes one month and 12 becomes three; the end date is
        // inclusive.
        var until = today.AddMonths(Math.Clamp(months, 1, 3));
        KyuseiChart chart;
        try
        {
            chart = engine.Calculate(new BirthProfile(customerName, birthDate, birthTime, gender), calcProfile ?? DefaultProfile);
        }
        catch
        {
            // Any exception is swallowed, so a failed chart also drops that client's birthday
            // event.
            return events;
        }

        // 本命G/月命G のトランジション
        foreach (var ce in KyuseiChangeTimelineBuilder.Build(engine, chart, today, until))
        {
            events.Add(new FollowUpEvent(customerId, customerName, ce.Date, ce.Category, ce.Title, ce.Detail));
        }

        // 誕生日（直近）— 今年の誕生日が今日より後なら今年、そうでなければ来年
        var bd = NextBirthday(birthDate, today);
        if (bd <= until)
        {
            // Because bd is always after today, this is the age the client reaches on that day;
            // for example, born 1990 with bd in 2025 gives 35.
            int age = bd.Year - birthDate.Year;
            events.Add(new FollowUpEvent(customerId, customerName, bd, "誕生日", $"{age}歳の誕生日", $"{bd:M月d日}"));
        }

        return events.OrderBy(e => e.Date).ToList();
    }

    public static IReadOnlyList<FollowUpEvent> DetectAll(
        IKyuseiCalculationEngine engine,
        IEnumerable<(string Id, string Name, DateOnly BirthDate, TimeOnly? BirthTime, Gender Gender)> customers,
        DateOnly today,
        int months,
        CalculationProfile? calcProfile = null)
    {
        var all = new List<FollowUpEvent>();
        foreach (var c in customers)
        {
            all.AddRange(Detect(engine, c.Id, c.Name, c.BirthDate, c.BirthTime, c.Gender, today, months, calcProfile));
        }
        // Ties on date are broken by an ordinal name comparison, which keeps the order independent
        // of culture.
        return all.OrderBy(e => e.Date).ThenBy(e => e.CustomerName, StringComparer.Ordinal).ToList();
    }

    private static DateOnly NextBirthday(DateOnly birthDate, DateOnly today)
    {
        // The day is capped to the month's length, so 29 February becomes 28 February in non-leap
        // years; a candidate equal to today counts as passed and moves to next year.
        var candidate = new DateOnly(today.Year, birthDate.Month, Math.Min(birthDate.Day, DateTime.DaysInMonth(today.Year, birthDate.Month)));
        if (candidate <= today)
        {
            candidate = new DateOnly(today.Year + 1, birthDate.Month, Math.Min(birthDate.Day, DateTime.DaysInMonth(today.Year + 1, birthDate.Month)));
        }
        return candidate;
    }

    /// <summary>
    /// Detect uses this profile whenever calcProfile is null.
    /// </summary>
    public static readonly CalculationProfile DefaultProfile = new(
        YearBoundaryMode.RisshunExact,
        MonthBoundaryMode.SetsuExact,
        KippouSelectionMode.HonmeiAndGetsumei,
        true, false, true, true, true, FortuneCurveModel.StandardAction);
}
