/*
 * Immutable positional records carry the change report's inputs (a date window, two event lists
 * and an optional status line) and what was produced.
 */
using KyuseiPro.Core.Domain;

namespace KyuseiPro.Application.Operations;

public sealed record DiffReportPdfRequest(
    string CustomerName,
    DateOnly FromDate,
    DateOnly ToDate,
    bool HasPriorReading,
    IReadOnlyList<ChangeEvent> SinceLastEvents,
    IReadOnlyList<ChangeEvent> UpcomingEvents,
    string? CurrentStatusLine,
    string OutputDirectory,
    FortuneKit.Application.Operations.PractitionerProfile? Profile = null,
    bool IsTrial = false,
    string? DesignThemeId = null);

public sealed record DiffReportPdfResult(
    string OutputPath,
    long BytesWritten,
    int PageCount,
    DateTimeOffset CreatedAt,
    string Message);
