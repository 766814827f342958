/*
 * Appointment and revenue use cases of the practice screen. Month boundaries are local calendar
 * months of the given TimeProvider (the system clock when none is passed): "this month" runs from
 * the 1st 00:00 local time to the next 1st, "upcoming" is everything scheduled after now.
 */
namespace FortuneKit.Application.Practice;

public sealed class InitializePracticeStoreUseCase(IPracticeRepository repository)
{
    public Task ExecuteAsync() => repository.InitializeAsync();
}

public sealed class CreateAppointmentUseCase(IPracticeRepository repository)
{
    public Task<AppointmentDto> ExecuteAsync(CreateAppointmentRequest request) => repository.AddAsync(request);
}

public sealed class ListAppointmentsUseCase(IPracticeRepository repository)
{
    public Task<IReadOnlyList<AppointmentDto>> ExecuteAsync(int take) => repository.ListAsync(take);
}

public sealed class GetRevenueSummaryUseCase(IPracticeRepository repository, TimeProvider? timeProvider = null)
{
    private readonly TimeProvider _time = timeProvider ?? TimeProvider.System;

    public async Task<RevenueSummaryDto> ExecuteAsync()
    {
        var now = _time.GetUtcNow();
        var monthStart = PracticeCalendar.MonthStart(_time, now, 0);
        var month = await repository.SumAsync(monthStart, PracticeCalendar.MonthStart(_time, now, 1)).ConfigureAwait(false);
        var total = await repository.SumAsync(DateTimeOffset.MinValue, DateTimeOffset.MaxValue).ConfigureAwait(false);
        var upcoming = await repository.SumAsync(now, DateTimeOffset.MaxValue).ConfigureAwait(false);
        return new RevenueSummaryDto(month.Count, month.Revenue, total.Count, total.Revenue, upcoming.Count);
    }
}

public sealed class GetMonthlyRevenueUseCase(IPracticeRepository repository, TimeProvider? timeProvider = null)
{
    private readonly TimeProvider _time = timeProvider ?? TimeProvider.System;

    /// <summary>The last <paramref name="months"/> local months, oldest first, ending with this month; empty months included.</summary>
    public async Task<IReadOnlyList<MonthlyRevenueDto>> ExecuteAsync(int months)
    {
        var now = _time.GetUtcNow();
        var result = new List<MonthlyRevenueDto>();
        for (var back = months - 1; back >= 0; back--)
        {
            var start = PracticeCalendar.MonthStart(_time, now, -back);
            var (count, revenue) = await repository.SumAsync(start, PracticeCalendar.MonthStart(_time, now, 1 - back)).ConfigureAwait(false);
            result.Add(new MonthlyRevenueDto($"{start.Year:0000}/{start.Month:00}", count, revenue));
        }
        return result;
    }
}

internal static class PracticeCalendar
{
    /// <summary>Local midnight of the 1st of the month <paramref name="offset"/> months from the month of <paramref name="now"/>.</summary>
    public static DateTimeOffset MonthStart(TimeProvider time, DateTimeOffset now, int offset)
    {
        var zone = time.LocalTimeZone;
        var local = TimeZoneInfo.ConvertTime(now, zone);
        var first = new DateTime(local.Year, local.Month, 1).AddMonths(offset);
        return new DateTimeOffset(first, zone.GetUtcOffset(first));
    }
}
