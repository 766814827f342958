/*
 * The shell's constructor, called by the container. It keeps the use cases and services, builds
 * the child view models of the report, cockpit, mail, presentation, theme, learning and library
 * screens, the collections and the option lists the screens bind to, and then wires the handlers:
 * activation changes (OnShellPropertyChanged), a theme detail request from the life map
 * (OpenThemeDetail), and the first loads of the practice data, the user rule set and the
 * customers, then, in the trial, the sample reading. Child view models that export PDFs read the practitioner profile, the trial flag and
 * the design theme from the shell when they export.
 */
using System.Collections.ObjectModel;
using FortuneKit.Application.Customers;
using FortuneKit.Application.Operations;
using FortuneKit.Application.Practice;
using FortuneKit.Application.Startup;
using FortuneKit.Diagnostics;
using FortuneKit.Licensing;
using FortuneKit.Presentation.Services;
using FortuneKit.Presentation.ViewModels;
using FortuneKit.Security;
using KyuseiPro.Application.Operations;
using KyuseiPro.Application.Readings;
using KyuseiPro.Application.RuleSets;
using KyuseiPro.Core.Domain;
using KyuseiPro.Core.Services;
using KyuseiPro.Presentation.Models;
using KyuseiPro.Presentation.Navigation;
using KyuseiPro.Rulesets;

namespace KyuseiPro.Presentation.ViewModels;

public partial class ShellViewModel : FortuneShellViewModelBase
{
    /// <summary>
    /// The first entry means all directions and is followed by the eight direction names. Both
    /// direction filters receive this one array. The day and moving searches map any text outside
    /// the eight names, including that first entry, to no direction filter.
    /// </summary>
    private static readonly string[] DirectionFilterOptions = ["すべて", "北", "北東", "東", "南東", "南", "南西", "西", "北西"];

    /// <summary>
    /// Thirteen of the dependencies go to the base constructor. The rest are kept in fields for the
    /// feature commands or handed to the child view models. The body runs in a fixed order: fields,
    /// then child view models, then collections and option lists, then event wiring and the first
    /// loads.
    /// </summary>
    public ShellViewModel(
        ExecuteReadingUseCase executeReading,
        GetRuleSetsUseCase getRuleSets,
        IKyuseiCalculationEngine engine,
        IRuleSetCatalog ruleSetCatalog,
        IUserRuleSetStore userRuleSetStore,
        ExportPdfReportUseCase exportPdf,
        IReadingReportPreviewer previewer,
        IProfessionalReadingTextGenerator textGenerator,
        DeleteCustomerUseCase deleteCustomer,
        IConfirmationDialog confirmationDialog,
        PolishReadingTextUseCase polishText,
        InitializeCustomerStoreUseCase initializeCustomerStore,
        SearchCustomersUseCase searchCustomers,
        CreateCustomerUseCase createCustomer,
        CreateReadingSessionUseCase createReadingSession,
        ListReadingSessionsUseCase listReadingSessions,
        InitializePracticeStoreUseCase initializePractice,
        CreateAppointmentUseCase createAppointment,
        ListAppointmentsUseCase listAppointments,
        GetRevenueSummaryUseCase getRevenue,
        GetMonthlyRevenueUseCase getMonthlyRevenue,
        GetLicenseStatusUseCase getLicenseStatus,
        ActivateLicenseUseCase activateLicense,
        CreateManualActivationRequestUseCase createActivationRequest,
        GetStartupRouteUseCase getStartupRoute,
        RunFirstDiagnosticsUseCase runFirstDiagnostics,
        AskAiAssistantUseCase askAiAssistant,
        GenerateSocialPostUseCase generateSocialPost,
        IPractitionerProfileStore profileStore,
        IAppStateStore appState,
        ISaveLocationPicker saveLocationPicker,
        CreateBackupUseCase createBackup,
        RestoreBackupUseCase restoreBackup,
        IReportLayoutStore reportLayoutStore,
        ICockpitNoteStore cockpitNoteStore,
        IMailTemplateStore mailTemplateStore,
        IMailReadingPdfExporter mailReadingPdfExporter,
        ILifeMapPdfExporter lifeMapPdfExporter,
        IThemeDetailPdfExporter themeDetailPdfExporter)
        : base(getLicenseStatus, activateLicense, createActivationRequest, getStartupRoute, runFirstDiagnostics,
            askAiAssistant, generateSocialPost, profileStore, appState, saveLocationPicker, confirmationDialog,
            createBackup, restoreBackup)
    {
        // These fields are what the feature commands call later, such as _engine for pair analysis
        // and searches and _executeReading for member charts, so each must be set before any
        // command can run.
        _executeReading = executeReading;
        _getRuleSets = getRuleSets;
        _engine = engine;
        _ruleSetCatalog = ruleSetCatalog;
        _userRuleSetStore = userRuleSetStore;
        _exportPdf = exportPdf;
        _previewer = previewer;
        _textGenerator = textGenerator;
        _deleteCustomer = deleteCustomer;
        // The confirmation dialog is also passed to the base constructor and to LiveCockpit, so
        // all three use the same instance.
        _confirmationDialog = confirmationDialog;
        _polishText = polishText;
        _initializeCustomerStore = initializeCustomerStore;
        _searchCustomers = searchCustomers;
        _createCustomer = createCustomer;
        _createReadingSession = createReadingSession;
        _listReadingSessions = listReadingSessions;
        _initializePractice = initializePractice;
        _createAppointment = createAppointment;
        _listAppointments = listAppointments;
        _getRevenue = getRevenue;
        _getMonthlyRevenue = getMonthlyRevenue;

        // 画面別 ViewModel
        ReportStudio = new ReportStudioViewModel(reportLayoutStore);
        // The cockpit shares the calculation engine with the shell and with every theme screen
        // below.
        LiveCockpit = new LiveCockpitViewModel(engine, cockpitNoteStore, confirmationDialog);
        // The trial flag and design theme are passed as lambdas rather than as values. Passing
        // values would freeze them at their state during construction, so a later license
        // activation or theme change would not reach the mail exporter.
        MailReadingPack = new MailReadingPackViewModel(executeReading, mailTemplateStore, mailReadingPdfExporter,
            saveLocationPicker, appState, CurrentProfile, () => IsTrial, () => SelectedDesignThemeId);
        Presentation = new PresentationModeViewModel(engine);
        // The life map must exist before its NavigateToThemeDetailRequested event is subscribed at
        // the end of the constructor.
        ThemeLifeMap = new ThemeLifeMapViewModel(engine, lifeMapPdfExporter, saveLocationPicker, appState);
        // The five theme detail screens differ only in their ThemeKind and share one exporter,
        // picker and app state. A new theme needs a kind, a property here, an entry in NavItems
        // and a label in NavLabel.
        ThemeWealth = new ThemeDetailViewModel(engine, ThemeKind.Wealth, themeDetailPdfExporter, saveLocationPicker, appState);
        ThemeHealth = new ThemeDetailViewModel(engine, ThemeKind.Health, themeDetailPdfExporter, saveLocationPicker, appState);
        ThemeRelationship = new ThemeDetailViewModel(engine, ThemeKind.Relationship, themeDetailPdfExporter, saveLocationPicker, appState);
        ThemeCareer = new ThemeDetailViewModel(engine, ThemeKind.Career, themeDetailPdfExporter, saveLocationPicker, appState);
        ThemeMoving = new ThemeDetailViewModel(engine, ThemeKind.Moving, themeDetailPdfExporter, saveLocationPicker, appState);
        // Learning and Library are built without dependencies.
        Learning = new LearningViewModel();
        Library = new LibraryViewerViewModel();

        // 一覧（中身は読み込み・計算のたびに入れ替える）
        NavItems = new ObservableCollection<NavItem>(new[]
        {
            AppScreen.Dashboard, AppScreen.CustomerManagement, AppScreen.IntakeExecution, AppScreen.ChartWorkbench,
            AppScreen.FortuneCycles, AppScreen.Compatibility, AppScreen.RuleSetComparison, AppScreen.ReadingTextEditor,
            AppScreen.PdfReport, AppScreen.ReportStudio, AppScreen.PracticeWorkspace, AppScreen.LiveCockpit,
            AppScreen.Presentation, AppScreen.MailReadingPack, AppScreen.ThemeLifeMap, AppScreen.ThemeWealth,
            AppScreen.ThemeHealth, AppScreen.ThemeRelationship, AppScreen.ThemeCareer, AppScreen.ThemeMoving,
            AppScreen.BunkoViewer, AppScreen.LearningWorkbench, AppScreen.RuleSetSettings, AppScreen.AiAssistant,
            AppScreen.SocialPost, AppScreen.Settings,
        }.Where(AppScreenPolicy.IsAllowed).Select(s => new NavItem(s, NavLabel(s))));
        // Customers starts empty and LoadCustomers fills it later. RefreshCustomerAlerts is called
        // after LoadCustomers so that its birthday scan runs over whatever that call has added.
        Customers = [];
        // Rule sets are fetched synchronously here, before any other load. RefreshReadingHistory
        // uses this list to turn a session's rule-set id into a display name, and falls back to
        // the raw id when nothing matches.
        RuleSets = new ObservableCollection<RuleSetViewItem>(getRuleSets.Execute());
        // The feature commands clear and refill these collections in place instead of replacing
        // them, so bindings made to these instances stay live.
        RuleSetComparisonRows = [];
        Appointments = [];
        GroupMembers = [];
        GroupPairs = [];
        MonthlyRevenue = [];
        BirthdayAlerts = [];
        ReadingHistory = [];
        BatchResults = [];
        KichihouDays = [];
        MovingResultRows = [];
        AnnualRows = [];
        MonthlyRows = [];
        DailyRows = [];
        // The group picker and group pairs start empty. CreateCustomer inserts each new customer
        // at the top of both Customers and GroupMembers.
        LifeCycleRows = [];
        HourRows = [];
        // BuildPdfSvgs draws the annual graph from this list. It also looks up today's direction
        // judgements here, so while the list is empty the houi day plate is drawn without
        // judgements.
        AnnualFortunes = [];

        // 選択肢
        PlateKindOptions = ["年盤", "月盤", "日盤", "時盤"];
        // The sector mode chosen from these options is passed to every plate figure that
        // BuildPdfSvgs draws.
        SectorModeOptions = ["10方位", "伝統方式(30/60度)"];
        // Both filters start from the same list, so a change to DirectionFilterOptions affects the
        // day search and the moving search alike.
        KichihouDirectionOptions = DirectionFilterOptions;
        MovingDirectionOptions = DirectionFilterOptions;
        GenderOptions = ["男", "女", "不明"];
        ReadingThemeOptions = ReadingThemes.All;
        // The master rows are built once here and not rebuilt for the rest of the shell's life.
        MasterRows = MasterCatalog.BuildMasterRows();
        GlossaryRows = MasterCatalog.Glossary;
        UserYearBoundaryOptions = RuleSetAxisLabels.YearBoundary.Options;
        UserMonthBoundaryOptions = RuleSetAxisLabels.MonthBoundary.Options;
        UserKippouSelectionOptions = RuleSetAxisLabels.KippouSelection.Options;
        UserGetsumeiSatsuOptions = RuleSetAxisLabels.UseGetsumeiSatsu.Options;
        UserTeiiTaichuOptions = RuleSetAxisLabels.UseTeiiTaichu.Options;
        UserShonisatsuOptions = RuleSetAxisLabels.UseShonisatsu.Options;
        UserHourPlatesOptions = RuleSetAxisLabels.UseHourPlates.Options;
        UserPairSubstitutionOptions = RuleSetAxisLabels.UsePairSubstitutionForMaxKippou.Options;
        UserFortuneCurveOptions = RuleSetAxisLabels.FortuneCurve.Options;
        // The year is read once at construction, so the option range stays the same if the
        // application stays open past New Year.
        var thisYear = DateTime.Today.Year;
        // Twenty-one values starting ten years back cover ten years on each side inclusive. In
        // 2025 the list runs from 2015 to 2035.
        FortuneYearOptions = Enumerable.Range(thisYear - 10, 21).ToList();
        FortuneMonthOptions = Enumerable.Range(1, 12).ToList();

        // 配線と初回読み込み
        PropertyChanged += OnShellPropertyChanged;
        // The life map's detail request is routed to OpenThemeDetail, which uses the theme view
        // models built above.
        ThemeLifeMap.NavigateToThemeDetailRequested += OpenThemeDetail;
        // These loads run only after every collection above exists, because the loads fill those
        // collections. Moving these calls earlier would make them reach unset properties.
        LoadUserRuleSet();
        LoadPractice();
        LoadCustomers();
        // The alerts are computed from the customers present after LoadCustomers, and the alert
        // summary text is set here for the first screen.
        RefreshCustomerAlerts();
        // 体験版はバナーの案内どおりサンプル鑑定を表示する
        if (IsTrial)
        {
            // IsTrial is read once here, so a shell constructed as licensed never loads the
            // sample. EnforceTrialSample runs before RecomputeChart so the recomputation starts
            // from the sample state.
            EnforceTrialSample();
            RecomputeChart();
        }
    }

    /// <summary>ナビゲーション項目の表示名（ガイド文の画面名に合わせる）。</summary>
    private static string NavLabel(AppScreen screen) => screen switch
    {
        AppScreen.Dashboard => "ダッシュボード",
        AppScreen.CustomerManagement => "顧客管理",
        AppScreen.IntakeExecution => "鑑定実行",
        AppScreen.ChartWorkbench => "方位盤",
        AppScreen.FortuneCycles => "運勢",
        AppScreen.Compatibility => "相性鑑定",
        AppScreen.RuleSetComparison => "流派比較",
        AppScreen.ReadingTextEditor => "鑑定文",
        AppScreen.PdfReport => "PDF出力",
        AppScreen.ReportStudio => "鑑定書スタジオ",
        AppScreen.PracticeWorkspace => "予約・売上",
        AppScreen.LiveCockpit => "ライブ鑑定コックピット",
        AppScreen.Presentation => "プレゼンモード",
        AppScreen.MailReadingPack => "メール鑑定パック",
        AppScreen.ThemeLifeMap => "テーマ別ライフマップ",
        AppScreen.ThemeWealth => "金運",
        AppScreen.ThemeHealth => "健康・体調",
        AppScreen.ThemeRelationship => "恋愛・結婚",
        AppScreen.ThemeCareer => "仕事・転職",
        AppScreen.ThemeMoving => "住まい・移動",
        AppScreen.BunkoViewer => "解説文庫",
        AppScreen.LearningWorkbench => "占い学習",
        AppScreen.RuleSetSettings => "流派・マスタ",
        AppScreen.AiAssistant => "AIアシスタント",
        AppScreen.SocialPost => "SNS投稿下書き",
        AppScreen.Settings => "設定",
        _ => screen.ToString(),
    };
}
