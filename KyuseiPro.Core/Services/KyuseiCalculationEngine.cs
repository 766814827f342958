/*
 * Computes a nine-star chart from a birth profile and builds the year, month, day and hour
 * direction plates from which fortunes and direction judgements are read. Every plate comes from
 * BuildPlate, which rotates the fixed stars around a centre star and marks the Goousatsu,
 * Ankensatsu and "ha" directions. CollectSatsu and BuildJudgement turn a plate into per-direction
 * verdicts using the chart's honmei, getsumei and kichi star lists. The annual, monthly, daily,
 * travel-day and moving-window searches all reuse these builders. The moving-window search is
 * layered on the annual and monthly lists.
 */
using KyuseiPro.Core.Domain;

namespace KyuseiPro.Core.Services;

public sealed partial class KyuseiCalculationEngine : IKyuseiCalculationEngine
{
    /// <summary>
    /// Reported on every chart as its EngineVersion.
    /// </summary>
    public const string Version = "1.0.0";
    /// <summary>
    /// Inclusive year span allowed by SearchMovingWindows; for example 2020..2029 passes and
    /// 2020..2030 (11 years) throws.
    /// </summary>
    private const int MaxMovingWindowYears = 10;
    /// <summary>
    /// Used as the birth time when none is given, and as the moment each day is evaluated in
    /// SearchKichihou.
    /// </summary>
    private static readonly TimeOnly DefaultNoon = new(12, 0);

    public KyuseiChart Calculate(BirthProfile profile, CalculationProfile calc)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(calc);

        // A missing birth time falls back to noon, so year and month boundaries can still be
        // resolved; the hour star, however, is only computed when a real time exists.
        var birthMoment = profile.BirthDate.ToDateTime(profile.BirthTime ?? DefaultNoon);

        // Both the year and month boundaries follow the modes in calc, unlike BuildPlates, which
        // always uses the exact modes.
        int setsuYear = KyuseiCalendar.SetsuYear(birthMoment, calc.YearBoundary);
        var (monthIndex, monthNo, termMonthStart, termMonthName) = KyuseiCalendar.SetsuMonth(birthMoment, calc.MonthBoundary);
        var dayInfo = KyuseiCalendar.GetDayInfo(profile.BirthDate);
        int yearStarNo = KyuseiCalendar.YearStarNo(setsuYear);
        int monthStarNo = KyuseiCalendar.MonthStarNo(monthIndex);
        // The keisha palace is derived from the year and month stars; the central case gets its
        // own label and a gender-dependent reference palace, which stays null otherwise.
        var keishaPalace = KyuseiStarTables.KeishaPalace(yearStarNo, monthStarNo);
        string keishaLabel = keishaPalace == Palace.Chu
            ? "中宮傾斜"
            : KyuseiStarTables.PalaceName(keishaPalace) + "傾斜";
        Palace? keishaReferencePalace = keishaPalace == Palace.Chu
            ? KyuseiStarTables.ChuguuReferencePalace(yearStarNo, profile.Gender)
            : null;
        int? hourStarNo = profile.BirthTime is { } bt ? KyuseiCalendar.HourStarNo(profile.BirthDate, bt) : null;

        var (kichiStars, maxKichiStars) = BuildKichiStars(yearStarNo, monthStarNo, calc);

        var yearPlate = BuildYearPlate(setsuYear);
        // The month plate is labelled by the calendar year and month in which the current solar
        // term began, not by the birth month.
        var monthPlate = BuildMonthPlate(termMonthStart.Year, termMonthStart.Month, monthStarNo);
        var risshun = KyuseiCalendar.RisshunOf(setsuYear);
        string boundaryInfo = $"立春 {risshun:yyyy-MM-dd'T'HH:mmzzz} / 節入り {termMonthName} {termMonthStart:yyyy-MM-dd'T'HH:mmzzz} / 年境界={calc.YearBoundary} 月境界={calc.MonthBoundary}";

        string engineInfo = "Data/solar_terms_jst.csv (embedded, 1900-2101, JST分単位) / 日家九星=C#導出（主流閏遁方式・master/days_jst.csv と全行一致検証） / KyuseiStarTables (C#) v1";

        return new KyuseiChart(
            Profile: profile,
            Calculation: calc,
            RuleSetId: "",
            SetsuYear: setsuYear,
            SetsuMonthNo: monthNo,
            Honmei: KyuseiStarTables.Get(yearStarNo),
            Getsumei: KyuseiStarTables.Get(monthStarNo),
            Nichimei: KyuseiStarTables.Get(dayInfo.DayStarNo),
            YearKanshi: KyuseiCalendar.YearKanshiName(setsuYear),
            DayKanshi: dayInfo.KanshiName,
            KeishaPalace: keishaPalace,
            KeishaName: keishaLabel,
            KeishaReferencePalace: keishaReferencePalace,
            JiseiStarNo: hourStarNo,
            KichiStars: kichiStars,
            MaxKichiStars: maxKichiStars,
            BirthYearPlate: yearPlate,
            BirthMonthPlate: monthPlate,
            BoundaryBasis: boundaryInfo,
            MastersUsed: engineInfo,
            EngineVersion: Version);
    }

    /// <summary>
    /// Shifts each direction's fixed star by (centre − 5) modulo 9, keeping results in 1..9.
    /// Example: a direction whose fixed star is 1, with centre 3, gives ((0 − 2) % 9 + 9) % 9 + 1 =
    /// 8.
    /// </summary>
    private static Dictionary<Direction, int> RotateStars(int centerStarNo)
    {
        var stars = new Dictionary<Direction, int> { [Direction.Center] = centerStarNo };
        foreach (var dir in KyuseiStarTables.EightDirections)
        {
            int orig = KyuseiStarTables.FixedStarOf(dir);
            // The extra "+ 9" keeps the value non-negative, because C# % returns a negative
            // remainder for a negative left operand.
            stars[dir] = ((orig - 1 + centerStarNo - 5) % 9 + 9) % 9 + 1;
        }
        return stars;
    }

    private static KyuseiPlate BuildPlate(
        PlateKind kind, string label, int centerStarNo,
        Direction? haDirection, string haLabel)
    {
        var stars = RotateStars(centerStarNo);
        // With 5 at the centre, no Goousatsu direction is set. Otherwise First picks the direction
        // now holding star 5 and would throw if none did.
        Direction? goousatsu = centerStarNo == 5
            ? null
            : KyuseiStarTables.EightDirections.First(d => stars[d] == 5);
        // Ankensatsu is always the direction opposite Goousatsu, and is null exactly when
        // Goousatsu is null.
        Direction? ankensatsu = goousatsu is { } g ? KyuseiStarTables.Opposite(g) : null;
        return new KyuseiPlate(kind, label, centerStarNo, stars, goousatsu, ankensatsu, haDirection, haLabel);
    }

    internal static KyuseiPlate BuildYearPlate(int setsuYear)
    {
        int star = KyuseiCalendar.YearStarNo(setsuYear);
        // The year's "ha" direction (歳破) is opposite the direction of the year's branch.
        var saiha = KyuseiStarTables.Opposite(KyuseiStarTables.DirectionOfBranch(KyuseiCalendar.YearBranchIndex(setsuYear)));
        string label = $"年盤 {setsuYear}年（{KyuseiStarTables.Get(star).ShortName}中宮）";
        return BuildPlate(PlateKind.Year, label, star, saiha, "歳破");
    }

    internal static KyuseiPlate BuildMonthPlate(int termYear, int termMonthNo, int centerStarNo)
    {
        // termMonthNo % 12 maps the calendar month to a branch index, so December gives 0 and
        // January gives 1.
        var geppa = KyuseiStarTables.Opposite(KyuseiStarTables.DirectionOfBranch(termMonthNo % 12));
        string label = $"月盤 {termYear}年{termMonthNo}月節（{KyuseiStarTables.Get(centerStarNo).ShortName}中宮）";
        return BuildPlate(PlateKind.Month, label, centerStarNo, geppa, "月破");
    }

    internal static KyuseiPlate BuildDayPlate(DateOnly date)
    {
        var day = KyuseiCalendar.GetDayInfo(date);
        // The day branch is the sexagenary index modulo 12, and the "ha" direction is opposite it.
        var nippa = KyuseiStarTables.Opposite(KyuseiStarTables.DirectionOfBranch(day.KanshiIndex % 12));
        string label = $"日盤 {date:yyyy-MM-dd}（{KyuseiStarTables.Get(day.DayStarNo).ShortName}中宮）";
        return BuildPlate(PlateKind.Day, label, day.DayStarNo, nippa, "日破");
    }

    /// <summary>
    /// The moment is read as JST and always resolved with the exact Risshun and setsu boundaries.
    /// The optional hour plate is appended last and has no "ha" direction.
    /// </summary>
    public IReadOnlyList<KyuseiPlate> BuildPlates(DateTime momentJst, bool includeHour)
    {
        int setsuYear = KyuseiCalendar.SetsuYear(momentJst, YearBoundaryMode.RisshunExact);
        var (monthIndex, _, termMonthStart, _) = KyuseiCalendar.SetsuMonth(momentJst, MonthBoundaryMode.SetsuExact);
        var date = DateOnly.FromDateTime(momentJst);

        var plates = new List<KyuseiPlate>
        {
            BuildYearPlate(setsuYear),
            BuildMonthPlate(
                termMonthStart.Year,
                termMonthStart.Month,
                KyuseiCalendar.MonthStarNo(monthIndex)),
            BuildDayPlate(date),
        };

        if (includeHour)
        {
            var time = TimeOnly.FromDateTime(momentJst);
            int hourIndex = KyuseiCalendar.HourIndex(time);
            int hourStar = KyuseiCalendar.HourStarNo(date, time);
            string label = $"時盤 {KyuseiStarTables.HourLabels[hourIndex]}（{KyuseiStarTables.Get(hourStar).ShortName}中宮）";
            plates.Add(BuildPlate(PlateKind.Hour, label, hourStar, null, ""));
        }

        return plates;
    }

    /// <summary>
    /// Returns null when the birth date is neither a Risshun nor a setsu-entry day. Otherwise it
    /// returns one message, whose wording depends on which stars could change with the birth time.
    /// </summary>
    public string? CheckBirthBoundaryWarning(BirthProfile profile, CalculationProfile calc)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(calc);
        var (isRisshun, isSetsu) = KyuseiCalendar.CheckBirthDateBoundary(profile.BirthDate, calc);
        if (!isRisshun && !isSetsu) return null;
        if (isRisshun && isSetsu)
            return "生年月日が立春・節入りの当日です。出生時刻によって本命星・月命星が変わる可能性があります。正確な出生時刻をご確認ください。";
        return isRisshun
            ? "生年月日が立春（節入り）の当日です。出生時刻によって本命星が変わる可能性があります。正確な出生時刻をご確認ください。"
            : "生年月日が節入り（月の切り替わり）の当日です。出生時刻によって月命星が変わる可能性があります。正確な出生時刻をご確認ください。";
    }

    /// <summary>
    /// More negative means worse. BuildJudgement keeps the minimum, so one strong satsu outweighs
    /// any number of mild ones, and kinds not listed, such as TeiiTaichu, score −20.
    /// </summary>
    private static int SatsuScore(SatsuKind kind) => kind switch
    {
        SatsuKind.Goousatsu => -100, SatsuKind.Ankensatsu => -100,
        SatsuKind.Saiha => -70, SatsuKind.Geppa => -70,
        SatsuKind.Honmeisatsu => -60, SatsuKind.HonmeiTekisatsu => -60,
        SatsuKind.Getsumeisatsu => -50, SatsuKind.GetsumeiTekisatsu => -50,
        SatsuKind.Nippa => -40, SatsuKind.Shonisatsu => -30,
        _ => -20
    };

    /// <summary>
    /// A single direction can collect several kinds at once. The list order follows the checks
    /// below, and callers that merge lists sort them afterwards.
    /// </summary>
    private static List<SatsuKind> CollectSatsu(
        KyuseiPlate plate, Direction direction, int honmeiNo, int getsumeiNo,
        CalculationProfile calc, int? shonisatsuStarNo)
    {
        int star = plate.Stars[direction];
        int mirror = plate.Stars[KyuseiStarTables.Opposite(direction)];
        var satsu = new List<SatsuKind>();

        if (plate.GoousatsuDirection == direction) satsu.Add(SatsuKind.Goousatsu);
        if (plate.AnkensatsuDirection == direction) satsu.Add(SatsuKind.Ankensatsu);
        // Hour plates carry no "ha" direction, so the switch needs no Hour case.
        if (plate.HaDirection == direction)
        {
            switch (plate.Kind)
            {
                case PlateKind.Year: satsu.Add(SatsuKind.Saiha); break;
                case PlateKind.Month: satsu.Add(SatsuKind.Geppa); break;
                case PlateKind.Day: satsu.Add(SatsuKind.Nippa); break;
            }
        }
        if (star == honmeiNo) satsu.Add(SatsuKind.Honmeisatsu);
        if (mirror == honmeiNo) satsu.Add(SatsuKind.HonmeiTekisatsu);
        // Skipped when getsumei equals honmei, so the same star is not reported twice under both
        // names.
        if (calc.UseGetsumeiSatsu && getsumeiNo != honmeiNo)
        {
            if (star == getsumeiNo) satsu.Add(SatsuKind.Getsumeisatsu);
            if (mirror == getsumeiNo) satsu.Add(SatsuKind.GetsumeiTekisatsu);
        }
        // 定位対冲（回座した星の定位が方位の真向かい）
        if (calc.UseTeiiTaichu && star != 5 && KyuseiStarTables.FixedDirectionOf(star) == KyuseiStarTables.Opposite(direction))
            satsu.Add(SatsuKind.TeiiTaichu);
        if (shonisatsuStarNo is { } sho && star == sho) satsu.Add(SatsuKind.Shonisatsu);
        return satsu;
    }

    /// <summary>
    /// Any satsu makes the direction "×" with its worst score, even if the star is also a kichi
    /// star. The max-kichi list is checked before the plain kichi list. Example: [Saiha,
    /// Honmeisatsu] gives −70 with reason "歳破・本命殺"-style joined names.
    /// </summary>
    private static DirectionJudgement BuildJudgement(
        Direction direction, int starNo, List<SatsuKind> satsu,
        IReadOnlyList<int> kichiStars, IReadOnlyList<int> maxKichiStars)
    {
        if (satsu.Count > 0)
        {
            int worstScore = satsu.Min(SatsuScore);
            string reason = string.Join("・", satsu.Select(KyuseiStarTables.SatsuName));
            return new DirectionJudgement(direction, starNo, false, false, satsu, "×", worstScore, reason);
        }
        if (maxKichiStars.Contains(starNo))
            return new DirectionJudgement(direction, starNo, true, true, satsu, "◎", 100, "最大吉方（" + KyuseiStarTables.Get(starNo).ShortName + "）");
        if (kichiStars.Contains(starNo))
            return new DirectionJudgement(direction, starNo, true, false, satsu, "○", 60, "吉方（" + KyuseiStarTables.Get(starNo).ShortName + "）");
        return new DirectionJudgement(direction, starNo, false, false, satsu, "△", 0, "");
    }

    /// <summary>
    /// Judges only the eight outer directions; the centre is never judged.
    /// </summary>
    private static IReadOnlyList<DirectionJudgement> JudgeDirections(KyuseiPlate plate, KyuseiChart chart, int? shonisatsuStarNo = null)
    {
        var list = new List<DirectionJudgement>(8);
        foreach (var dir in KyuseiStarTables.EightDirections)
        {
            var satsu = CollectSatsu(plate, dir, chart.Honmei.No, chart.Getsumei.No, chart.Calculation, shonisatsuStarNo);
            list.Add(BuildJudgement(dir, plate.Stars[dir], satsu, chart.KichiStars, chart.MaxKichiStars));
        }
        return list;
    }

    /// <summary>
    /// Whole-year age: birth 2015-06-10 checked on 2027-06-09 gives 12, then 11 because the
    /// birthday has not yet come. Dates before the birth year are not corrected and give a negative
    /// age.
    /// </summary>
    private static int AgeAt(DateOnly birthDate, DateOnly date)
    {
        int age = date.Year - birthDate.Year;
        if (age > 0 && date < birthDate.AddYears(age)) age--;
        return age;
    }

    /// <summary>その日付における小児殺の星（満12歳以下の場合のみ）。</summary>
    private static int? ShonisatsuStarFor(KyuseiChart chart, int setsuYear, DateOnly referenceDate)
    {
        if (!chart.Calculation.UseShonisatsu) return null;
        // Any age of 12 or less, including a negative one for dates before birth, keeps the
        // Shonisatsu check active.
        if (AgeAt(chart.Profile.BirthDate, referenceDate) > 12) return null;
        return KyuseiStarTables.ShonisatsuStar(KyuseiCalendar.YearBranchIndex(setsuYear));
    }

    /// <summary>
    /// Each year number is used directly as the setsu year. A non-positive years count yields an
    /// empty list, because Math.Max avoids a negative capacity. Annual rows never include
    /// Shonisatsu.
    /// </summary>
    public IReadOnlyList<AnnualFortuneRow> BuildAnnualRange(KyuseiChart chart, int startYear, int years)
    {
        ArgumentNullException.ThrowIfNull(chart);
        var list = new List<AnnualFortuneRow>(Math.Max(years, 0));
        for (int y = startYear; y < startYear + years; y++)
        {
            var plate = BuildYearPlate(y);
            var palace = DoukaiPalaceOf(plate, chart.Honmei.No);
            var (phase, level, symbol) = KyuseiStarTables.DoukaiPhase(palace, chart.Calculation.FortuneCurve);
            list.Add(new AnnualFortuneRow(y, plate.CenterStarNo, palace, phase, KyuseiStarTables.PhaseScore(level), symbol, plate, JudgeDirections(plate, chart)));
        }
        return list;
    }

    public IReadOnlyList<MonthlyFortuneRow> BuildMonthlyFortunes(KyuseiChart chart, int year)
    {
        ArgumentNullException.ThrowIfNull(chart);
        var list = new List<MonthlyFortuneRow>(12);
        foreach (var term in KyuseiCalendar.SetsuMonthsOfYear(year))
        {
            // The month index is rebuilt from the term start as year*12 + (month − 1); for
            // example, a term starting in February 2024 gives 2024*12 + 1 = 24289.
            int monthIndex = term.StartJst.Year * 12 + (term.StartJst.Month - 1);
            int star = KyuseiCalendar.MonthStarNo(monthIndex);
            var plate = BuildMonthPlate(term.StartJst.Year, term.StartJst.Month, star);
            var palace = DoukaiPalaceOf(plate, chart.Honmei.No);
            var (phase, level, symbol) = KyuseiStarTables.DoukaiPhase(palace, chart.Calculation.FortuneCurve);
            var startDate = DateOnly.FromDateTime(term.StartJst.Date);
            // Shonisatsu takes its branch from the requested year but measures age on the term's
            // start date.
            var shonisatsuStar = ShonisatsuStarFor(chart, year, startDate);
            list.Add(new MonthlyFortuneRow(year, term.StartJst.Month, startDate, star, palace, phase, KyuseiStarTables.PhaseScore(level), symbol, plate, JudgeDirections(plate, chart, shonisatsuStar)));
        }
        return list;
    }

    public IReadOnlyList<DailyFortuneRow> BuildDailyFortunes(KyuseiChart chart, int year, int month)
    {
        ArgumentNullException.ThrowIfNull(chart);
        // Every calendar day of the month is covered; an invalid month makes DaysInMonth throw.
        // The phase name is discarded and only its score is kept.
        int days = DateTime.DaysInMonth(year, month);
        var list = new List<DailyFortuneRow>(days);
        for (int d = 1; d <= days; d++)
        {
            var date = new DateOnly(year, month, d);
            var info = KyuseiCalendar.GetDayInfo(date);
            var plate = BuildDayPlate(date);
            var palace = DoukaiPalaceOf(plate, chart.Honmei.No);
            var (_, level, symbol) = KyuseiStarTables.DoukaiPhase(palace, chart.Calculation.FortuneCurve);
            list.Add(new DailyFortuneRow(date, info.DayStarNo, info.KanshiName, info.TonType, palace, KyuseiStarTables.PhaseScore(level), symbol, JudgeDirections(plate, chart)));
        }
        return list;
    }

    public IReadOnlyList<HourPlateRow> BuildHourPlates(DateOnly date)
    {
        var info = KyuseiCalendar.GetDayInfo(date);
        // The hour star depends on the day's branch group and on whether the day is in the youton
        // half. Index i walks the twelve two-hour slots in HourLabels order.
        int dayGroup = KyuseiStarTables.DayBranchGroup(info.KanshiIndex % 12);
        var list = new List<HourPlateRow>(12);
        for (int i = 0; i < 12; i++)
        {
            int star = KyuseiStarTables.HourStar(info.IsYouton, dayGroup, i);
            string label = $"時盤 {KyuseiStarTables.HourLabels[i]}（{KyuseiStarTables.Get(star).ShortName}中宮）";
            list.Add(new HourPlateRow(date, i, KyuseiStarTables.HourLabels[i], star, BuildPlate(PlateKind.Hour, label, star, null, "")));
        }
        return list;
    }

    /// <summary>
    /// Returns the palace in which the honmei star sits on this plate, and Chu when the honmei star
    /// is at the centre.
    /// </summary>
    private static Palace DoukaiPalaceOf(KyuseiPlate plate, int honmeiNo)
    {
        if (plate.CenterStarNo == honmeiNo) return Palace.Chu;
        var dir = KyuseiStarTables.EightDirections.First(d => plate.Stars[d] == honmeiNo);
        return KyuseiStarTables.PalaceOfDirection(dir);
    }

    /// <summary>
    /// The range is inclusive and each day is evaluated at noon. Judgements show the day plate's
    /// star, but carry satsu merged from the day, month and year plates.
    /// </summary>
    public KichihouCalendarResult SearchKichihou(KyuseiChart chart, DateOnly from, DateOnly to, Direction? direction = null)
    {
        ArgumentNullException.ThrowIfNull(chart);
        if (to < from) throw new ArgumentOutOfRangeException(nameof(to), to, "検索期間の終了日が開始日より前です。");
        var calc = chart.Calculation;
        var days = new List<KichihouDay>();
        for (var date = from; date <= to; date = date.AddDays(1))
        {
            var momentJst = date.ToDateTime(DefaultNoon);
            int setsuYear = KyuseiCalendar.SetsuYear(momentJst, calc.YearBoundary);
            var (monthIndex, _, termMonthStart, _) = KyuseiCalendar.SetsuMonth(momentJst, calc.MonthBoundary);
            int monthStar = KyuseiCalendar.MonthStarNo(monthIndex);
            var yearPlate = BuildYearPlate(setsuYear);
            var monthPlate = BuildMonthPlate(termMonthStart.Year, termMonthStart.Month, monthStar);
            var dayPlate = BuildDayPlate(date);
            var dayInfo = KyuseiCalendar.GetDayInfo(date);
            int? shonisatsuStar = ShonisatsuStarFor(chart, setsuYear, date);

            var judgements = new List<DirectionJudgement>(8);
            var bestDirections = new List<Direction>();
            foreach (var dir in KyuseiStarTables.EightDirections)
            {
                var satsu = CollectSatsu(dayPlate, dir, chart.Honmei.No, chart.Getsumei.No, calc, null);
                // Shonisatsu is checked only against the month plate. Duplicate kinds from
                // different plates are added once.
                foreach (var sk in CollectSatsu(monthPlate, dir, chart.Honmei.No, chart.Getsumei.No, calc, shonisatsuStar))
                    if (!satsu.Contains(sk)) satsu.Add(sk);
                foreach (var sk in CollectSatsu(yearPlate, dir, chart.Honmei.No, chart.Getsumei.No, calc, null))
                    if (!satsu.Contains(sk)) satsu.Add(sk);
                // Sorting by enum order makes the joined reason text independent of which plate
                // contributed each kind.
                satsu.Sort();
                var judgement = BuildJudgement(dir, dayPlate.Stars[dir], satsu, chart.KichiStars, chart.MaxKichiStars);
                judgements.Add(judgement);
                // A best direction needs no satsu on any plate and a kichi star on all three
                // plates. Only KichiStars is tested here, not MaxKichiStars.
                if (satsu.Count == 0
                    && chart.KichiStars.Contains(dayPlate.Stars[dir])
                    && chart.KichiStars.Contains(monthPlate.Stars[dir])
                    && chart.KichiStars.Contains(yearPlate.Stars[dir]))
                    bestDirections.Add(dir);
            }
            days.Add(new KichihouDay(date, dayInfo.DayStarNo, dayInfo.KanshiName, judgements, bestDirections));
        }
        // With a direction given, goodDays keeps only days whose best directions include it; the
        // full day list is returned unfiltered.
        var goodDays = days
            .Where(d => d.BestDirections.Count > 0 && (!direction.HasValue || d.BestDirections.Contains(direction.Value)))
            .ToList();
        return new KichihouCalendarResult(from, to, direction, days, goodDays);
    }

    public MovingWindowResult SearchMovingWindows(KyuseiChart chart, int fromYear, int toYear, Direction? direction = null)
    {
        ArgumentNullException.ThrowIfNull(chart);
        if (toYear < fromYear) throw new ArgumentOutOfRangeException(nameof(toYear), toYear, "検索期間の終了年が開始年より前です。");
        if (toYear - fromYear + 1 > MaxMovingWindowYears) throw new ArgumentOutOfRangeException(nameof(toYear), toYear, $"検索期間は{MaxMovingWindowYears}年以内で指定してください。");

        // Without a direction, all eight directions are scanned.
        var directions = direction is { } d ? new[] { d } : (IReadOnlyList<Direction>)KyuseiStarTables.EightDirections;

        var annual = BuildAnnualRange(chart, fromYear, toYear - fromYear + 1);
        var rows = new List<MovingWindowRow>();
        foreach (var y in annual)
        {
            var yearByDir = y.Directions.ToDictionary(j => j.Direction);
            foreach (var m in BuildMonthlyFortunes(chart, y.Year))
            {
                var monthByDir = m.Directions.ToDictionary(j => j.Direction);
                foreach (var dir in directions)
                {
                    // A window needs kippou in both the year and month judgements. TryGetValue
                    // treats a direction missing from either list as not kippou.
                    bool yearKippou = yearByDir.TryGetValue(dir, out var yj) && yj.IsKippou;
                    bool monthKippou = monthByDir.TryGetValue(dir, out var mj) && mj.IsKippou;
                    if (!yearKippou || !monthKippou) continue;
                    rows.Add(new MovingWindowRow(y.Year, m.MonthNo, m.SetsuStart, dir, KyuseiStarTables.DirectionName(dir), yearKippou, monthKippou, "年盤・月盤とも凶殺なく吉方"));
                }
            }
        }
        // OrderBy is stable, so rows within the same month keep the direction scan order.
        var ranked = rows.OrderBy(r => r.Year).ThenBy(r => r.MonthNo).ToList();
        return new MovingWindowResult(fromYear, toYear, direction, ranked);
    }

    /// <summary>
    /// Compatibility is fully delegated to KyuseiCompatibilityAnalyzer.
    /// </summary>
    public KyuseiCompatibilityResult Analyze(KyuseiChart a, KyuseiChart b) =>
        KyuseiCompatibilityAnalyzer.Analyze(a, b);
}
