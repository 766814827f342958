/*
 * Fixes this build's edition at Premium and derives the edition flags from it; the view model
 * reads IsPremium to gate the grid and the PDF export.
 */
using FortuneKit.Application.Startup;

namespace KyuseiPro.Presentation.Navigation;

public static class AppEdition
{
    public static bool IsPro => Kind == FortuneEditionKind.Pro;
    public static bool IsStandard => Kind == FortuneEditionKind.Standard;
    public static bool IsLearning => Kind == FortuneEditionKind.Learning;
    public static bool IsTrial => Kind == FortuneEditionKind.Trial;
    public static bool IsPremium => Kind == FortuneEditionKind.Premium;

    public static FortuneEditionKind Kind { get; } = FortuneEditionKind.Premium;

    public static bool IsProLevel => IsPro || IsPremium;
}
