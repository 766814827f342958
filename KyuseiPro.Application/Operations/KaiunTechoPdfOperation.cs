/*
 * Immutable positional records carry the planner PDF's inputs and what was produced, and they
 * compare by value rather than by reference.
 */
using KyuseiPro.Core.Domain;
using FortuneKit.Application.Operations;

namespace KyuseiPro.Application.Operations;

public sealed record KaiunTechoPdfRequest(
    string CustomerName,
    int Year,
    KyuseiChart PersonChart,
    string OutputDirectory,
    PractitionerProfile? Profile = null,
    bool IsTrial = false,
    string? DesignThemeId = null);

/// <summary>
/// BytesWritten is a long, so file sizes beyond the int range still fit.
/// </summary>
public sealed record KaiunTechoPdfResult(
    string OutputPath,
    long BytesWritten,
    int PageCount,
    DateTimeOffset CreatedAt,
    string Message);
