/*
 * The mail reading pack screen: a mail-length reading cut from the generated reading of the
 * current chart, framed by the greeting, closing and disclaimer of the mail template book, and
 * exported as a PDF. SetChart receives the chart with its rule set and customer; the reading of
 * each mail category is generated once and kept until one of the three changes, so switching the
 * target length only re-cuts the cached text. The templates are edited on screen and saved through
 * IMailTemplateStore; {customerName} and {category} are filled in when the pack is built.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FortuneKit.Application.Operations;
using FortuneKit.Application.Startup;
using FortuneKit.Presentation.Services;
using KyuseiPro.Application.Operations;
using KyuseiPro.Application.Readings;
using KyuseiPro.Core.Domain;
using KyuseiPro.Presentation.Navigation;

namespace KyuseiPro.Presentation.ViewModels;

public sealed partial class MailReadingPackViewModel : ObservableObject
{
    private readonly ExecuteReadingUseCase _executeReading;
    private readonly IMailTemplateStore _templateStore;
    private readonly IMailReadingPdfExporter _pdfExporter;
    private readonly ISaveLocationPicker _saveLocationPicker;
    private readonly IAppStateStore _appState;
    /// <summary>
    /// These three delegates are called only when a PDF is exported, so the profile, trial flag and
    /// theme in force at that moment go into the request.
    /// </summary>
    private readonly Func<PractitionerProfile?> _profile;
    private readonly Func<bool> _isTrial;
    private readonly Func<string?> _designThemeId;
    /// <summary>Generated readings by category id, valid for the current chart, rule set and customer.</summary>
    private readonly Dictionary<string, string> _readingByCategory = new(StringComparer.Ordinal);
    /// <summary>
    /// _chart, _ruleSetId and _customerId are the key that _readingByCategory is valid for.
    /// SetChart clears the cache whenever any of them changes.
    /// </summary>
    private KyuseiChart? _chart;
    private string _ruleSetId = "";
    private string _customerId = "";
    /// <summary>
    /// _draft holds the last built draft. It stays null until GenerateDraft succeeds and is reset
    /// when the key changes, and ExportPdf refuses to run while it is null.
    /// </summary>
    private MailDraft? _draft;

    public MailReadingPackViewModel(
        ExecuteReadingUseCase executeReading,
        IMailTemplateStore templateStore,
        IMailReadingPdfExporter pdfExporter,
        ISaveLocationPicker saveLocationPicker,
        IAppStateStore appState,
        Func<PractitionerProfile?> profile,
        Func<bool> isTrial,
        Func<string?> designThemeId)
    {
        _executeReading = executeReading;
        _templateStore = templateStore;
        _pdfExporter = pdfExporter;
        _saveLocationPicker = saveLocationPicker;
        _appState = appState;
        _profile = profile;
        _isTrial = isTrial;
        _designThemeId = designThemeId;
        // The first category in MailDraftBuilder.AllCategories starts out selected.
        CategoryOptions = MailDraftBuilder.AllCategories;
        _selectedCategory = CategoryOptions[0];
        // The template book is read once, here, into the backing fields. Later edits reach the
        // store only through SaveTemplates.
        var book = templateStore.Load();
        _greeting = book.Greeting;
        _closing = book.Closing;
        _disclaimer = book.Disclaimer;
    }

    public IReadOnlyList<MailDraftCategory> CategoryOptions { get; }
    public IReadOnlyList<int> TargetCharOptions { get; } = [800, 1200, 1600, 2000, 3000];

    [ObservableProperty] private MailDraftCategory _selectedCategory;
    [ObservableProperty] private int _targetChars = 1600;
    [ObservableProperty] private bool _hasChart;
    [ObservableProperty] private string _customerName = "";
    [ObservableProperty] private string _draftText = "";
    [ObservableProperty] private string _charCountText = "";
    [ObservableProperty] private bool _isWithinBounds;
    [ObservableProperty] private string _fullText = "";
    [ObservableProperty] private string _greeting;
    [ObservableProperty] private string _closing;
    [ObservableProperty] private string _disclaimer;
    [ObservableProperty] private string _statusMessage = "鑑定を実行し、カテゴリと文字数を選んで「下書きを作成」を押してください。";
    [ObservableProperty] private string _pdfStatusMessage = "";

    /// <summary>鑑定対象を差し替える。命式・流派・顧客のどれかが変われば作成済みの下書きは破棄する。</summary>
    public void SetChart(KyuseiChart? chart, string ruleSetId, string customerId)
    {
        // The chart is compared by reference, so a new chart instance with identical data still
        // discards the cache and the draft. When nothing has changed, cached readings and the
        // current draft survive.
        if (!ReferenceEquals(chart, _chart) || ruleSetId != _ruleSetId || customerId != _customerId)
        {
            _readingByCategory.Clear();
            _draft = null;
            DraftText = "";
            CharCountText = "";
            IsWithinBounds = false;
            FullText = "";
        }

        _chart = chart;
        _ruleSetId = ruleSetId;
        _customerId = customerId;
        // A null chart is allowed. It turns HasChart off and blanks the customer name.
        HasChart = chart is not null;
        CustomerName = chart?.Profile.DisplayName ?? "";
    }

    [RelayCommand]
    private void GenerateDraft()
    {
        // The edition is checked here as well, so the command does nothing outside the premium
        // edition even if it is invoked.
        if (!AppEdition.IsPremium)
        {
            StatusMessage = "メール鑑定パックはプロプレミアム版限定の機能です。";
            return;
        }
        if (_chart is null)
        {
            StatusMessage = "鑑定実行後に下書きを作成できます。";
            return;
        }

        try
        {
            var category = SelectedCategory;
            // The cache is keyed only by category id. Building 1600 characters and then 800 for
            // the same category runs the reading use case once, and only MailDraftBuilder runs
            // again.
            if (!_readingByCategory.TryGetValue(category.Id, out var reading))
            {
                // The reading is generated for the category's theme under the shell's rule set.
                var profile = _chart.Profile;
                reading = _executeReading.Execute(new ReadingRequest(
                    profile.DisplayName, profile.BirthDate, profile.BirthTime, profile.Gender, _ruleSetId, category.ReadingTheme)).ReadingText;
                _readingByCategory[category.Id] = reading;
            }

            _draft = MailDraftBuilder.Build(reading, category.Id, TargetChars);
            DraftText = _draft.Text;
            // Both bounds are inclusive. With bounds of 1400 and 1800, a draft of 1800 characters
            // counts as within and one of 1801 does not.
            IsWithinBounds = _draft.CharCount >= _draft.LowerBound && _draft.CharCount <= _draft.UpperBound;
            CharCountText = $"{_draft.CharCount}字（目安 {_draft.LowerBound}〜{_draft.UpperBound}字・{_draft.UsedHeadings.Count}章）";
            // The placeholders are filled with the customer name and the selected category label,
            // and the parts are joined with blank lines.
            FullText = $"{Fill(Greeting)}\n\n{DraftText}\n\n{Fill(Closing)}\n\n{Fill(Disclaimer)}";
            StatusMessage = $"{category.Label}の下書き（{_draft.CharCount}字）を作成しました。";
        }
        catch (Exception ex)
        {
            // A failure in the use case or the builder happens before DraftText is assigned, so
            // the earlier draft and texts stay on screen.
            StatusMessage = "下書きの作成でエラーが発生しました: " + ex.Message;
        }
    }

    [RelayCommand]
    private void SaveTemplates()
    {
        try
        {
            // Templates are saved with their placeholders unfilled, so each pack fills them again.
            _templateStore.Save(new MailTemplateBook(Greeting, Closing, Disclaimer));
            StatusMessage = "定型文（挨拶・結び・免責）を保存しました。";
        }
        catch (Exception ex)
        {
            StatusMessage = "定型文を保存できませんでした: " + ex.Message;
        }
    }

    [RelayCommand]
    private void ExportPdf()
    {
        if (_draft is null || string.IsNullOrWhiteSpace(DraftText))
        {
            PdfStatusMessage = "先に下書きを作成してください。";
            return;
        }

        // Without a remembered folder, the default is KyuseiPro\Exports\メール鑑定 under the user's
        // Documents folder.
        var folder = _appState.GetLastPdfFolder() ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "KyuseiPro", "Exports", "メール鑑定");
        if (_appState.GetAskPdfLocationEachTime())
        {
            var picked = _saveLocationPicker.PickFolder("メール鑑定PDFの保存先を選択", folder);
            // Cancelling returns before SetLastPdfFolder is called, so the remembered folder stays
            // unchanged.
            if (picked is null)
            {
                PdfStatusMessage = "PDF作成をキャンセルしました（保存先が選択されていません）。";
                return;
            }
            folder = picked;
        }

        // The folder is remembered before the export runs, so it is kept even if the export then
        // fails.
        _appState.SetLastPdfFolder(folder);
        try
        {
            // The PDF body is the draft as shown; edits made in DraftText are kept.
            var result = _pdfExporter.Export(new MailReadingPdfRequest(
                CustomerName, SelectedCategory.Label, TargetChars, DraftText,
                Fill(Greeting), Fill(Closing), Fill(Disclaimer), folder,
                _profile(), _isTrial(), _designThemeId()));
            PdfStatusMessage = result.Message + "\n" + result.OutputPath;
        }
        catch (Exception ex)
        {
            PdfStatusMessage = "PDF作成でエラーが発生しました: " + ex.Message;
        }
    }

    /// <summary>
    /// The replacement is literal and case-sensitive. It uses the customer name and selected
    /// category at the moment of the call.
    /// </summary>
    private string Fill(string template) =>
        template.Replace("{customerName}", CustomerName).Replace("{category}", SelectedCategory.Label);
}
