/*
 * Storage of appointments. Totals are asked for a time range so the use cases decide what "this
 * month" and "upcoming" mean from their clock and time zone.
 */
namespace FortuneKit.Application.Practice;

public interface IPracticeRepository
{
    /// <summary>Creates the tables when they do not exist yet; safe to call on every start.</summary>
    Task InitializeAsync();

    Task<AppointmentDto> AddAsync(CreateAppointmentRequest request);

    /// <summary>Latest scheduled time first.</summary>
    Task<IReadOnlyList<AppointmentDto>> ListAsync(int take);

    /// <summary>Count and fee total of appointments scheduled in [from, to).</summary>
    Task<(int Count, long Revenue)> SumAsync(DateTimeOffset from, DateTimeOffset to);
}
