/*
 * The product-independent half of a FortuneKit desktop shell; a product's ShellViewModel derives
 * from it and fills in its name, documents folder, default profile, navigation and AI prompts.
 * It holds the licence state read from the licence stack at construction (activated, trial or
 * locked), the manual activation screen (request code, token, activate), the start-work route with
 * the first-run diagnostics, the AI assistant chat and the SNS post draft (both gated by
 * IsAiEnabledForUser), the settings screen (practitioner profile, PDF folder and the ask-each-time
 * choice kept in the app state store, encrypted backup and restore) and the report design theme.
 * Only a successful activation sets IsActivated; a refused token leaves the state as it was.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FortuneKit.Application.Operations;
using FortuneKit.Application.Reporting;
using FortuneKit.Application.Startup;
using FortuneKit.Diagnostics;
using FortuneKit.Licensing;
using FortuneKit.Presentation.Services;
using FortuneKit.Security;
using LicenseStateKind = FortuneKit.Licensing.Models.LicenseState;
using LicenseStatusDto = FortuneKit.Licensing.Models.LicenseStatusDto;

namespace FortuneKit.Presentation.ViewModels;

public abstract partial class FortuneShellViewModelBase : ObservableObject
{
    private readonly ActivateLicenseUseCase _activateLicense;
    private readonly CreateManualActivationRequestUseCase _createActivationRequest;
    private readonly GetStartupRouteUseCase _getStartupRoute;
    private readonly RunFirstDiagnosticsUseCase _runFirstDiagnostics;
    private readonly AskAiAssistantUseCase _askAiAssistant;
    private readonly GenerateSocialPostUseCase _generateSocialPost;
    private readonly IPractitionerProfileStore _profileStore;
    private readonly IConfirmationDialog _confirmationDialog;
    private readonly CreateBackupUseCase _createBackup;
    private readonly RestoreBackupUseCase _restoreBackup;

    private PractitionerProfile _profile;
    private ObservableCollection<AssistantChatMessage>? _chatMessages;

    // ライセンス
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTrial), nameof(IsLocked), nameof(IsNavigationEnabled), nameof(LicenseState))]
    private bool _isActivated;
    [ObservableProperty] private string _activationRequestCode = "";
    [ObservableProperty] private string _licenseTokenText = "";
    [ObservableProperty] private string _activationStatus = "";

    // 状態表示
    [ObservableProperty] private string _statusMessage = "";
    [ObservableProperty] private string _pdfStatusMessage = "";

    // 初回診断
    [ObservableProperty] private IReadOnlyList<string> _diagnosticsLines = [];
    [ObservableProperty] private string _recommendedAiMode = "";

    // AI アシスタント・SNS 投稿文
    [ObservableProperty] private string _chatInput = "";
    [ObservableProperty] private string _socialPostDraftText = "";
    [ObservableProperty] private string _socialPostStatus = "";

    // 設定
    [ObservableProperty] private string _brandName;
    [ObservableProperty] private string _practitionerName;
    [ObservableProperty] private string _practitionerContact;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PdfSaveFolderDisplay))] private string _pdfSaveFolder;
    [ObservableProperty] private bool _askPdfLocationEachTime;
    [ObservableProperty] private string _backupFilePath = "";
    [ObservableProperty] private string _selectedDesignThemeId = "classic";

    protected FortuneShellViewModelBase(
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
        IConfirmationDialog confirmationDialog,
        CreateBackupUseCase createBackup,
        RestoreBackupUseCase restoreBackup)
    {
        _activateLicense = activateLicense;
        _createActivationRequest = createActivationRequest;
        _getStartupRoute = getStartupRoute;
        _runFirstDiagnostics = runFirstDiagnostics;
        _askAiAssistant = askAiAssistant;
        _generateSocialPost = generateSocialPost;
        _profileStore = profileStore;
        _confirmationDialog = confirmationDialog;
        _createBackup = createBackup;
        _restoreBackup = restoreBackup;
        AppState = appState;
        SaveLocationPicker = saveLocationPicker;

        // The fields are written directly, so no change handler runs before the derived class is built.
        var status = getLicenseStatus.Execute();
        _isActivated = status.IsActivated;
        _activationStatus = status.Detail;

        _profile = _profileStore.Load();
        _brandName = _profile.Brand;
        _practitionerName = _profile.PractitionerName;
        _practitionerContact = _profile.Contact;

        _pdfSaveFolder = appState.GetLastPdfFolder() ?? "";
        _askPdfLocationEachTime = appState.GetAskPdfLocationEachTime();
    }

    // ---- 製品ごとの設定 ----
    public abstract string ProductName { get; }

    /// <summary>The folder under the user's Documents holding exports and backups.</summary>
    protected abstract string DocumentsFolderName { get; }

    /// <summary>Supplies the brand, disclaimer and accent colour when the saved profile leaves them blank.</summary>
    protected abstract PractitionerProfile DefaultProfile { get; }

    public virtual string AssistantIntroText => "アプリの使い方についてお答えします。回答はこのPC内のAIが生成し、外部送信はありません。";

    public virtual string AssistantInputPlaceholder => "質問を入力";

    /// <summary>Whether an unlicensed PC may run as the trial edition instead of staying on the activation screen.</summary>
    protected virtual bool AllowTrialUsage => false;

    protected virtual bool IsAiEnabledForUser => IsActivated;

    protected abstract void NavigateToActivation();

    protected abstract void NavigateToDashboard();

    protected abstract void NavigateToDiagnostics();

    /// <summary>Called after SelectedDesignThemeId changed, e.g. to re-render a preview.</summary>
    protected virtual void OnDesignThemeChanged()
    {
    }

    protected virtual string BuildAssistantSystemPrompt(string question) =>
        $"あなたは『{ProductName}』に組み込まれた、親切な日本語アシスタントです。アプリの使い方について、質問に直接関係することだけを簡潔に敬体で答えてください。分からないことは推測せず、販売者へのお問い合わせを案内してください。";

    /// <summary>The reading summary the SNS post is written from; null while there is nothing to post about.</summary>
    protected virtual string? BuildSocialPostTopicSummary() => null;

    protected virtual IReadOnlyList<string> SocialPostHashtagSeeds { get; } = [];

    /// <summary>Names that must never appear in the post.</summary>
    protected virtual IReadOnlyList<string>? SocialPostForbiddenTerms => null;

    // ---- ライセンス状態 ----
    /// <summary>Trial needs the product to allow it; otherwise an unactivated shell is locked.</summary>
    public bool IsTrial => !IsActivated && AllowTrialUsage;

    public bool IsLocked => !IsActivated && !IsTrial;

    public bool IsNavigationEnabled => !IsLocked;

    public string LicenseState => new LicenseStatusDto(
        IsActivated ? LicenseStateKind.Activated : IsTrial ? LicenseStateKind.Trial : LicenseStateKind.Locked, "").StateText;

    // ---- サービス ----
    protected ISaveLocationPicker SaveLocationPicker { get; }

    protected IAppStateStore AppState { get; }

    // ---- PDF・デザイン ----
    /// <summary>The folder PDFs go to: the remembered one, else Documents\&lt;DocumentsFolderName&gt;\Exports.</summary>
    public string PdfSaveFolderDisplay => string.IsNullOrWhiteSpace(PdfSaveFolder)
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), DocumentsFolderName, "Exports")
        : PdfSaveFolder;

    public IReadOnlyList<ReportDesignThemeInfo> DesignThemeOptions { get; } = [.. FortuneKit.Pdf.ReportDesignThemes.All.Select(t => new ReportDesignThemeInfo(t.Id, t.DisplayName))];

    /// <summary>The profile reports carry: the fields on screen, blanks filled from the default profile.</summary>
    protected PractitionerProfile CurrentProfile() => new(
        string.IsNullOrWhiteSpace(BrandName) ? DefaultProfile.Brand : BrandName.Trim(),
        (PractitionerName ?? "").Trim(),
        (PractitionerContact ?? "").Trim(),
        string.IsNullOrWhiteSpace(_profile.Disclaimer) ? DefaultProfile.Disclaimer : _profile.Disclaimer,
        string.IsNullOrWhiteSpace(_profile.AccentColorHex) ? DefaultProfile.AccentColorHex : _profile.AccentColorHex);

    public ObservableCollection<AssistantChatMessage> ChatMessages =>
        _chatMessages ??= [new AssistantChatMessage(AssistantIntroText, IsUser: false, IsWelcome: true)];

    partial void OnSelectedDesignThemeIdChanged(string value) => OnDesignThemeChanged();

    partial void OnAskPdfLocationEachTimeChanged(bool value) => AppState.SetAskPdfLocationEachTime(value);

    // ---- 起動・初回診断 ----
    [RelayCommand]
    private void StartWork()
    {
        // The diagnostics run once per PC (the use case records it); afterwards the same command
        // goes on to the activation screen or the dashboard.
        switch (_getStartupRoute.Execute(IsActivated, AllowTrialUsage))
        {
            case StartupRoute.FirstRunDiagnostics:
                var report = _runFirstDiagnostics.Execute();
                DiagnosticsLines = report.Lines;
                RecommendedAiMode = report.RecommendedAiMode;
                StatusMessage = report.HasErrors
                    ? "初回診断で問題が見つかりました。内容をご確認ください。"
                    : "初回診断が完了しました。";
                NavigateToDiagnostics();
                break;
            case StartupRoute.Activation:
                NavigateToActivation();
                break;
            default:
                NavigateToDashboard();
                break;
        }
    }

    // ---- 手動認証 ----
    [RelayCommand]
    private void CreateActivationRequest()
    {
        // The pair the licence manager binds tokens to (LicenseOptions defaults), as --license-request uses.
        var own = new LicenseOptions();
        ActivationRequestCode = _createActivationRequest.Execute(own.ProductId, own.Serial).RequestCode;
        ActivationStatus = "要求コードを販売者へお送りください。発行されたライセンスキーを貼り付けて認証します。";
    }

    [RelayCommand]
    private void ActivateLicense()
    {
        var token = (LicenseTokenText ?? "").Trim();
        if (token.Length == 0)
        {
            ActivationStatus = "ライセンスキーを貼り付けてください。";
            return;
        }

        // A refused token reports an unlicensed status for itself only; the stored licence is
        // untouched, so the current state stays as it is.
        var status = _activateLicense.Execute(token);
        if (!status.IsActivated)
        {
            ActivationStatus = "認証に失敗しました: " + status.Detail;
            StatusMessage = ActivationStatus;
            return;
        }

        IsActivated = true;
        LicenseTokenText = "";
        ActivationStatus = "認証しました: " + status.Detail;
        NavigateToDashboard();
    }

    // ---- AI アシスタント ----
    [RelayCommand]
    private async Task SendChatAsync()
    {
        var question = (ChatInput ?? "").Trim();
        if (question.Length == 0)
        {
            return;
        }
        if (!IsAiEnabledForUser)
        {
            StatusMessage = "AIアシスタントは製品版でご利用いただけます。";
            return;
        }

        ChatMessages.Add(new AssistantChatMessage(question, IsUser: true));
        ChatInput = "";
        try
        {
            var reply = await _askAiAssistant.ExecuteAsync(question, BuildAssistantSystemPrompt(question));
            ChatMessages.Add(new AssistantChatMessage(reply.Text, IsUser: false));
        }
        catch (Exception ex)
        {
            ChatMessages.Add(new AssistantChatMessage("回答の作成でエラーが発生しました: " + ex.Message, IsUser: false));
        }
    }

    // ---- SNS 投稿文 ----
    [RelayCommand]
    private async Task GenerateSocialPostAsync()
    {
        if (!IsAiEnabledForUser)
        {
            SocialPostStatus = "SNS投稿文の作成は製品版でご利用いただけます。";
            return;
        }

        SocialPostStatus = "投稿文を作成しています…";
        try
        {
            var result = await _generateSocialPost.ExecuteAsync(
                new SocialPostRequest(BuildSocialPostTopicSummary(), SocialPostHashtagSeeds, SocialPostForbiddenTerms));
            SocialPostDraftText = result.Text;
            SocialPostStatus = result.Status;
        }
        catch (Exception ex)
        {
            SocialPostStatus = "投稿文の作成でエラーが発生しました: " + ex.Message;
        }
    }

    // ---- 設定 ----
    [RelayCommand]
    private void SaveSettings()
    {
        _profile = _profile with
        {
            Brand = (BrandName ?? "").Trim(),
            PractitionerName = (PractitionerName ?? "").Trim(),
            Contact = (PractitionerContact ?? "").Trim()
        };
        try
        {
            _profileStore.Save(_profile);
            StatusMessage = "設定を保存しました。";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusMessage = "設定を保存できませんでした: " + ex.Message;
        }
    }

    [RelayCommand]
    private void ChangePdfFolder()
    {
        // Cancelling keeps the current folder.
        var folder = SaveLocationPicker.PickFolder("PDF鑑定書の保存先を選択", PdfSaveFolderDisplay);
        if (folder is null)
        {
            return;
        }
        PdfSaveFolder = folder;
        AppState.SetLastPdfFolder(folder);
        StatusMessage = "PDFの保存先を変更しました: " + folder;
    }

    // ---- バックアップ ----
    [RelayCommand]
    private async Task CreateBackupAsync()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), DocumentsFolderName, "Backups");
        try
        {
            BackupFilePath = await _createBackup.ExecuteAsync(folder);
            StatusMessage = "バックアップを作成しました: " + BackupFilePath;
        }
        catch (Exception ex)
        {
            StatusMessage = "バックアップを作成できませんでした: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task RestoreBackupAsync()
    {
        var path = (BackupFilePath ?? "").Trim();
        if (!File.Exists(path))
        {
            StatusMessage = "復元するバックアップファイルが見つかりません。";
            return;
        }
        if (!_confirmationDialog.Confirm("バックアップから復元", "現在のデータをバックアップの内容で置き換えます。よろしいですか？"))
        {
            StatusMessage = "復元を取り消しました。";
            return;
        }

        try
        {
            await _restoreBackup.ExecuteAsync(path);
            StatusMessage = "バックアップから復元しました（復元したデータはプログラムの再起動後に表示されます）: " + path;
        }
        catch (Exception ex)
        {
            StatusMessage = "復元できませんでした: " + ex.Message;
        }
    }
}
