/*
 * The reading-report export contracts shared by the shell, the headless modes and the PDF
 * exporter: the practitioner profile printed on every report, one summary row of a report, the
 * report kinds, the request and result of one export, the exporter and previewer ports, and the
 * use case that hands a request to the exporter.
 */
namespace FortuneKit.Application.Operations;

/// <summary>
/// The practitioner's branding: Brand and PractitionerName sign reports and SNS cards, Contact is
/// shown in the settings, Disclaimer closes every report, AccentColorHex tints the navy card.
/// </summary>
public sealed record PractitionerProfile(
    string Brand,
    string PractitionerName,
    string Contact,
    string Disclaimer,
    string AccentColorHex);

/// <summary>One report row: the group that places it in the report, a label, a value and a note.</summary>
public sealed record ReadingLineDto(string Group, string Label, string Value, string Note);

/// <summary>
/// The five reading reports: the standard report (標準版), the summary (要約版), the direction guide
/// (方位鑑定書), the compatibility report (相性鑑定書) and the lifetime report (一生鑑定書).
/// </summary>
public enum ReportExportKind
{
    Standard,
    Summary,
    Houi,
    Compatibility,
    Lifetime
}

/// <summary>
/// One report to write. BirthOldCalendar is the 節入り basis text shown on the profile page;
/// DesignThemeId picks the report design, null meaning the default one.
/// </summary>
public sealed record ReportExportRequest(
    string CustomerName,
    string Theme,
    string RuleSetName,
    string ReadingText,
    IReadOnlyList<ReadingLineDto> SummaryLines,
    string OutputDirectory,
    ReportExportKind Kind,
    PractitionerProfile? Profile,
    IReadOnlyList<string>? ChartSvgs,
    bool IsTrial,
    string? BirthOldCalendar = null,
    string? DesignThemeId = null);

/// <summary>The written file, its size in bytes, when it was made and a message for the user.</summary>
public sealed record ReportExportResultDto(string OutputPath, long BytesWritten, DateTimeOffset CreatedAt, string Message);

public interface IReadingReportExporter
{
    Task<ReportExportResultDto> ExportAsync(ReportExportRequest request, CancellationToken cancellationToken = default);
}

/// <summary>Renders the pages of a report as PNG images without saving the report.</summary>
public interface IReadingReportPreviewer
{
    Task<IReadOnlyList<byte[]>> RenderPagesAsync(ReportExportRequest request, CancellationToken cancellationToken = default);
}

public sealed class ExportPdfReportUseCase(IReadingReportExporter exporter)
{
    public Task<ReportExportResultDto> ExecuteAsync(ReportExportRequest request) => exporter.ExportAsync(request);
}
