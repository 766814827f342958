/*
 * Builds one entry of the visitor prep sheet for a day: the appointment's time and name and, when
 * the appointment is linked to exactly one customer, that customer's core stars, this year's,
 * this month's and the day's fortune, this month's lucky directions, the last reading session and
 * the last cockpit note. An unlinked or ambiguous appointment gets a notice instead of the chart
 * lines. Charts use the given calculation profile, or the follow-up detector's default profile.
 */
using FortuneKit.Application.Customers;
using FortuneKit.Application.Operations;
using FortuneKit.Application.Practice;
using FortuneKit.Domain;
using KyuseiPro.Core.Domain;
using KyuseiPro.Core.Services;

namespace KyuseiPro.Application.Operations;

/// <summary>準備シートの1件。顧客が特定できないときは命式の行が空で Notice に理由が入る。</summary>
public sealed record PrepSheetEntry(
    DateTimeOffset ScheduledAt,
    string CustomerName,
    string? CustomerId,
    bool IsAmbiguous,
    string Notice,
    string CoreStarsLine,
    string ThisYearLine,
    string ThisMonthLine,
    string TodayLine,
    string KippouLine,
    string? LastSessionLine,
    string? LastNoteLine);

public sealed record PrepSheetPdfRequest(
    DateOnly TargetDate,
    IReadOnlyList<PrepSheetEntry> Entries,
    string OutputDirectory,
    PractitionerProfile? Profile = null,
    bool IsTrial = false,
    string? DesignThemeId = null);

public sealed record PrepSheetPdfResult(
    string OutputPath,
    long BytesWritten,
    int PageCount,
    DateTimeOffset CreatedAt,
    string Message);

public static class PrepSheetContentBuilder
{
    /// <summary>予約に紐付いた顧客の生年データ。</summary>
    public sealed record CustomerLookup(
        string CustomerId,
        string DisplayName,
        DateOnly BirthDate,
        TimeOnly? BirthTime,
        Gender Gender);

    public static PrepSheetEntry Build(
        IKyuseiCalculationEngine engine,
        AppointmentDto appointment,
        CustomerLookup? customer,
        DateOnly date,
        ReadingSessionDto? lastSession,
        CockpitNoteEntry? lastNote,
        CalculationProfile? calcProfile,
        bool isAmbiguous)
    {
        var name = appointment.CustomerName.Trim();
        var sessionLine = lastSession is null ? null : $"前回 {lastSession.CreatedAt.ToLocalTime():yyyy/MM/dd}（{lastSession.Theme}）";
        var noteLine = lastNote is null ? null : $"{lastNote.SavedAt.ToLocalTime():yyyy/MM/dd}（{lastNote.Theme}）{lastNote.Text}";
        if (customer is null)
        {
            var notice = isAmbiguous
                ? "同名の顧客が複数登録されているため、顧客を特定できません。顧客台帳でご確認ください。"
                : "顧客台帳に一致する顧客がありません。命式を表示するには顧客登録をしてください。";
            return new PrepSheetEntry(appointment.ScheduledAt, name, null, isAmbiguous, notice, "", "", "", "", "", sessionLine, noteLine);
        }

        var chart = engine.Calculate(
            new BirthProfile(customer.DisplayName, customer.BirthDate, customer.BirthTime, customer.Gender),
            calcProfile ?? KyuseiFollowUpDetector.DefaultProfile);
        var snapshot = KyuseiCockpitSnapshotBuilder.Build(engine, chart, date);
        var year = snapshot.ThisYear;
        var month = snapshot.ThisMonth;
        var kippou = month.Directions.Where(d => d.IsKippou).Select(d => KyuseiStarTables.DirectionName(d.Direction)).ToList();

        return new PrepSheetEntry(
            appointment.ScheduledAt,
            name,
            customer.CustomerId,
            isAmbiguous,
            "",
            $"本命星 {chart.Honmei.Name}（{chart.Honmei.No}）・月命星 {chart.Getsumei.Name}（{chart.Getsumei.No}）・{chart.KeishaName}・{snapshot.Age}歳",
            $"{year.Year}年　{KyuseiStarTables.PalaceName(year.DoukaiPalace)}回座（{year.PhaseName}{year.Symbol}）",
            $"{month.MonthNo}月節　{KyuseiStarTables.PalaceName(month.DoukaiPalace)}回座（{month.PhaseName}{month.Symbol}）",
            $"{date:M月d日}　{snapshot.Today.DayKanshi}　日運{snapshot.Today.Symbol}",
            kippou.Count == 0 ? "今月は取りやすい吉方位がありません" : string.Join("・", kippou),
            sessionLine,
            noteLine);
    }
}
