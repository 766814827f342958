/*
 * Requests and results of the appointment and revenue use cases. The fee is whole yen; totals are
 * long so years of bookings cannot overflow.
 */
namespace FortuneKit.Application.Practice;

/// <summary>ScheduledAt is a local wall-clock time, as typed on the practice screen.</summary>
public sealed record CreateAppointmentRequest(
    string CustomerName,
    DateTime ScheduledAt,
    int Fee,
    string Theme,
    string Status,
    string Memo);

public sealed record AppointmentDto(
    string AppointmentId,
    string CustomerName,
    DateTimeOffset ScheduledAt,
    int Fee,
    string Theme,
    string Status,
    string Memo);

public sealed record RevenueSummaryDto(
    int MonthCount,
    long MonthRevenue,
    int TotalCount,
    long TotalRevenue,
    int UpcomingCount);

/// <summary>Month is "yyyy/MM", the same columns as the presentation's MonthlyRevenueRow.</summary>
public sealed record MonthlyRevenueDto(string Month, int Count, long Revenue);
