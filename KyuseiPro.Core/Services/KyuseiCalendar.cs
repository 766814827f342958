/*
 * Converts a moment on the Japanese clock into solar-calendar positions and nine-star numbers. A
 * lazily loaded table of term boundaries, kept in ascending order, drives the year, month and
 * per-year queries, which either binary-search or scan it. Date mode moves every boundary to
 * midnight of its day. Day stars come from a second lazily built table of switch days, computed
 * from an approximate solar longitude and the sixty-day cycle, and the hour star reuses the day
 * result. Every input DateTime is read as +09:00 wall-clock time, whatever its Kind.
 */
using System.Collections.Frozen;
using System.Globalization;
using System.Text;
using KyuseiPro.Core.Domain;

namespace KyuseiPro.Core.Services;

/// <summary>節入り暦：SolarTerms / SetsuMonth / SetsuYear / SetsuMonthsOfYear と、年・月・日・時の九星および干支。
/// 年の切替 = 立春、月の切替 = 各月の節入り（時刻基準または日付基準を選択可）。</summary>
public static class KyuseiCalendar
{
    /// <summary>
    /// A fixed +09:00 offset with no daylight saving; every offset this class builds uses it.
    /// </summary>
    private static readonly TimeSpan JstOffset = TimeSpan.FromHours(9);
    private const string ResourceSuffix = "solar_terms_jst.csv";

    /// <summary>
    /// Built on first access and shared afterwards; because this is a Lazy with a factory, a
    /// failure while loading is rethrown on every later access instead of being retried.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<SolarTermBoundary>> TermsLazy =
        new(LoadTerms);

    public static IReadOnlyList<SolarTermBoundary> SolarTerms => TermsLazy.Value;

    /// <summary>
    /// CSV は Core アセンブリの埋め込みリソース。
    /// </summary>
    private static IReadOnlyList<SolarTermBoundary> LoadTerms()
    {
        // The resource is matched by a case-insensitive name suffix and the first match wins, so
        // the namespace prefix in the manifest name does not matter.
        var asm = typeof(KyuseiCalendar).Assembly;
        var name = asm.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith(ResourceSuffix, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException(
                $"埋め込みリソース '{ResourceSuffix}' が見つかりません。利用可能: "
                + string.Join(", ", asm.GetManifestResourceNames()));
        using var stream = asm.GetManifestResourceStream(name)
            ?? throw new InvalidOperationException($"埋め込みリソース '{name}' を開けませんでした。");
        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        var list = new List<SolarTermBoundary>(2500);
        string? line;
        var first = true;
        while ((line = reader.ReadLine()) is not null)
        {
            // Only the first line is dropped as a header, even if it is blank; later blank lines
            // are skipped.
            if (first)
            {
                first = false; // ヘッダ行をスキップ
                continue;
            }

            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            // Fields are split on bare commas with no quoting, so no field may contain a comma.
            // The first column must be a minute-precision timestamp with an explicit offset, the
            // second an integer and the fourth the term name.
            var c = line.Split(',');
            if (c.Length < 4)
            {
                throw new InvalidOperationException(
                    $"{ResourceSuffix} の列数が不足しています: '{line}'");
            }

            var start = DateTimeOffset.ParseExact(
                c[0], "yyyy-MM-dd'T'HH:mmzzz", CultureInfo.InvariantCulture);
            // Rows are kept in file order; the binary search and the early break in SetsuYear both
            // need them to be ascending by start.
            list.Add(new SolarTermBoundary(
                start, int.Parse(c[1], CultureInfo.InvariantCulture), c[3]));
        }

        if (list.Count == 0)
        {
            throw new InvalidOperationException($"{ResourceSuffix} が空です。");
        }

        return list;
    }

    /// <summary>
    /// Kind is discarded, so even a Utc DateTime is read as Japanese wall-clock time: 00:00 with
    /// Kind Utc becomes 00:00 +09:00, not 09:00.
    /// </summary>
    private static DateTimeOffset ToJst(DateTime momentJst) =>
        new(DateTime.SpecifyKind(momentJst, DateTimeKind.Unspecified), JstOffset);

    /// <summary>
    /// In date mode a boundary counts from 00:00 +09:00 on the calendar date of its stored start. A
    /// term beginning at 17:27 therefore already applies to that morning.
    /// </summary>
    private static DateTimeOffset EffectiveStart(SolarTermBoundary term, bool dateMode) =>
        dateMode
            ? new DateTimeOffset(
                term.StartJst.Year, term.StartJst.Month, term.StartJst.Day, 0, 0, 0, JstOffset)
            : term.StartJst;

    /// <summary>指定モーメント以前に入る最後の節（二分探索）。</summary>
    private static SolarTermBoundary? LastTermAtOrBefore(DateTimeOffset momentJst, bool dateMode)
    {
        // Finds the highest index whose effective start is not after the moment; found stays −1
        // when the moment precedes the first row, which yields null.
        var terms = SolarTerms;
        var lo = 0;
        var hi = terms.Count - 1;
        var found = -1;
        while (lo <= hi)
        {
            var mid = (lo + hi) / 2;
            if (EffectiveStart(terms[mid], dateMode) <= momentJst)
            {
                found = mid;
                lo = mid + 1;
            }
            else
            {
                hi = mid - 1;
            }
        }

        return found < 0 ? null : terms[found];
    }

    /// <summary>節年判定（直前の立春の年）。</summary>
    public static int SetsuYear(DateTime momentJst, YearBoundaryMode mode)
    {
        var m = ToJst(momentJst);
        // Any mode other than RisshunDate uses the exact start time.
        var dateMode = mode == YearBoundaryMode.RisshunDate;
        var terms = SolarTerms;
        var best = int.MinValue;
        // A linear scan over the 立春 rows only. It stops at the first one still in the future, so
        // best ends up holding the year of the last one already passed.
        foreach (var t in terms)
        {
            if (t.TermName != "立春")
            {
                continue;
            }

            if (EffectiveStart(t, dateMode) > m)
            {
                break;
            }

            best = t.StartJst.Year;
        }

        // A moment before the first 立春 in the table is assigned to the year before it instead of
        // throwing.
        return best == int.MinValue
            ? terms.First(t => t.TermName == "立春").StartJst.Year - 1
            : best;
    }

    /// <summary>節年の立春（年区間の開始）。</summary>
    public static DateTimeOffset RisshunOf(int setsuYear) =>
        SolarTerms.First(t => t.TermName == "立春" && t.StartJst.Year == setsuYear).StartJst;

    /// <summary>節月判定。戻り値：(連番, 月番号, 区間開始, 節名)</summary>
    public static (int SerialMonth, int MonthNo, DateTimeOffset TermStartJst, string TermName) SetsuMonth(
        DateTime momentJst, MonthBoundaryMode mode)
    {
        var m = ToJst(momentJst);
        var dateMode = mode == MonthBoundaryMode.SetsuDate;
        // Unlike SetsuYear, a moment before the first row throws here.
        var term = LastTermAtOrBefore(m, dateMode)
                   ?? throw new ArgumentOutOfRangeException(
                       nameof(momentJst), momentJst, "節入り master（1900–2101）の範囲外です。");
        // The serial counts calendar months of the term's start, year*12 + month − 1. A boundary
        // in February of 2024 gives 24289 and MonthNo 2, so MonthNo is the calendar month, not a
        // position within the solar year.
        return (
            term.StartJst.Year * 12 + (term.StartJst.Month - 1),
            term.StartJst.Month,
            term.StartJst,
            term.TermName);
    }

    /// <summary>生年月日の年・月境界判定：生年月日の 00:00 と 23:59 で
    /// 節年または節月の判定が分かれるか。
    /// true は、同じ日付でも 00:00 と 23:59 で該当する年または月が異なることを意味する。</summary>
    public static (bool YearBoundaryConfirm, bool MonthBoundaryConfirm) CheckBirthDateBoundary(
        DateOnly birthDate, CalculationProfile calc)
    {
        // In date mode every boundary sits at midnight, so both probes always fall in the same
        // interval and both flags stay false; only time mode can report a split day.
        var start = birthDate.ToDateTime(TimeOnly.MinValue);
        var end = birthDate.ToDateTime(new TimeOnly(23, 59));
        var yearStart = SetsuYear(start, calc.YearBoundary);
        var yearEnd = SetsuYear(end, calc.YearBoundary);
        var monthStart = SetsuMonth(start, calc.MonthBoundary).SerialMonth;
        var monthEnd = SetsuMonth(end, calc.MonthBoundary).SerialMonth;
        return (yearStart != yearEnd, monthStart != monthEnd);
    }

    /// <summary>当該節年の 12 節。</summary>
    public static IReadOnlyList<SolarTermBoundary> SetsuMonthsOfYear(int setsuYear)
    {
        // The window runs from February of setsuYear through January of the next year; for 2024
        // that is serials 24289 up to 24300.
        var baseSerial = setsuYear * 12 + 1;
        var result = new List<SolarTermBoundary>(12);
        foreach (var t in SolarTerms)
        {
            var serial = t.StartJst.Year * 12 + (t.StartJst.Month - 1);
            if (serial >= baseSerial && serial < baseSerial + 12)
            {
                result.Add(t);
            }
        }

        // Exactly twelve hits are required, so this relies on the table holding one boundary per
        // calendar month.
        if (result.Count != 12)
        {
            throw new ArgumentOutOfRangeException(
                nameof(setsuYear), setsuYear,
                $"節年 {setsuYear} の12節を master から取得できません（{result.Count} 件）。");
        }

        return result;
    }

    /// <summary>年星番（1864 基準）。</summary>
    public static int YearStarNo(int setsuYear) => (-(setsuYear - 1864) % 9 + 9) % 9 + 1;

    /// <summary>月星番（連番 22367 基準）。</summary>
    public static int MonthStarNo(int serialMonth) => (-(serialMonth - MonthStarBase) % 9 + 9) % 9 + 1;

    /// <summary>
    /// Both star numbers count down by one per step and wrap from 1 to 9. Year 1864 gives 1, 1865
    /// gives 9 and 2024 gives 3. A serial equal to this base gives 1; serial 24289 is 1922 past it,
    /// 1922 mod 9 = 5, so its month star is 5.
    /// </summary>
    private const int MonthStarBase = 22367;

    // ---------------------- 日家九星：遁の切替 ----------------------

    /// <summary>遁の切替点：Day から LengthDays 日間（半開区間）が同じ遁。</summary>
    private sealed record TonSwitch(DateOnly Day, bool IsYouton, int StartStar, int LengthDays);

    /// <summary>
    /// The table is built once, on the first day query. Because it starts in 1898, days early in
    /// 1900 still find a preceding switch.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<TonSwitch>> SwitchesLazy = new(
        () => BuildSwitches(1898, 2102));

    /// <summary>冬至・夏至に最も近い甲子を切替日として遁の切替表を構築する。</summary>
    private static IReadOnlyList<TonSwitch> BuildSwitches(int startYear, int endYear)
    {
        // 冬至近傍の甲子から陽遁（起点 1）、夏至近傍の甲子から陰遁（起点 9）。
        var entries = new List<(DateOnly Day, bool IsYouton, int Star)>();
        // prev is the last accepted switch day; the very first candidate is taken without a gap
        // check.
        DateOnly? prev = null;
        for (var yr = startYear; yr <= endYear; yr++)
        {
            // Each year yields its summer candidate first (inton, star 9) and then its winter one
            // (youton, star 1), which keeps the entries in date order.
            foreach (var (winter, youton) in
                     new (bool, bool)[] { (false, false), (true, true) })
            {
                var center = NearestKoshi(SolsticeDateJst(yr, winter));
                if (prev is null)
                {
                    entries.Add((center, youton, youton ? 1 : 9));
                    prev = center;
                    continue;
                }

                // 間隔 180/210 日はそのまま切替、240 日は前回 + 210 日で閏遁として切替。
                var gap = center.DayNumber - prev.Value.DayNumber;
                // 甲子 days are always a multiple of 60 days apart, so consecutive solstice
                // candidates differ by 180 or 240 days. A gap of 210 only follows a leap switch,
                // because the next candidate then lies 60k − 210 days away.
                if (gap == 180 || gap == 210)
                {
                    entries.Add((center, youton, youton ? 1 : 9));
                    prev = center;
                }
                else if (gap == 240)
                {
                    // A 240-day gap is replaced by a switch 210 days after prev, with start star 7
                    // for youton or 3 for inton. The candidate itself is not added, and the next
                    // gap is measured from this day.
                    var mid = prev.Value.AddDays(210);
                    // 閏遁の切替日は甲午（30）でなければならない
                    if (KanshiIndex(mid) != 30)
                    {
                        throw new InvalidOperationException(
                            $"閏遁の切替日が甲午ではありません: {mid:yyyy-MM-dd} {KanshiName(KanshiIndex(mid))}");
                    }

                    entries.Add((mid, youton, youton ? 7 : 3));
                    prev = mid;
                }
                else
                {
                    // Any other gap aborts the build, and through the Lazy every later day query
                    // then fails too.
                    throw new InvalidOperationException(
                        $"想定外の切替間隔 {gap} 日（prev={prev:yyyy-MM-dd}, cand={center:yyyy-MM-dd}, {yr} {(winter ? "冬至" : "夏至")}）。");
                }
            }
        }

        var list = new List<TonSwitch>(entries.Count);
        for (var i = 0; i < entries.Count; i++)
        {
            // Length is the distance to the next switch. The last switch gets 0, although later
            // days still count from it.
            var length = i + 1 < entries.Count
                ? entries[i + 1].Day.DayNumber - entries[i].Day.DayNumber
                : 0;
            list.Add(new TonSwitch(
                entries[i].Day, entries[i].IsYouton, entries[i].Star,
                length));
        }

        return list;
    }

    // 中心日に最も近い甲子（KanshiIndex == 0）を返す（等距離なら前方）
    private static DateOnly NearestKoshi(DateOnly center)
    {
        // left is the 甲子 at or before center, and right is the next one 60 days on. With kan 30
        // both are 30 days away and the earlier one wins; with kan 0 center itself is returned.
        var kan = KanshiIndex(center);
        var left = center.AddDays(-kan);
        var right = left.AddDays(60);
        return (center.DayNumber - left.DayNumber) <= (right.DayNumber - center.DayNumber) ? left : right;
    }

    // 太陽黄経の二分法で夏至/冬至の JST 日付を求める
    private static DateOnly SolsticeDateJst(int year, bool winter)
    {
        var targetDeg = winter ? 270.0 : 90.0;
        // The search starts from 12:00 JST on the 21st, converted to UTC, and brackets five days
        // on each side. It assumes the solstice lies in that window and that longitude rises
        // through it.
        var approxUtc = new DateTime(year, winter ? 12 : 6, 21, 12, 0, 0, DateTimeKind.Unspecified) - JstOffset;
        var lo = approxUtc.AddDays(-5);
        var hi = approxUtc.AddDays(5);
        for (var i = 0; i < 64; i++)
        {
            var mid = lo + new TimeSpan((hi - lo).Ticks / 2);
            var deg = SolarApparentLongitude(mid);
            var diff = SignedAngleDelta(deg, targetDeg);
            // A negative delta means the sun has not yet reached the target, so the crossing lies
            // later. Sixty-four halvings shrink the ten-day window to well under one tick.
            if (diff < 0) lo = mid;
            else hi = mid;
        }

        var solstice = lo + new TimeSpan((hi - lo).Ticks / 2);
        // The crossing is shifted back to JST before the date is taken, so a crossing at 20:00 UTC
        // lands on the next JST day.
        return DateOnly.FromDateTime(solstice + JstOffset);
    }

    /// <summary>
    /// Maps the difference into [−180, 180) so that wraparound at 0° works: value 359 with target 1
    /// gives −2.
    /// </summary>
    private static double SignedAngleDelta(double value, double target) => PosMod(value - target + 180, 360) - 180;
    private static double PosMod(double x, double m) { var r = x % m; return r < 0 ? r + m : r; }

    // Meeus 系簡易太陽黄経（視黄経、°）
    private static double SolarApparentLongitude(DateTime valueUtc)
    {
        // d is Julian centuries from J2000.0. l is the mean longitude, m the mean anomaly in
        // radians and c the equation of center, and the terms using omega apply the aberration and
        // nutation corrections.
        var d = (JulianDayFloat(valueUtc) - 2451545.0) / 36525.0;
        var l = PosMod(280.46646 + d * (36000.76983 + d * 0.0003032), 360);
        var m = 0.017453292519943295 * PosMod(357.52911 + d * (35999.05029 - 0.0001537 * d), 360);
        var c = (1.914602 - d * (0.004817 + 0.000014 * d)) * Math.Sin(m)
                + (0.019993 - 0.000101 * d) * Math.Sin(2 * m)
                + 0.000289 * Math.Sin(3 * m);
        var omega = 0.017453292519943295 * (125.04 - 1934.136 * d);
        return PosMod(l + c - 0.00569 - 0.00478 * Math.Sin(omega), 360);
    }

    // valueUtc は UTC として解釈して Floor 演算。
    private static double JulianDayFloat(DateTime valueUtc)
    {
        // Only the date and time fields are read, so Kind is ignored. The −1524.5 term makes
        // midnight fall on a half day.
        var year = valueUtc.Year;
        var month = valueUtc.Month;
        var day = valueUtc.Day;
        var dayFrac = (valueUtc.Hour + valueUtc.Minute / 60.0 + valueUtc.Second / 3600.0) / 24.0;
        // January and February count as months 13 and 14 of the previous year, so leap days fall
        // at the end of the counting year. b is the Gregorian correction and is applied to every
        // date.
        if (month <= 2) { year -= 1; month += 12; }
        var a = year / 100;
        var b = 2 - a + a / 4;
        return Math.Floor(365.25 * (year + 4716)) + Math.Floor(30.6001 * (month + 1)) + day + b - 1524.5 + dayFrac;
    }

    /// <summary>指定日の日家九星・遁・干支。</summary>
    public static KyuseiDayInfo GetDayInfo(DateOnly day)
    {
        var switches = SwitchesLazy.Value;
        var lo = 0;
        var hi = switches.Count - 1;
        var found = -1;
        while (lo <= hi)
        {
            var mid = (lo + hi) / 2;
            // Finds the last switch on or before day; only days before the first switch throw.
            if (switches[mid].Day <= day)
            {
                found = mid;
                lo = mid + 1;
            }
            else
            {
                hi = mid - 1;
            }
        }

        if (found < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(day), day, "日家九星の対応範囲（1900–2100）より前の日付です。");
        }

        var sw = switches[found];
        var diff = day.DayNumber - sw.Day.DayNumber;
        int star;
        if (sw.IsYouton)
        {
            // Youton counts up from the start star: StartStar 1 with diff 10 gives ((0 + 10) % 9)
            // + 1 = 2.
            star = ((sw.StartStar - 1 + diff) % 9) + 1;
        }
        else
        {
            // Inton counts down: StartStar 9 with diff 1 gives 8. Adding 9 keeps the remainder
            // non-negative for large diffs.
            star = ((sw.StartStar - 1 - diff) % 9 + 9) % 9 + 1;
        }

        var kan = KanshiIndex(day);
        // The last two flags mark the switch day itself and a leap switch, the only one that starts
        // at star 7 or 3.
        return new KyuseiDayInfo(
            day,
            JulianDayNumber(day),
            kan,
            KanshiName(kan),
            star,
            sw.IsYouton,
            sw.IsYouton ? "陽遁" : "陰遁",
            day == sw.Day,
            sw.StartStar is 3 or 7);
    }

    // ---------------------- 干支 ----------------------

    // 年干支：（節年 − 4）を起点とする（西暦 4 年 = 甲子）。
    public static long JulianDayNumber(DateOnly day)
    {
        // Integer arithmetic throughout: a is 1 for January and February, which moves the year
        // start to March. Consecutive days differ by one, so KanshiIndex advances by one per day
        // and repeats every 60.
        long a = (14 - day.Month) / 12, y = day.Year + 4800 - a, m = day.Month + 12 * a - 3;
        return day.Day + (153 * m + 2) / 5 + 365 * y + y / 4 - y / 100 + y / 400 - 32045;
    }

    public static int KanshiIndex(DateOnly day) => (int)((JulianDayNumber(day) + 49) % 60);
    /// <summary>
    /// The stem comes from index mod 10 and the branch from index mod 12, so index 54 uses stem 4
    /// and branch 6. The double modulo keeps negative indices in range.
    /// </summary>
    public static string KanshiName(int index) => $"{KyuseiStarTables.Stems[((index % 10) + 10) % 10]}{KyuseiStarTables.Branches[((index % 12) + 12) % 12]}";
    /// <summary>
    /// Year 4 maps to index 0 in both tables; year 2024 gives stem 0 and branch 4.
    /// </summary>
    public static string YearKanshiName(int setsuYear) => $"{KyuseiStarTables.Stems[(((setsuYear - 4) % 10) + 10) % 10]}{KyuseiStarTables.Branches[(((setsuYear - 4) % 12) + 12) % 12]}";
    public static int YearBranchIndex(int setsuYear) => (((setsuYear - 4) % 12) + 12) % 12;

    // ---------------------- 時家九星 ----------------------

    public static int HourIndex(TimeOnly time) => ((time.Hour + 1) / 2) % 12;

    /// <summary>時家九星：23 時以降は翌日の日家で判定し、日支の組と時支で表を引く。</summary>
    public static int HourStarNo(DateOnly date, TimeOnly time)
    {
        // From 23:00 on, the next day's info is used. This matches HourIndex, which puts hours 23
        // and 0 in block 0, hours 1–2 in block 1, and so on up to hours 21–22 in block 11.
        var info = GetDayInfo(time.Hour >= 23 ? date.AddDays(1) : date);
        // KanshiIndex % 12 is the day's branch index, the same one KanshiName uses.
        var group = KyuseiStarTables.DayBranchGroup(info.KanshiIndex % 12);
        return KyuseiStarTables.HourStar(info.IsYouton, group, HourIndex(time));
    }
}
