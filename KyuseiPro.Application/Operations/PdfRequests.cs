using FortuneKit.Application.Operations;
using KyuseiPro.Core.Domain;

namespace KyuseiPro.Application.Operations;

/// <summary>年盤暦生成 PDF 要求。</summary>
public sealed record KyuseiKoyomiPdfRequest(
    int Year,
    string OutputDirectory,
    PractitionerProfile? Profile = null,
    bool IsTrial = false,
    string? DesignThemeId = null);

/// <summary>年盤暦生成 PDF 結果。</summary>
public sealed record KyuseiKoyomiPdfResult(
    string OutputPath,
    long BytesWritten,
    int PageCount,
    DateTimeOffset CreatedAt,
    string Message);

/// <summary>方位取り択日 PDF 要求（顧客向け）。</summary>
public sealed record TakujitsuReportPdfRequest(
    string CustomerName,
    KyuseiChart PersonChart,
    DateOnly FromDate,
    int Days,
    Direction? FilterDirection,
    string OutputDirectory,
    PractitionerProfile? Profile = null,
    bool IsTrial = false,
    string? DesignThemeId = null);

/// <summary>方位取り択日 PDF 結果。</summary>
public sealed record TakujitsuReportPdfResult(
    string OutputPath,
    long BytesWritten,
    int PageCount,
    int RecommendedCount,
    DateTimeOffset CreatedAt,
    string Message);
