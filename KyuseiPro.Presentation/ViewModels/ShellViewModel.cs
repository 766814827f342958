/*
 * Holds the shared state of the desktop shell: the use cases and services it calls, one observable
 * property for each input, selection or result shown on the screens, and the child view models for
 * the report, theme, learning and library screens. The edition flags from the base class gate
 * features. TrialBlocked and EnforceTrialSample keep a trial user on the fixed sample reading.
 * OnShellPropertyChanged re-raises the derived flags and reloads customers once activation turns
 * on. Assigning LastChart pushes the new chart to the presenter, the learning notes, the library
 * and every theme view model, so those screens follow the latest reading.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FortuneKit.Application.Customers;
using FortuneKit.Application.Operations;
using FortuneKit.Application.Practice;
using FortuneKit.Presentation.Services;
using FortuneKit.Presentation.ViewModels;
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
    /// <summary>体験版で編集・作成できる顧客の上限（5件）。6件目以降は登録できません。</summary>
    public const int TrialCustomerLimit = 5;

    /// <summary>
    /// The use cases and services are readonly, so they can only be assigned during construction
    /// and never swapped later.
    /// </summary>
    private readonly ExecuteReadingUseCase _executeReading;
    private readonly GetRuleSetsUseCase _getRuleSets;
    private readonly IKyuseiCalculationEngine _engine;
    private readonly IRuleSetCatalog _ruleSetCatalog;
    private readonly IUserRuleSetStore _userRuleSetStore;
    private readonly ExportPdfReportUseCase _exportPdf;
    private readonly IReadingReportPreviewer _previewer;
    private readonly IProfessionalReadingTextGenerator _textGenerator;
    private readonly DeleteCustomerUseCase _deleteCustomer;
    private readonly IConfirmationDialog _confirmationDialog;
    private readonly PolishReadingTextUseCase _polishText;
    private readonly InitializeCustomerStoreUseCase _initializeCustomerStore;
    private readonly SearchCustomersUseCase _searchCustomers;
    private readonly CreateCustomerUseCase _createCustomer;
    private readonly CreateReadingSessionUseCase _createReadingSession;
    private readonly ListReadingSessionsUseCase _listReadingSessions;
    private readonly InitializePracticeStoreUseCase _initializePractice;
    private readonly CreateAppointmentUseCase _createAppointment;
    private readonly ListAppointmentsUseCase _listAppointments;
    private readonly GetRevenueSummaryUseCase _getRevenue;
    private readonly GetMonthlyRevenueUseCase _getMonthlyRevenue;

    // Dashboard
    [ObservableProperty] private AppScreen _selectedScreen;
    /// <summary>
    /// Both ApplyTrialStateForRender and the activation handler set this to the first loaded
    /// customer, or to null when the customer list is empty.
    /// </summary>
    [ObservableProperty] private CustomerListItem? _selectedCustomer;
    // 相性
    [ObservableProperty] private CustomerListItem? _selectedCompatibilityCustomerB;
    // 計算ルール
    [ObservableProperty] private string _selectedRuleSetId = "KYUSEI_STANDARD";
    // 鑑定
    [ObservableProperty] private string _intakeDisplayName = "";
    /// <summary>
    /// Intake values stay as raw text. In the trial edition EnforceTrialSample overwrites the name,
    /// birth date and gender, but birth time and theme keep whatever they already held.
    /// </summary>
    [ObservableProperty] private string _intakeBirthDateText = "";
    [ObservableProperty] private string _intakeBirthTimeText = "";
    [ObservableProperty] private string _intakeGenderText = "";
    [ObservableProperty] private string _intakeThemeText = "";
    /// <summary>
    /// These placeholder texts stay on screen until a reading or a public text replaces them.
    /// </summary>
    [ObservableProperty] private string _previewText = "鑑定を実行すると、ここに鑑定文・判定表が表示されます。";
    [ObservableProperty] private string _readingEditorText = "一般化モードで公開文を生成すると、ここに鑑定文が表示されます。編集した文はPDFにも反映されます。";
    [ObservableProperty] private ChartPresenter? _presenter;
    [ObservableProperty] private NavItem? _selectedNavItem;

    // Birth Gate
    /// <summary>境界日（立春・節入り）近くで生年月日の暦区分が通常と異なるとき、鑑定監査の旨を告知する文です。非該当なら空。</summary>
    [ObservableProperty] private string? _birthBoundaryWarning;
    [ObservableProperty] private string _selectedPlateKind = "年盤";

    // 配置図／盤
    [ObservableProperty] private IReadOnlyList<PlateCell> _selectedPlateCells = [];
    [ObservableProperty] private string _selectedPlateLabel = "";
    [ObservableProperty] private IReadOnlyList<DirectionRow> _selectedDirectionRows = [];

    // 設定 — 方位の分割方式
    [ObservableProperty] private CompassSectorMode _sectorMode;

    // 予約・売上
    [ObservableProperty] private string _newAppointmentName = "";
    /// <summary>
    /// The default is today's date in yyyy-MM-dd. It is evaluated once, when the view model is
    /// created, and is not refreshed if the app stays open past midnight.
    /// </summary>
    [ObservableProperty] private string _newAppointmentDate = DateTime.Today.ToString("yyyy-MM-dd");
    [ObservableProperty] private string _newAppointmentFee = "";
    [ObservableProperty] private string _newAppointmentTheme = "";
    [ObservableProperty] private string _revenueSummaryText = "";
    [ObservableProperty] private string _groupSummary = "";
    [ObservableProperty] private string _readingHistoryStatus = "";
    [ObservableProperty] private string _batchCsvPath = "";
    [ObservableProperty] private string _batchStatus = "";
    [ObservableProperty] private string _alertSummary = "";
    [ObservableProperty] private string _mailDraftText = "";
    [ObservableProperty] private string _jsonExportStatus = "";

    // Kichihou
    [ObservableProperty] private string _kichihouFromText = DateOnly.FromDateTime(DateTime.Today).ToString("yyyy-MM-dd");
    /// <summary>
    /// The search window opens with today as the start and the date 30 days after today as the end,
    /// both as yyyy-MM-dd text.
    /// </summary>
    [ObservableProperty] private string _kichihouToText = DateOnly.FromDateTime(DateTime.Today).AddDays(30).ToString("yyyy-MM-dd");
    [ObservableProperty] private string _kichihouDirectionFilter = "すべて";
    [ObservableProperty] private string _kichihouStatus = "";
    /// <summary>
    /// A plain dictionary keyed by date text rather than an observable property, so changing it
    /// raises no binding notification on its own.
    /// </summary>
    private Dictionary<string, KichihouDay> _kichihouDaysByDate = new();
    [ObservableProperty] private KichihouDayRow? _selectedKichihouDay;
    [ObservableProperty] private IReadOnlyList<PlateCell> _selectedKichihouPlateCells = [];

    // MovingWindows
    [ObservableProperty] private string _movingFromYearText = DateTime.Today.Year.ToString();
    /// <summary>
    /// The moving search defaults to a two-year span: the current year and the next one, both held
    /// as text.
    /// </summary>
    [ObservableProperty] private string _movingToYearText = (DateTime.Today.Year + 1).ToString();
    [ObservableProperty] private string _movingDirectionFilter = "すべて";
    [ObservableProperty] private string _movingStatusText = "";
    [ObservableProperty] private MovingResultRow? _selectedMovingRow;
    [ObservableProperty] private IReadOnlyList<PlateCell> _selectedMovingYearPlateCells = [];
    [ObservableProperty] private IReadOnlyList<PlateCell> _selectedMovingMonthPlateCells = [];

    // Rule Settings
    [ObservableProperty] private string? _userYearBoundary;
    [ObservableProperty] private string? _userMonthBoundary;
    [ObservableProperty] private string? _userKippouSelection;
    [ObservableProperty] private string? _userGetsumeiSatsu;
    [ObservableProperty] private string? _userTeiiTaichu;
    [ObservableProperty] private string? _userShonisatsu;
    [ObservableProperty] private string? _userHourPlates;
    [ObservableProperty] private string? _userPairSubstitution;
    [ObservableProperty] private string? _userFortuneCurve;
    [ObservableProperty] private string _userRuleSetStatus = "";
    private bool _isSyncingNav;

    // AnnualFortune / HourPlate
    [ObservableProperty] private AnnualRow? _selectedAnnualRow;
    [ObservableProperty] private IReadOnlyList<PlateCell> _selectedAnnualPlateCells = [];
    /// <summary>
    /// Changing the year also raises a change for FortuneFlowTitle, so a title bound to it
    /// refreshes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(FortuneFlowTitle))] private int _fortuneYear = DateTime.Today.Year;
    [ObservableProperty] private int _fortuneMonth = DateTime.Today.Month;
    [ObservableProperty] private string _hourPlateDateText = DateOnly.FromDateTime(DateTime.Today).ToString("yyyy-MM-dd");
    /// <summary>
    /// A plain dictionary keyed by row label, not observable, like the date map used by the
    /// Kichihou search.
    /// </summary>
    private Dictionary<string, HourPlateRow> _hourRowsByLabel = new();
    [ObservableProperty] private HourRow? _selectedHourRow;
    [ObservableProperty] private IReadOnlyList<PlateCell> _selectedHourPlateCells = [];

    // Reading / Preview / 手直し
    private string? _readingSubjectKey;
    [ObservableProperty] private bool _isPreviewBusy;
    [ObservableProperty] private string _previewStatus = "";
    private string? _previewKind;

    // ---- 画面別 ViewModel ----
    public ReportStudioViewModel ReportStudio { get; }
    public LiveCockpitViewModel LiveCockpit { get; }
    public MailReadingPackViewModel MailReadingPack { get; }
    public PresentationModeViewModel Presentation { get; }
    public ThemeLifeMapViewModel ThemeLifeMap { get; }
    public ThemeDetailViewModel ThemeWealth { get; }
    public ThemeDetailViewModel ThemeHealth { get; }
    public ThemeDetailViewModel ThemeRelationship { get; }
    public ThemeDetailViewModel ThemeCareer { get; }
    public ThemeDetailViewModel ThemeMoving { get; }

    // ---- ブランド設定オーバーライド ----
    public override string ProductName =>
        AppEdition.Kind == FortuneKit.Application.Startup.FortuneEditionKind.Premium ? "九星気学プロプレミアム鑑定ソフト" : "九星気学プロ鑑定ソフト";

    protected override string DocumentsFolderName => "KyuseiPro";

    protected override PractitionerProfile DefaultProfile => KyuseiBranding.DefaultProfile;

    // ---- AI アシスタント ----

    public override string AssistantIntroText => "アプリの使い方や、九星気学の用語、表示中の結果についてお答えします。回答はこのPC内のAIが生成し、外部送信はありません。占いの最終的な判断は鑑定結果（計算）が正です。";

    public override string AssistantInputPlaceholder => "質問を入力（例：五黄殺って何？／PDFの保存先を変えたい）";

    /// <summary>
    /// The trial edition may start at all, but the AI assistant follows IsActivated, so a trial
    /// user has no AI.
    /// </summary>
    protected override bool AllowTrialUsage => true;
    protected override bool IsAiEnabledForUser => IsActivated;

    // ---- 体験版制約 ----
    // これらは独立した仕組みではなく、根元のフラグ（IsActivated / IsTrial）の派生。
    public bool IsProEdition => IsActivated;

    public bool IsPremiumEdition => AppEdition.IsPremium;
    // 入力系。製品版のみ入力可能。
    public bool CanEditInput => IsActivated;
    // AI/LLM を使う機能。体験版は AI 不可。
    public bool CanUseAi => IsActivated;
    // 体験版バナー。体験版のときのみ true。
    public bool IsTrialBannerVisible => IsTrial;
    // バナー本文。
    public string TrialNoticeText => "体験版です。サンプル鑑定（佐藤 太郎 様）のみご覧いただけます。ご自身の鑑定・祐気取りナビ・相性・顧客登録・予約管理などは製品版でご利用いただけます。ライセンスキーの入力で、その場で製品版へ切り替わります。";

    /// <summary>体験版のとき、指定の機能が使えない旨をステータスに表示して true を返す。製品版なら false。</summary>
    private bool TrialBlocked(string feature)
    {
        // In the product edition this returns false without touching the status line. For example,
        // with feature "相性" a trial user sees "体験版では相性はご利用いただけません…", and the true result tells the
        // caller to stop.
        if (!IsTrial)
        {
            return false;
        }
        StatusMessage = $"体験版では{feature}はご利用いただけません。製品版（設定→ライセンス）でご利用ください。";
        return true;
    }

    /// <summary>
    /// RelayCommand generates UpgradeToProCommand from this method. It goes to the same
    /// ManualActivation screen that NavigateToActivation uses.
    /// </summary>
    [RelayCommand]
    private void UpgradeToPro() => SelectedScreen = AppScreen.ManualActivation;

    /// <summary>
    /// プレビューショット用の体験版表示状態を作る。<b>保存済み顧客・サンプル顧客の読み込みと、
    /// サンプル鑑定の実行のみ</b>を行う。<c>IsActivated=false</c>（編集不可）で再現する。
    /// </summary>
    public void ApplyTrialStateForRender()
    {
        // Order matters here. Activation is cleared first, customers are loaded before one is
        // selected, and the sample intake is written before RecomputeChart so the chart is built
        // from the sample values.
        IsActivated = false;
        LoadCustomers();
        SelectedCustomer = Customers.FirstOrDefault();
        // 体験版は入力が効かないため、本文は既定サンプルに固定する。
        EnforceTrialSample();
        RecomputeChart();
    }

    /// <summary>
    /// 体験版のとき、鑑定対象を必ず「佐藤 太郎 様」に上書きする。
    /// 生年月日・性別も上書きする。
    /// </summary>
    private void EnforceTrialSample()
    {
        // In the product edition this returns at once, leaving whatever the user typed in the
        // intake fields.
        if (!IsTrial)
        {
            return;
        }
        IntakeDisplayName = "佐藤 太郎";
        IntakeBirthDateText = "1985/06/15";
        IntakeGenderText = "男";
    }


    /// <summary>
    /// 認証で IsActivated/IsTrial が変わったとき、その派生を再評価し、
    /// 製品版になったら顧客を再読込して製品機能を使えるようにする。
    /// </summary>
    private void OnShellPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Any other property name is ignored, including a null name, which some raisers use to
        // mean every property changed.
        if (e.PropertyName is not (nameof(IsActivated) or nameof(IsTrial)))
        {
            return;
        }

        // The four derived flags must be raised by hand because their getters only read
        // IsActivated and IsTrial.
        OnPropertyChanged(nameof(IsProEdition));
        OnPropertyChanged(nameof(CanEditInput));
        OnPropertyChanged(nameof(CanUseAi));
        OnPropertyChanged(nameof(IsTrialBannerVisible));

        // Only a switch to activated reloads customers and alerts. Going back to trial re-raises
        // the flags but leaves the current customer list and selection as they are.
        if (IsActivated)
        {
            LoadCustomers();
            SelectedCustomer = Customers.FirstOrDefault();
            RefreshCustomerAlerts();
            StatusMessage = "製品版へ切り替わりました。全機能・ご自身の鑑定をご利用いただけます。";
        }
    }

    /// <summary>
    /// These overrides map the base class's navigation requests onto AppScreen values, so the page
    /// shown is driven by SelectedScreen.
    /// </summary>
    protected override void NavigateToActivation() => SelectedScreen = AppScreen.ManualActivation;

    protected override void NavigateToDashboard() => SelectedScreen = AppScreen.Dashboard;

    protected override void NavigateToDiagnostics() => SelectedScreen = AppScreen.FirstRunDiagnostics;

    /// <summary>
    /// The collections are get-only, so bindings keep the same instances. Their contents have to be
    /// changed in place rather than by assigning new collections.
    /// </summary>
    public ObservableCollection<NavItem> NavItems { get; }
    public ObservableCollection<CustomerListItem> Customers { get; }
    public ObservableCollection<RuleSetViewItem> RuleSets { get; }
    public ObservableCollection<RuleSetComparisonRow> RuleSetComparisonRows { get; }
    public ObservableCollection<AppointmentDto> Appointments { get; }
    public ObservableCollection<SelectableMember> GroupMembers { get; }
    public ObservableCollection<GroupPairRow> GroupPairs { get; }
    public ObservableCollection<MonthlyRevenueDto> MonthlyRevenue { get; }
    public ObservableCollection<CustomerAlert> BirthdayAlerts { get; }
    public ObservableCollection<ReadingHistoryRow> ReadingHistory { get; }
    public ObservableCollection<BatchReadingRow> BatchResults { get; }

    // ---- Birth Gate ----

    public bool HasBirthBoundaryWarning => !string.IsNullOrEmpty(BirthBoundaryWarning);

    public IReadOnlyList<string> PlateKindOptions { get; }

    // ---- 設定: 方位の分割方式 ----

    /// <summary>分割方式の表示順。index 0 = 10方位、1 = 伝統方式(30/60度)。</summary>
    public IReadOnlyList<string> SectorModeOptions { get; }

    /// <summary>方位表の見出し用。<see cref="SectorMode"/> の <c>enum</c> を [10方位 / 伝統式(30/60度)] のラベルに写す。</summary>
    public string SectorModeText
    {
        // The getter shows option 1 only for TraditionalThirtySixty and option 0 for any other
        // mode. The setter picks the traditional mode only on an exact match with option 1. Any
        // other text, null included, falls back to EqualFortyFive. Both need SectorModeOptions to hold at
        // least two entries.
        get => SectorMode == CompassSectorMode.TraditionalThirtySixty
            ? SectorModeOptions[1]
            : SectorModeOptions[0];
        set => SectorMode = value == SectorModeOptions[1]
            ? CompassSectorMode.TraditionalThirtySixty
            : CompassSectorMode.EqualFortyFive;
    }

    // ---- Kichihou ----

    /// <summary>祐気日程の行コレクション。</summary>
    public ObservableCollection<KichihouDayRow> KichihouDays { get; }

    public IReadOnlyList<string> KichihouDirectionOptions { get; }

    // ---- MovingWindows ----

    public ObservableCollection<MovingResultRow> MovingResultRows { get; }

    public IReadOnlyList<string> MovingDirectionOptions { get; }

    // ---- Reading ----

    public IReadOnlyList<string> GenderOptions { get; }

    public IReadOnlyList<string> ReadingThemeOptions { get; }

    public IReadOnlyList<MasterRow> MasterRows { get; }

    public IReadOnlyList<GlossaryEntry> GlossaryRows { get; }

    // ---- Rule Settings（設定）----

    public IReadOnlyList<string> UserYearBoundaryOptions { get; }
    public IReadOnlyList<string> UserMonthBoundaryOptions { get; }
    public IReadOnlyList<string> UserKippouSelectionOptions { get; }
    public IReadOnlyList<string> UserGetsumeiSatsuOptions { get; }
    public IReadOnlyList<string> UserTeiiTaichuOptions { get; }
    public IReadOnlyList<string> UserShonisatsuOptions { get; }
    public IReadOnlyList<string> UserHourPlatesOptions { get; }
    public IReadOnlyList<string> UserPairSubstitutionOptions { get; }
    public IReadOnlyList<string> UserFortuneCurveOptions { get; }

    // 法則ライブラリと占い学習
    public LearningViewModel Learning { get; }
    public LibraryViewerViewModel Library { get; }

    /// <summary>
    /// SetProperty returns false when the same chart is assigned again. In that case
    /// RefreshPresenter is skipped, but learning, library and the themes are still updated.
    /// </summary>
    public KyuseiChart? LastChart
    {
        get => _lastChart;
        private set
        {
            if (SetProperty(ref _lastChart, value))
            {
                RefreshPresenter();
            }
            // 学習ノート（命式があるときのみ読込）・法則ライブラリ
            if (value is not null)
            {
                // Learning.Load runs only for a non-null chart, so clearing the chart leaves the
                // learning notes as they were. Library and the theme view models do receive null.
                Learning.Load(value);
            }
            Library.SetChart(value);
            // 人生図鑑／テーマ運勢
            ThemeLifeMap.SetChart(value);
            ThemeWealth.SetChart(value);
            ThemeHealth.SetChart(value);
            ThemeRelationship.SetChart(value);
            ThemeCareer.SetChart(value);
            ThemeMoving.SetChart(value);
        }
    }

    private KyuseiChart? _lastChart;

    /// <summary>
    /// Unlike LastChart, this forwards to ThemeLifeMap only when the value really changes, and only
    /// to that one view model.
    /// </summary>
    public KyuseiCompatibilityResult? LastCompatibility
    {
        get => _lastCompatibility;
        private set
        {
            if (SetProperty(ref _lastCompatibility, value))
            {
                ThemeLifeMap.SetCompatibility(value);
            }
        }
    }

    private KyuseiCompatibilityResult? _lastCompatibility;

    /// <summary>
    /// Looks up the display name by SelectedRuleSetId. If no loaded rule set has that id, for
    /// example while RuleSets is still empty, it falls back to "標準".
    /// </summary>
    public string SelectedRuleSetName =>
        RuleSets.FirstOrDefault(r => r.RuleSetId == SelectedRuleSetId)?.DisplayName ?? "標準";
}
