/*
 * What every page of one report shares: the practitioner's branding, whether the output is a
 * trial sample, the registered font family, the design theme, and the two trial markings (the
 * ribbon drawn across each page and the prefix put before headings and the footer), which are
 * printed only when IsTrial is set. Also the text of the classic cover page.
 */
using FortuneKit.Application.Operations;

namespace FortuneKit.Pdf;

public sealed record PdfReportContext(
    PractitionerProfile Profile,
    bool IsTrial,
    string FontName,
    ReportDesignTheme Theme,
    string TrialRibbon,
    string TrialTextPrefix)
{
    public PdfPalette Palette => Theme.Palette;

    /// <summary>The prefix for headings and the footer: TrialTextPrefix on trial output, otherwise empty.</summary>
    public string TrialPrefix => IsTrial ? TrialTextPrefix : "";
}

/// <summary>The fixed texts of a classic cover; TypeLabel names the kind of report.</summary>
public sealed record ClassicCoverSpec(
    string MainTitle,
    string SubTitle,
    string CenterMark,
    string TypeLabel,
    string Disclaimer);
