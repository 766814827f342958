/*
 * Immutable positional records carrying the inputs and outputs of the theme, life-map, monthly,
 * family, rule-set comparison, follow-up letter and text reports. Every result names the written
 * file (empty when nothing was written), its size, when it was made and a message for the user;
 * some also count pages or items.
 */
using FortuneKit.Application.Operations;
using FortuneKit.Application.Practice;
using KyuseiPro.Core.Domain;
using KyuseiPro.Core.Services;

namespace KyuseiPro.Application.Operations;

/// <summary>テーマ別ライフマップ（個別テーマ）PDF 要求。</summary>
public sealed record ThemeDetailPdfRequest(
    string CustomerName,
    KyuseiChart PersonChart,
    ThemeKind Theme,
    IReadOnlyList<int> Years,
    string OutputDirectory,
    PractitionerProfile? Profile = null,
    bool IsTrial = false,
    string? DesignThemeId = null);

/// <summary>
/// ThemeDetailPdfResult has the same five fields, in the same order, as the LifeMap,
/// MonthlyDeepReport, RuleSetComparison and FollowUpLetter results. They are separate types, so a
/// field added to one is not added to the others.
/// </summary>
public sealed record ThemeDetailPdfResult(
    string OutputPath,
    long BytesWritten,
    int PageCount,
    DateTimeOffset CreatedAt,
    string Message);

/// <summary>テーマ別ライフマップ（全テーマ）PDF 要求。二人分の命式があれば相互の行動示唆も載せる。</summary>
public sealed record LifeMapPdfRequest(
    string CustomerName,
    KyuseiChart PersonChart,
    IReadOnlyList<int> Years,
    string OutputDirectory,
    PractitionerProfile? Profile = null,
    bool IsTrial = false,
    string? DesignThemeId = null,
    KyuseiChart? PartnerAChart = null,
    KyuseiChart? PartnerBChart = null,
    string? PartnerAName = null,
    string? PartnerBName = null);

/// <summary>
/// LifeMapPdfRequest returns this one result shape whether or not partner charts were supplied, and
/// nothing in it counts the partner section separately.
/// </summary>
public sealed record LifeMapPdfResult(
    string OutputPath,
    long BytesWritten,
    int PageCount,
    DateTimeOffset CreatedAt,
    string Message);

/// <summary>1か月分の同会と、その月のテーマ文・深読み（解説文庫に無ければ null）。</summary>
public sealed record MonthlyDoukaiDetail(
    int Month,
    MonthlyFortuneRow Row,
    string ThemeText,
    string? DeepDiveTitle,
    string? DeepDiveBody);

/// <summary>月運深掘りレポート（12か月）PDF 要求。</summary>
public sealed record MonthlyDeepReportPdfRequest(
    string CustomerName,
    int Year,
    KyuseiChart PersonChart,
    IReadOnlyList<MonthlyDoukaiDetail> MonthlyDetails,
    string KeishaNarrative,
    string OutputDirectory,
    PractitionerProfile? Profile = null,
    bool IsTrial = false,
    string? DesignThemeId = null);

/// <summary>
/// Being positional, this record is built with OutputPath, BytesWritten, PageCount, CreatedAt and
/// Message in that order. An exporter that swaps two fields of the same type gets no compile error.
/// </summary>
public sealed record MonthlyDeepReportPdfResult(
    string OutputPath,
    long BytesWritten,
    int PageCount,
    DateTimeOffset CreatedAt,
    string Message);

/// <summary>家族相性マトリクスの1名。</summary>
public sealed record FamilyMatrixMember(string DisplayName, KyuseiChart Chart);

/// <summary>
/// The request holds only the member list and its order. How members are paired is left to the
/// exporter, which reports the number back through PairCount in the result.
/// </summary>
public sealed record FamilyMatrixPdfRequest(
    string FamilyName,
    IReadOnlyList<FamilyMatrixMember> Members,
    string OutputDirectory,
    PractitionerProfile? Profile = null,
    bool IsTrial = false,
    string? DesignThemeId = null);

/// <summary>
/// Unlike the other PDF results in this file, PairCount sits between PageCount and CreatedAt.
/// Positional construction of this record therefore differs from the five-field results.
/// </summary>
public sealed record FamilyMatrixPdfResult(
    string OutputPath,
    long BytesWritten,
    int PageCount,
    int PairCount,
    DateTimeOffset CreatedAt,
    string Message);

/// <summary>流派比較表の1行（流派の説明と、その流派で計算した命式の要点）。</summary>
public sealed record RuleSetComparisonPdfEntry(
    string RuleSetId,
    string DisplayName,
    string Category,
    string Description,
    string Honmei,
    string Getsumei,
    string Keisha,
    string MaxKichi,
    string TeiiTaichu,
    string DifferenceMemo);

/// <summary>
/// Each entry already holds the chart points as text, one entry per rule set. Unlike the theme and
/// life-map requests, this request carries no KyuseiChart.
/// </summary>
public sealed record RuleSetComparisonPdfRequest(
    string CustomerName,
    IReadOnlyList<RuleSetComparisonPdfEntry> Entries,
    string OutputDirectory,
    PractitionerProfile? Profile = null,
    bool IsTrial = false,
    string? DesignThemeId = null);

/// <summary>
/// This record has the same shape as the other single-report PDF results, so it adds no per-entry
/// count for the comparison rows.
/// </summary>
public sealed record RuleSetComparisonPdfResult(
    string OutputPath,
    long BytesWritten,
    int PageCount,
    DateTimeOffset CreatedAt,
    string Message);

/// <summary>
/// 来店後フォローのお便り PDF 要求。年運は同会宮名・位相・記号、月運は1行（無ければ null）で渡す。
/// </summary>
public sealed record FollowUpLetterPdfRequest(
    string CustomerId,
    string CustomerName,
    string YearPalaceName,
    string YearPhaseName,
    string YearSymbol,
    string? MonthLine,
    IReadOnlyList<FollowUpEvent> Events,
    string Greeting,
    string Closing,
    string Disclaimer,
    string OutputDirectory,
    PractitionerProfile? Profile = null,
    bool IsTrial = false,
    string? DesignThemeId = null);

/// <summary>
/// The letter result carries no count of the events listed, although the request passes them in as
/// a list.
/// </summary>
public sealed record FollowUpLetterPdfResult(
    string OutputPath,
    long BytesWritten,
    int PageCount,
    DateTimeOffset CreatedAt,
    string Message);

/// <summary>Word 貼り付け用テキストの形式。Rtf 以外はプレーンテキスト。</summary>
public enum TextReportFormat
{
    /// <summary>
    /// PlainText is the first member, so it is the enum's default value. A format left unset
    /// therefore produces plain text.
    /// </summary>
    PlainText,
    Rtf
}

/// <summary>
/// The record implements FortuneKit.Pdf.ITextReportContent, so the same request can be passed to
/// FortuneKit.Pdf code that takes that interface. Renaming or retyping its positional properties
/// must keep satisfying that interface's members.
/// </summary>
public sealed record TextReportExportRequest(
    string CustomerName,
    string Theme,
    string RuleSetName,
    string ReadingText,
    IReadOnlyList<ReadingLineDto> SummaryLines,
    string OutputDirectory,
    TextReportFormat Format,
    PractitionerProfile? Profile = null) : FortuneKit.Pdf.ITextReportContent;

/// <summary>
/// Unlike the PDF results, this one has no page count, only the written file, its size, when it was
/// made and the message.
/// </summary>
public sealed record TextReportExportResult(
    string OutputPath,
    long BytesWritten,
    DateTimeOffset CreatedAt,
    string Message);

/// <summary>予約を iCalendar に書き出す範囲：FromDate から Days 日間。</summary>
public sealed record IcsExportRequest(
    IReadOnlyList<AppointmentDto> Appointments,
    DateOnly FromDate,
    int Days,
    string OutputDirectory);

/// <summary>
/// EventCount takes the place that PageCount has in the PDF results.
/// </summary>
public sealed record IcsExportResult(
    string OutputPath,
    long BytesWritten,
    int EventCount,
    DateTimeOffset CreatedAt,
    string Message);
