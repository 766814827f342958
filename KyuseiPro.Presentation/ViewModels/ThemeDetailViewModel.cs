/*
 * Builds a single-theme life map for one client: it turns a chosen span of years into rated bars,
 * splits out rising years and years to adjust, fills three highlight cards and, for the moving
 * theme, per-year direction rows. SetChart and a change of year range both lead to Refresh, which
 * rebuilds every collection and card from the chart through the calculation engine and
 * ThemeScoreCalculator. The note for the selected year is read from the bars, so it is rebuilt
 * after each Refresh. ExportPdf gates on edition and chart, resolves a folder through the app
 * state and picker, then passes the same year list to the exporter.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FortuneKit.Application.Startup;
using FortuneKit.Presentation.Services;
using KyuseiPro.Application.Operations;
using KyuseiPro.Core.Services;
using KyuseiPro.Core.Domain;
using FortuneKit.Application.Operations;
using KyuseiPro.Text;

namespace KyuseiPro.Presentation.ViewModels;

/// <summary>テーマ深掘り画面（開運テーマ別ライフマップ）＋単テーマPDFエクスポートの ViewModel。</summary>
public sealed partial class ThemeDetailViewModel : ObservableObject
{
    /// <summary>
    /// Shown by the view; ExtraDisclaimer picks one of the three theme-specific texts below it.
    /// </summary>
    public const string DisclaimerText = "流れの目安であり、出来事を断定するものではありません。";
    public const string HealthDisclaimerText = "体調を整えたい年・生活で気をつけたい傾向の目安です。病名・体の部位・発症時期を示すものではありません。";
    public const string RelationshipDisclaimerText = "関係が動きやすい年の目安です。婚期・出産の時期を断定するものではありません。";
    public const string MovingDisclaimerText = "住まい・移動の動きが出やすい時期の目安です。方位は、既存の吉方位・最大吉方の判定（本命星基準）をそのまま表示しています。";

    private readonly IKyuseiCalculationEngine _engine;
    private readonly IThemeDetailPdfExporter _pdfExporter;
    private readonly ISaveLocationPicker _saveLocationPicker;
    private readonly IAppStateStore _appState;
    /// <summary>
    /// Starts as null despite the annotation, and SetChart may store null again, so Refresh and
    /// ExportPdf both check it before use.
    /// </summary>
    private KyuseiChart _chart = null!;

    public ThemeDetailViewModel(
        IKyuseiCalculationEngine engine,
        ThemeKind theme,
        IThemeDetailPdfExporter pdfExporter,
        ISaveLocationPicker saveLocationPicker,
        IAppStateStore appState)
    {
        _engine = engine;
        _pdfExporter = pdfExporter;
        _saveLocationPicker = saveLocationPicker;
        _appState = appState;
        Theme = theme;
        ThemeLabel = ThemeScoreCalculator.DisplayName(theme);
        IsMovingTheme = theme == ThemeKind.Moving;
        RangeOptions = new[]
        {
            new ThemeLifeMapRangeOption(ThemeLifeMapRangeMode.TenYears, "今後10年"),
            new ThemeLifeMapRangeOption(ThemeLifeMapRangeMode.TwentyYears, "今後20年"),
            new ThemeLifeMapRangeOption(ThemeLifeMapRangeMode.Lifetime, "一生（5年刻み）"),
        };
        // Sets the backing field directly so OnSelectedRangeOptionChanged does not run a Refresh
        // before any chart exists.
        _selectedRangeOption = RangeOptions[0];
        Bars = new ObservableCollection<ThemeDetailBarPoint>();
        RisingYears = new ObservableCollection<ThemeDetailBarPoint>();
        AdjustYears = new ObservableCollection<ThemeDetailBarPoint>();
        Directions = new ObservableCollection<ThemeDetailDirectionRow>();
    }

    public ThemeKind Theme { get; }
    public string ThemeLabel { get; }
    public bool IsMovingTheme { get; }
    /// <summary>
    /// Themes without their own text get an empty string, which turns HasExtraDisclaimer false.
    /// </summary>
    public string ExtraDisclaimer => Theme switch
    {
        ThemeKind.Health => HealthDisclaimerText,
        ThemeKind.Relationship => RelationshipDisclaimerText,
        ThemeKind.Moving => MovingDisclaimerText,
        _ => ""
    };
    public bool HasExtraDisclaimer => !string.IsNullOrEmpty(ExtraDisclaimer);
    /// <summary>
    /// Reads the static edition flag on each access; no change notification is raised for it.
    /// </summary>
    public bool IsPremiumEdition => Navigation.AppEdition.IsPremium;
    public IReadOnlyList<ThemeLifeMapRangeOption> RangeOptions { get; }
    /// <summary>
    /// Computed from NoMovementNoticeText, so Refresh raises its change notice by hand after
    /// setting that text.
    /// </summary>
    public bool HasNoMovementNotice => !string.IsNullOrEmpty(NoMovementNoticeText);

    public ObservableCollection<ThemeDetailBarPoint> Bars { get; }
    public ObservableCollection<ThemeDetailBarPoint> RisingYears { get; }
    public ObservableCollection<ThemeDetailBarPoint> AdjustYears { get; }
    public ObservableCollection<ThemeDetailDirectionRow> Directions { get; }

    [ObservableProperty]
    private ThemeLifeMapRangeOption _selectedRangeOption;

    [ObservableProperty]
    private bool _hasChart;

    [ObservableProperty]
    private int _selectedYear;

    [ObservableProperty]
    private ThemeHighlightCard? _nextRisingCard;

    [ObservableProperty]
    private ThemeHighlightCard? _nextAdjustCard;

    [ObservableProperty]
    private ThemeHighlightCard? _currentPositionCard;

    [ObservableProperty]
    private string _customerName = "";

    [ObservableProperty]
    private string _profileSummary = "顧客を選び、鑑定を実行するとこの方の型が表示されます。";

    [ObservableProperty]
    private string _typeDescription = "顧客を選び、鑑定を実行するとこの方の型が表示されます。";

    [ObservableProperty]
    private string? _noMovementNoticeText;

    [ObservableProperty]
    private string? _selectedYearNote;

    public bool HasSelectedYearNote => !string.IsNullOrEmpty(SelectedYearNote);

    [ObservableProperty]
    private string _pdfStatusMessage = "";

    /// <summary>
    /// A null chart is accepted and clears the screen back to its placeholder texts through
    /// Refresh.
    /// </summary>
    public void SetChart(KyuseiChart? chart)
    {
        _chart = chart!;
        HasChart = chart is not null;
        CustomerName = chart?.Profile.DisplayName ?? "";
        Refresh();
    }

    /// <summary>
    /// Zero means no year was handed over, and UpdateSelectedYearNote then clears the note.
    /// </summary>
    public void ApplySelectedYear(int year) => SelectedYear = year;

    /// <summary>
    /// Any range switch rebuilds all bars, lists and cards for the new span.
    /// </summary>
    partial void OnSelectedRangeOptionChanged(ThemeLifeMapRangeOption value) => Refresh();

    partial void OnSelectedYearChanged(int value) => UpdateSelectedYearNote();

    private void UpdateSelectedYearNote()
    {
        if (SelectedYear == 0)
        {
            SelectedYearNote = null;
            OnPropertyChanged(nameof(HasSelectedYearNote));
            return;
        }
        // The lookup goes only through the current Bars, so a year outside the shown range gets a
        // note telling the user to switch ranges instead of a rating.
        var hit = Bars.FirstOrDefault(b => b.Year == SelectedYear);
        SelectedYearNote = hit is null
            ? $"一覧画面から{SelectedYear}年を選んで開きました（現在の表示範囲には含まれていません。年範囲を切り替えるとご覧いただけます）。"
            : $"一覧画面から{hit.Year}年（{hit.Age}歳）を選んで開きました：{LabelFor(hit.Level)}。{hit.ReasonText}";
        // HasSelectedYearNote is computed, so its change must be raised here by hand.
        OnPropertyChanged(nameof(HasSelectedYearNote));
    }

    private void Refresh()
    {
        // Clearing first means both the placeholder branch and the full build start from empty
        // collections.
        Bars.Clear();
        RisingYears.Clear();
        AdjustYears.Clear();
        Directions.Clear();

        // Without a chart or the premium edition, the screen stays empty and shows only
        // placeholder texts.
        if (_chart is null || !Navigation.AppEdition.IsPremium)
        {
            NextRisingCard = null;
            NextAdjustCard = null;
            CurrentPositionCard = null;
            ProfileSummary = "顧客を選び、鑑定を実行するとこの方の型が表示されます。";
            TypeDescription = "顧客を選び、鑑定を実行するとこの方の型が表示されます。";
            NoMovementNoticeText = null;
            OnPropertyChanged(nameof(HasNoMovementNotice));
            UpdateSelectedYearNote();
            return;
        }

        var chart = _chart;
        // Asks the engine for a one-year range per listed year and takes its single row, so there
        // is one annual row for each year in the list.
        var years = ThemeLifeMapViewModel.BuildYearList(chart, SelectedRangeOption.Mode)
            .Select(y => _engine.BuildAnnualRange(chart, y, 1)[0])
            .ToList();
        // Keyed by year, so the list from BuildYearList must hold distinct years or ToDictionary
        // throws.
        var scores = ThemeScoreCalculator.Compute(chart, years, _engine, new[] { Theme })
            .ToDictionary(s => s.Year);
        foreach (var year in years)
        {
            var score = scores[year.Year];
            var age = ThemeScoreCalculator.AgeOf(chart, year.Year);
            // Height follows the level; for example level 2 gives 16 + 2 × 26.7 = 69.4.
            Bars.Add(new ThemeDetailBarPoint(year.Year, age, score.Level, SymbolFor(score.Level), BarHeightFor(score.Level), score.ReasonText));
            if (IsMovingTheme)
            {
                Directions.Add(new ThemeDetailDirectionRow(year.Year, age, ThemeScoreCalculator.MovingDirectionSummary(year)));
            }
        }

        // Levels 1 and 2 count as rising and level 3 as a year to adjust; any other level lands in
        // neither list.
        foreach (var b in Bars.Where(b => b.Level is 1 or 2))
        {
            RisingYears.Add(b);
        }
        foreach (var b in Bars.Where(b => b.Level == 3))
        {
            AdjustYears.Add(b);
        }

        // Must run after Bars is filled, because the next-rising and next-adjust cards are picked
        // from it.
        BuildHighlightCards(chart);
        ProfileSummary = ThemeScoreCalculator.BuildProfile(chart, Theme).SummaryText;
        RefreshTypeDescription(chart);
        // The no-movement notice appears only when every scored year in the span is normal.
        NoMovementNoticeText = ThemeScoreCalculator.IsAllNormal(scores.Values.ToList())
            ? ThemeScoreCalculator.NoMovementNoticeText(ThemeLabel)
            : null;
        OnPropertyChanged(nameof(HasNoMovementNotice));
        // Runs last so the selected-year note reads the freshly rebuilt bars.
        UpdateSelectedYearNote();
    }

    private void RefreshTypeDescription(KyuseiChart chart)
    {
        // Each theme reads its text by the chart's Honmei number, while the moving theme uses the
        // first MaxKichiStars entry, or a fixed general text when that list is empty.
        TypeDescription = Theme switch
        {
            ThemeKind.Personality => KyuseiReadingMaster.Personality(chart.Honmei.No),
            ThemeKind.Wealth => KyuseiReadingMaster.Money(chart.Honmei.No),
            ThemeKind.Health => KyuseiReadingMaster.Health(chart.Honmei.No),
            ThemeKind.Relationship => KyuseiReadingMaster.Romance(chart.Honmei.No),
            ThemeKind.Career => KyuseiReadingMaster.Work(chart.Honmei.No),
            ThemeKind.Moving => chart.MaxKichiStars.Count > 0
                ? KyuseiReadingMaster.KippouEffect(chart.MaxKichiStars[0])
                : "引っ越し（方位取り）は、数ある開運行動の中でも最も効果が大きいとされる実践法です。年盤・月盤の両方で吉方（少なくとも凶殺が付いていない方位）となるタイミングと方角を選ぶことが基本です。現在の住まいから見た移転先の方位が最大吉方であれば理想的ですが、通常の吉方であっても、五黄殺・暗剣殺・歳破・月破などの凶殺が重なっていなければ十分に効果が期待できます。転居は人生の転機と重なりやすいため、余裕を持ったスケジュールで、吉方位カレンダーを参考にしながら計画することをおすすめします。",
            _ => "",
        };
    }

    private void BuildHighlightCards(KyuseiChart chart)
    {
        // Taken from the local clock and scored apart from the range, so the current-year card is
        // filled even when this year is not among the bars.
        var thisYear = DateTime.Now.Year;
        var thisYearRow = _engine.BuildAnnualRange(chart, thisYear, 1)[0];
        var thisYearScore = ThemeScoreCalculator.Compute(
            chart, new[] { thisYearRow }, _engine, new[] { Theme })[0];
        var thisAge = ThemeScoreCalculator.AgeOf(chart, thisYear);
        var thisSummary = IsMovingTheme
            ? thisYearScore.ReasonText + "　" + ThemeScoreCalculator.MovingDirectionSummary(thisYearRow)
            : thisYearScore.ReasonText;
        CurrentPositionCard = new ThemeHighlightCard("今年の位置", $"{thisYear}年（{thisAge}歳）　{LabelFor(thisYearScore.Level)}", thisSummary);

        // Only bars in the shown span from this year onward qualify; the list pattern takes the
        // earliest one.
        var futureBars = Bars.Where(b => b.Year >= thisYear && b.Level is 1 or 2).OrderBy(b => b.Year).ToList();
        if (futureBars is [var nextRise, ..])
        {
            NextRisingCard = new ThemeHighlightCard("次に強まる年", $"{nextRise.Year}年（{nextRise.Age}歳）　{LabelFor(nextRise.Level)}", nextRise.ReasonText);
        }
        else
        {
            // With nothing qualifying, the card still shows and points the user to another range.
            NextRisingCard = new ThemeHighlightCard("次に強まる年", "この期間にはありません", "表示中の年範囲では、強まる年が見つかりませんでした。年範囲を切り替えてご確認ください。");
        }

        var adjustBars = Bars.Where(b => b.Year >= thisYear && b.Level == 3).OrderBy(b => b.Year).ToList();
        if (adjustBars is [var nextAdjust, ..])
        {
            NextAdjustCard = new ThemeHighlightCard("整えたい年", $"{nextAdjust.Year}年（{nextAdjust.Age}歳）", nextAdjust.ReasonText);
        }
        else
        {
            NextAdjustCard = new ThemeHighlightCard("整えたい年", "この期間にはありません", "表示中の年範囲では、整えたい時期は見つかりませんでした。");
        }
    }

    [RelayCommand]
    private void ExportPdf()
    {
        // The edition check comes before the chart check, so a non-premium user sees the edition
        // message even with no chart.
        if (!Navigation.AppEdition.IsPremium)
        {
            PdfStatusMessage = ThemeLabel + "のPDF出力はプロプレミアム版限定の機能です。";
            return;
        }
        if (_chart is null)
        {
            PdfStatusMessage = "PDFは鑑定実行後に作成できます。";
            return;
        }

        // Uses the last folder saved in app state, or a default under My Documents when none is
        // stored.
        var folder = _appState.GetLastPdfFolder() ?? DefaultPdfFolder();
        if (_appState.GetAskPdfLocationEachTime())
        {
            var picked = _saveLocationPicker.PickFolder(ThemeLabel + "PDFの保存先を選択", folder);
            // Cancelling the picker returns before the folder is saved, so the stored folder stays
            // as it was.
            if (picked is null)
            {
                PdfStatusMessage = "PDF作成をキャンセルしました（保存先が選択されていません）。";
                return;
            }
            folder = picked;
        }
        // Saved before the export runs, so the choice is kept even when the export then fails.
        _appState.SetLastPdfFolder(folder);

        try
        {
            // The year list is rebuilt from the selected mode, so the PDF covers the same years as
            // the screen; the exporter receives the chart rather than the bars built here.
            var request = new ThemeDetailPdfRequest(
                CustomerName,
                _chart,
                Theme,
                ThemeLifeMapViewModel.BuildYearList(_chart, SelectedRangeOption.Mode),
                folder,
                null,
                false,
                null);
            var result = _pdfExporter.Export(request);
            // Status shows the exporter's message with its output path on the next line.
            PdfStatusMessage = result.Message + "\n" + result.OutputPath;
        }
        catch (Exception ex)
        {
            // Any exception is turned into a status message instead of leaving the command.
            PdfStatusMessage = "PDF作成でエラーが発生しました: " + ex.Message;
        }
    }

    private static string DefaultPdfFolder()
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "KyuseiPro", "Exports", "テーマ別ライフマップ");

    /// <summary>
    /// Level 1 and 2 get different marks, level 3 its own, and every other level the plain dot.
    /// </summary>
    private static string SymbolFor(int level) => level switch
    {
        1 => "○",
        2 => "◎",
        3 => "△",
        _ => "・"
    };

    private static string LabelFor(int level) => level switch
    {
        1 => "やや強まる",
        2 => "強まる",
        3 => "整えたい時期",
        _ => "平常"
    };

    /// <summary>
    /// Linear in level: 0 gives 16, 1 gives 42.7, 3 gives 96.1.
    /// </summary>
    private static double BarHeightFor(int level) => 16 + level * 26.7;
}
