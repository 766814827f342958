/*
 * The screens of the desktop shell, one name each, the entries of the navigation list, and the
 * edition policy that decides which screens this build may open. The premium-only screens are the
 * live consultation tools, the theme life maps and the reading library; the shell sends any screen
 * the policy refuses back to the dashboard.
 */
namespace KyuseiPro.Presentation.Navigation;

public enum AppScreen
{
    Welcome,
    FirstRunDiagnostics,
    ManualActivation,
    Dashboard,
    CustomerManagement,
    IntakeExecution,
    ChartWorkbench,
    ChartDetails,
    FortuneCycles,
    RuleSetComparison,
    Compatibility,
    ReadingTextEditor,
    PdfReport,
    ReportStudio,
    RuleSetSettings,
    MasterDataManagement,
    PracticeWorkspace,
    BunkoViewer,
    LearningWorkbench,
    LiveCockpit,
    MailReadingPack,
    Presentation,
    ThemeLifeMap,
    ThemeWealth,
    ThemeHealth,
    ThemeRelationship,
    ThemeCareer,
    ThemeMoving,
    AiAssistant,
    SocialPost,
    Settings
}

/// <summary>ナビゲーション一覧の1項目（画面と表示名）。</summary>
public sealed record NavItem(AppScreen Screen, string Label);

public static class AppScreenPolicy
{
    private static readonly HashSet<AppScreen> PremiumScreens =
    [
        AppScreen.BunkoViewer,
        AppScreen.LiveCockpit,
        AppScreen.MailReadingPack,
        AppScreen.Presentation,
        AppScreen.ThemeLifeMap,
        AppScreen.ThemeWealth,
        AppScreen.ThemeHealth,
        AppScreen.ThemeRelationship,
        AppScreen.ThemeCareer,
        AppScreen.ThemeMoving,
    ];

    /// <summary>プレミアム限定の画面はプレミアム版でのみ開ける。それ以外の画面はどの版でも開ける。</summary>
    public static bool IsAllowed(AppScreen screen) => AppEdition.IsPremium || !PremiumScreens.Contains(screen);
}
