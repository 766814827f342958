/*
 * Builds a grid of yearly theme scores for one chart, with an optional last row for compatibility
 * between two charts, and exports the same year range as a PDF. SetChart and SetCompatibility
 * store their inputs and then call Refresh or RefreshCompatibilityRow. Changing the range option
 * also calls Refresh, which rebuilds YearHeaders and Rows from BuildYearList and the engine's
 * per-year results, and then always rebuilds the compatibility row. Selecting a cell updates the
 * reason text and the detail command, which raises an event instead of navigating itself.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FortuneKit.Application.Startup;
using FortuneKit.Presentation.Services;
using KyuseiPro.Application.Operations;
using KyuseiPro.Core.Domain;
using KyuseiPro.Core.Services;
using KyuseiPro.Presentation.Navigation;

namespace KyuseiPro.Presentation.ViewModels;

/// <summary>
/// テーマ別ライフマップ画面(プロプレミアム版限定)の ViewModel。
/// </summary>
public sealed partial class ThemeLifeMapViewModel : ObservableObject
{
    public const string DisclaimerText = "流れの目安であり、出来事を断定するものではありません。";
    public const string NoMovementRowFootnote = "※ 印のテーマは、この期間に大きな動きが見られません。";

    private readonly IKyuseiCalculationEngine _engine;
    private readonly ILifeMapPdfExporter _pdfExporter;
    private readonly ISaveLocationPicker _saveLocationPicker;
    private readonly IAppStateStore _appState;

    /// <summary>
    /// Stays null until SetChart is called; Refresh, RefreshCompatibilityRow and ExportPdf all stop
    /// early while it is null.
    /// </summary>
    private KyuseiChart? _chart;
    /// <summary>
    /// Kept apart from the chart so the last row can be rebuilt alone, but that row appears only
    /// when a chart is also set.
    /// </summary>
    private KyuseiCompatibilityResult? _compatibility;

    public ThemeLifeMapViewModel(
        IKyuseiCalculationEngine engine,
        ILifeMapPdfExporter pdfExporter,
        ISaveLocationPicker saveLocationPicker,
        IAppStateStore appState)
    {
        _engine = engine;
        _pdfExporter = pdfExporter;
        _saveLocationPicker = saveLocationPicker;
        _appState = appState;
        RangeOptions = new[]
        {
            new ThemeLifeMapRangeOption(ThemeLifeMapRangeMode.TenYears, "今後10年"),
            new ThemeLifeMapRangeOption(ThemeLifeMapRangeMode.TwentyYears, "今後20年"),
            new ThemeLifeMapRangeOption(ThemeLifeMapRangeMode.Lifetime, "一生（5年刻み）"),
        };
        // Sets the backing field, not the property, so OnSelectedRangeOptionChanged and Refresh do
        // not run here before Rows and YearHeaders exist.
        _selectedRangeOption = RangeOptions[0];
        YearHeaders = new ObservableCollection<string>();
        Rows = new ObservableCollection<ThemeLifeMapRow>();
    }

    public IReadOnlyList<ThemeLifeMapRangeOption> RangeOptions { get; }
    public bool IsPremiumEdition => AppEdition.IsPremium;

    [ObservableProperty]
    private ThemeLifeMapRangeOption _selectedRangeOption;

    [ObservableProperty]
    private bool _hasChart;

    [ObservableProperty]
    private string _customerName = "";

    public ObservableCollection<string> YearHeaders { get; }
    public ObservableCollection<ThemeLifeMapRow> Rows { get; }

    [ObservableProperty]
    private ThemeLifeMapCell? _selectedCell;

    [ObservableProperty]
    private string _selectedReasonDisplay = "表のセルを選ぶと、その年・そのテーマの根拠がここに表示されます。";

    [ObservableProperty]
    private ThemeLifeMapRow? _compatibilityRow;

    [ObservableProperty]
    private bool _hasCompatibilityRow;

    [ObservableProperty]
    private bool _hasAnyAllNormalRow;

    [ObservableProperty]
    private string _pdfStatusMessage = "";

    /// <summary>
    /// 選択中セルのテーマについて、年次詳細画面へ誘導する要求。
    /// </summary>
    public event Action<ThemeKind, int>? NavigateToThemeDetailRequested;

    /// <summary>
    /// Any range change rebuilds the whole grid and the compatibility row; unlike SetChart, this
    /// path does not clear SelectedCell.
    /// </summary>
    partial void OnSelectedRangeOptionChanged(ThemeLifeMapRangeOption value) => Refresh();

    partial void OnSelectedCellChanged(ThemeLifeMapCell? value)
    {
        SelectedReasonDisplay = value is null
            ? "表のセルを選ぶと、その年・そのテーマの根拠がここに表示されます。"
            : $"{value.Year}年（{value.Age}歳）・{value.ThemeLabel}：{value.ReasonText}";
        // CanOpenSelectedThemeDetail is computed and has no backing field, so its change notice
        // and the command's CanExecute must be raised by hand whenever SelectedCell changes.
        OnPropertyChanged(nameof(CanOpenSelectedThemeDetail));
        OpenSelectedThemeDetailCommand.NotifyCanExecuteChanged();
    }

    /// <summary>呼び出し元が鑑定結果を渡して再描画する。</summary>
    public void SetChart(KyuseiChart? chart)
    {
        _chart = chart;
        HasChart = chart is not null;
        CustomerName = chart?.Profile.DisplayName ?? "";
        // Clearing the selection before Refresh resets the reason text and disables the detail
        // command, because the old cell came from the previous chart.
        SelectedCell = null;
        Refresh();
    }

    /// <summary>相性鑑定結果を渡して、最終行を再計算する。</summary>
    public void SetCompatibility(KyuseiCompatibilityResult? compatibility)
    {
        _compatibility = compatibility;
        // Only the last row is rebuilt, because the theme rows do not use the partner result.
        RefreshCompatibilityRow();
    }

    [RelayCommand]
    private void SelectCell(ThemeLifeMapCell cell) => SelectedCell = cell;

    public bool CanOpenSelectedThemeDetail =>
        SelectedCell is not null && SelectedCell.Theme != ThemeKind.None;

    [RelayCommand(CanExecute = nameof(CanOpenSelectedThemeDetail))]
    private void OpenSelectedThemeDetail()
    {
        var cell = SelectedCell;
        // Checks the condition again because the command can still be executed directly while
        // CanExecute is false.
        if (cell is not null && cell.Theme != ThemeKind.None)
        {
            NavigateToThemeDetailRequested?.Invoke(cell.Theme, cell.Year);
        }
    }

    [RelayCommand]
    private void ExportPdf()
    {
        if (!AppEdition.IsPremium)
        {
            PdfStatusMessage = "テーマ別ライフマップPDFはプロプレミアム版限定の機能です。";
            return;
        }
        if (_chart is null)
        {
            PdfStatusMessage = "PDFは鑑定実行後に作成できます。";
            return;
        }

        // The last used folder comes before the Documents default; when the user is asked each
        // time, that folder is only the picker's starting point.
        var outputFolder = _appState.GetLastPdfFolder() ?? DefaultPdfFolder();
        if (_appState.GetAskPdfLocationEachTime())
        {
            var picked = _saveLocationPicker.PickFolder("テーマ別ライフマップPDFの保存先を選択", outputFolder);
            if (picked is null)
            {
                PdfStatusMessage = "PDF作成をキャンセルしました（保存先が選択されていません）。";
                return;
            }
            outputFolder = picked;
        }

        // Saved before the export runs, so the folder is remembered even if Export throws.
        _appState.SetLastPdfFolder(outputFolder);
        try
        {
            // Uses the same BuildYearList call as Refresh rather than reading YearHeaders.
            var years = BuildYearList(_chart, SelectedRangeOption.Mode);
            // The partner charts go into the request only while the grid shows the compatibility
            // row, so nothing is sent when the overlap produced no cells.
            var includeCompatibility = HasCompatibilityRow && _compatibility is not null;
            var request = new LifeMapPdfRequest(
                CustomerName,
                _chart,
                years,
                outputFolder,
                null,
                false,
                null,
                includeCompatibility ? _compatibility!.A : null,
                includeCompatibility ? _compatibility!.B : null,
                includeCompatibility ? _compatibility!.A.Profile.DisplayName : null,
                includeCompatibility ? _compatibility!.B.Profile.DisplayName : null);
            var result = _pdfExporter.Export(request);
            // Shows the message and the path on two lines; exceptions from building or exporting
            // are caught below and reported in the same status text.
            PdfStatusMessage = result.Message + "\n" + result.OutputPath;
        }
        catch (Exception ex)
        {
            PdfStatusMessage = "PDF作成でエラーが発生しました: " + ex.Message;
        }
    }

    private static string DefaultPdfFolder() =>
        System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "KyuseiPro", "Exports", "テーマ別ライフマップ");

    /// <summary>指定範囲の各年について、全テーマの判定グリッドを生成する。</summary>
    private void Refresh()
    {
        Rows.Clear();
        YearHeaders.Clear();
        if (_chart is null || !AppEdition.IsPremium)
        {
            HasAnyAllNormalRow = false;
            RefreshCompatibilityRow();
            return;
        }

        var chart = _chart;
        var years = BuildYearList(chart, SelectedRangeOption.Mode);
        // Each year is requested as a one-year range and its first element taken, so annuals lines
        // up index for index with years; TenYears makes ten engine calls.
        var annuals = years.Select(y => _engine.BuildAnnualRange(chart, y, 1)[0]).ToList();
        foreach (var annual in annuals)
        {
            YearHeaders.Add($"{annual.Year}年（{ThemeScoreCalculator.AgeOf(chart, annual.Year)}歳）");
        }

        var scores = ThemeScoreCalculator.Compute(chart, annuals, _engine);
        foreach (var theme in ThemeScoreCalculator.AllThemes)
        {
            var label = ThemeScoreCalculator.DisplayName(theme);
            var cells = annuals.Select(a =>
            {
                // Compute must return an entry for every theme and year pair, or First throws; the
                // lookup scans all scores for each cell.
                var score = scores.First(s => s.Theme == theme && s.Year == a.Year);
                return new ThemeLifeMapCell(theme, label, a.Year, ThemeScoreCalculator.AgeOf(chart, a.Year), score.Level, SymbolFor(score.Level), score.ReasonText);
            }).ToList();
            Rows.Add(new ThemeLifeMapRow(theme, label, cells));
        }

        // Controls whether the footnote about themes with no major movement is shown, based on
        // each row's IsAllNormalInRange.
        HasAnyAllNormalRow = Rows.Any(r => r.IsAllNormalInRange);
        // Called at the end of both paths, so the compatibility row always follows the current
        // chart and range.
        RefreshCompatibilityRow();
    }

    /// <summary>
    /// Aさん×Bさんの相互行動示唆(ThemeScoreCalculator.ComputeCompatibilityOverlap)を
    /// 表の最終行として組み立てる。
    /// </summary>
    private void RefreshCompatibilityRow()
    {
        if (_chart is null || !AppEdition.IsPremium || _compatibility is null)
        {
            HasCompatibilityRow = false;
            CompatibilityRow = null;
            return;
        }

        var years = BuildYearList(_chart, SelectedRangeOption.Mode);
        if (years.Count == 0)
        {
            HasCompatibilityRow = false;
            CompatibilityRow = null;
            return;
        }

        var compat = _compatibility;
        var chartA = compat.A;
        var chartB = compat.B;
        // Both charts use the same calendar years, built one year at a time as in Refresh.
        var annualsA = years.Select(y => _engine.BuildAnnualRange(chartA, y, 1)[0]).ToList();
        var annualsB = years.Select(y => _engine.BuildAnnualRange(chartB, y, 1)[0]).ToList();
        var nameA = chartA.Profile.DisplayName;
        var nameB = chartB.Profile.DisplayName;
        var overlap = ThemeScoreCalculator
            .ComputeCompatibilityOverlap(
                chartA, annualsA, nameA,
                chartB, annualsB, nameB, _engine)
            .ToDictionary(s => s.Year);

        var label = $"相性（{nameB}様）";
        // Years with no overlap entry are dropped, so this row can be shorter than the theme rows;
        // ages come from A's chart.
        var cells = annualsA
            .Where(a => overlap.ContainsKey(a.Year))
            .Select(a =>
            {
                var score = overlap[a.Year];
                return new ThemeLifeMapCell(
                    ThemeKind.Compatibility, label, a.Year,
                    ThemeScoreCalculator.AgeOf(chartA, a.Year),
                    score.Level, SymbolFor(score.Level), score.ReasonText);
            }).ToList();

        // If no year matched, the row is hidden rather than shown empty.
        if (cells.Count == 0)
        {
            HasCompatibilityRow = false;
            CompatibilityRow = null;
            return;
        }

        CompatibilityRow = new ThemeLifeMapRow(ThemeKind.Compatibility, label, cells);
        HasCompatibilityRow = true;
    }

    internal static IReadOnlyList<int> BuildYearList(KyuseiChart chart, ThemeLifeMapRangeMode mode)
    {
        // The ten- and twenty-year ranges start at the current year, so a current year Y gives Y
        // to Y+9 for TenYears; unknown modes fall back to that range.
        var currentYear = DateTime.Now.Year;
        return mode switch
        {
            ThemeLifeMapRangeMode.TenYears => Enumerable.Range(currentYear, 10).ToList(),
            ThemeLifeMapRangeMode.TwentyYears => Enumerable.Range(currentYear, 20).ToList(),
            ThemeLifeMapRangeMode.Lifetime => BuildLifetimeYears(chart),
            _ => Enumerable.Range(currentYear, 10).ToList(),
        };
    }

    private static IReadOnlyList<int> BuildLifetimeYears(KyuseiChart chart)
    {
        // 一生表示(5歳〜100歳を5年刻み)。
        var years = new List<int>();
        // Gives 20 years, from SetsuYear plus 5 up to SetsuYear plus 100, whatever the current
        // date is, so past years are included.
        for (var age = 5; age <= 100; age += 5)
        {
            years.Add(chart.SetsuYear + age);
        }
        return years;
    }

    /// <summary>
    /// Maps the score level to the cell mark; any level other than 1, 2 or 3, including 0 or a
    /// negative value, shows the dot.
    /// </summary>
    private static string SymbolFor(int level) => level switch
    {
        1 => "○",
        2 => "◎",
        3 => "△",
        _ => "・",
    };
}
