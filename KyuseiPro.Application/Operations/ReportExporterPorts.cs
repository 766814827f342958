/*
 * The exporter ports of the application: one interface per report or file the program writes. The
 * implementations live in KyuseiPro.Pdf (PDF and text files) and in the desktop (SNS card PNGs).
 * Each takes one request record and returns its result record; failures are reported through the
 * result (an empty OutputPath and a Message) rather than thrown.
 */
namespace KyuseiPro.Application.Operations;

public interface IKyuseiKoyomiPdfExporter
{
    KyuseiKoyomiPdfResult Export(KyuseiKoyomiPdfRequest request);
}

public interface ITakujitsuReportPdfExporter
{
    TakujitsuReportPdfResult Export(TakujitsuReportPdfRequest request);
}

public interface IKaiunTechoPdfExporter
{
    KaiunTechoPdfResult Export(KaiunTechoPdfRequest request);
}

public interface IDiffReportPdfExporter
{
    DiffReportPdfResult Export(DiffReportPdfRequest request);
}

public interface IRuleSetComparisonPdfExporter
{
    RuleSetComparisonPdfResult Export(RuleSetComparisonPdfRequest request);
}

public interface IFamilyMatrixPdfExporter
{
    FamilyMatrixPdfResult Export(FamilyMatrixPdfRequest request);
}

public interface IMailReadingPdfExporter
{
    MailReadingPdfResult Export(MailReadingPdfRequest request);
}

public interface ILecturerKitPdfExporter
{
    LecturerKitPdfResult Export(LecturerKitPdfRequest request);
}

public interface IFollowUpLetterPdfExporter
{
    FollowUpLetterPdfResult Export(FollowUpLetterPdfRequest request);
}

public interface IPrepSheetPdfExporter
{
    PrepSheetPdfResult Export(PrepSheetPdfRequest request);
}

public interface ILifeMapPdfExporter
{
    LifeMapPdfResult Export(LifeMapPdfRequest request);
}

public interface IThemeDetailPdfExporter
{
    ThemeDetailPdfResult Export(ThemeDetailPdfRequest request);
}

public interface IMonthlyDeepReportPdfExporter
{
    MonthlyDeepReportPdfResult Export(MonthlyDeepReportPdfRequest request);
}

public interface IIcsExporter
{
    IcsExportResult Export(IcsExportRequest request);
}

public interface ITextReportExporter
{
    TextReportExportResult Export(TextReportExportRequest request);
}

/// <summary>SNSカードPNGの書き出し。ExportWeek は基準日から7日分を1日1枚で書き出す。</summary>
public interface ISnsCardImageExporter
{
    SnsCardExportResult Export(SnsCardExportRequest request);
    IReadOnlyList<SnsCardExportResult> ExportWeek(SnsCardExportRequest request);
}
