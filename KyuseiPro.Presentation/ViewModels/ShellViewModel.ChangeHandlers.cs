/*
 * Keeps the shell's screen, chart previews and plate grids in step with the user's choices, by
 * handling the change hooks that CommunityToolkit.Mvvm generates for observable properties. A
 * screen change must pass the lock check and the edition policy first. Customer, rule-set and
 * intake changes recompute the chart. Row and plate-kind changes rebuild cell arrays, with an
 * empty array whenever nothing matches. The handlers share the engine, the last computed chart and
 * lookups keyed by date and by hour label.
 */
using FortuneKit.Presentation.ViewModels;
using KyuseiPro.Application.Operations;
using KyuseiPro.Core.Domain;
using KyuseiPro.Presentation.Models;
using KyuseiPro.Presentation.Navigation;

namespace KyuseiPro.Presentation.ViewModels;

public partial class ShellViewModel : FortuneShellViewModelBase
{
    private static readonly string[] CoreGlossaryTerms =
    [
        "本命星", "月命星", "傾斜", "同会", "吉方位",
        "五黄殺", "暗剣殺", "祐気取り", "後天定位"
    ];

    /// <summary>
    /// 方位番号 → 生活領域 の対応表。
    /// </summary>
    private static readonly Dictionary<int, string> DirectionLifeDomains = new()
    {
        [1] = "対人",
        [2] = "家庭",
        [3] = "仕事",
        [4] = "対人",
        [5] = "健康",
        [6] = "仕事",
        [7] = "金運",
        [8] = "金運",
        [9] = "学び"
    };

    partial void OnSelectedScreenChanged(AppScreen value)
    {
        // 未認証中は登録・認証入力（ManualActivation）に固定し、他画面への遷移をブロックする
        if (IsLocked && value != AppScreen.ManualActivation)
        {
            // Setting SelectedScreen again re-enters this handler with ManualActivation, which
            // passes the check; the return keeps the rejected value from reaching the title and
            // nav updates below.
            SelectedScreen = AppScreen.ManualActivation;
            return;
        }

        // エディション制約にかからない画面へのみ遷移（違反ならダッシュボードへ戻す）
        if (!AppScreenPolicy.IsAllowed(value))
        {
            // The Dashboard value re-enters this handler, so the title and nav sync run for
            // Dashboard, not for the blocked screen.
            SelectedScreen = AppScreen.Dashboard;
            return;
        }

        OnPropertyChanged(nameof(CurrentScreenTitle));
        // The title and nav selection are only updated once a screen has been accepted.
        SyncNavSelection();
    }

    partial void OnSelectedCustomerChanged(CustomerListItem? value)
    {
        OnPropertyChanged(nameof(CanDeleteSelectedCustomer));
        DeleteSelectedCustomerCommand.NotifyCanExecuteChanged();

        // The intake fields are filled before the recompute, so the chart is built from the new
        // customer's values.
        ApplyCustomerToIntake(value);
        RecomputeChart();
        // 蓄積履歴の表示対象を選択顧客に切り替える（チャート再計算後の値で絞り込む）
        RefreshReadingHistory();
    }

    /// <summary>
    /// ルールセット変更時：選択中ルールセット表示名を更新し、鑑定設定プレビューを再計算する。
    /// </summary>
    partial void OnSelectedRuleSetIdChanged(string value)
    {
        OnPropertyChanged(nameof(SelectedRuleSetName));
        // The preview is recomputed so that it reflects the new rule set as well as its display
        // name.
        RecomputeChart();
    }

    /// <summary>
    /// 入力値（氏名・生年月日・出生時刻・性別）変更時：鑑定設定プレビューを再計算する。
    /// </summary>
    partial void OnIntakeDisplayNameChanged(string value) => RecomputeChart();

    partial void OnIntakeBirthDateTextChanged(string value) => RecomputeChart();

    partial void OnIntakeBirthTimeTextChanged(string value) => RecomputeChart();

    partial void OnIntakeGenderTextChanged(string value) => RecomputeChart();

    partial void OnSelectedNavItemChanged(NavItem? value)
    {
        // While the nav list is being synced from the screen, writing the screen back would loop
        // through OnSelectedScreenChanged; a null item leaves the current screen as it is.
        if (_isSyncingNav || value is null)
        {
            return;
        }

        SelectedScreen = value.Screen;
    }

    partial void OnBirthBoundaryWarningChanged(string? value)
        => OnPropertyChanged(nameof(HasBirthBoundaryWarning));

    /// <summary>
    /// 盤種別の切替時：選択中の盤を再構築する。
    /// </summary>
    partial void OnSelectedPlateKindChanged(string value)
    {
        RefreshSelectedPlate();
    }

    /// <summary>
    /// 方位盤モード切替時：盤の方位ラベル表記という表示上の変化のみ。
    /// 再計算は行わない（方位の意味は変わらない）。
    /// </summary>
    partial void OnSectorModeChanged(CompassSectorMode value)
    {
        OnPropertyChanged(nameof(SectorModeText));
    }

    partial void OnSelectedKichihouDayChanged(KichihouDayRow? value)
    {
        // A row with no entry in the date lookup clears the grid rather than leaving the previous
        // day's plate on view.
        if (value is null || !_kichihouDaysByDate.TryGetValue(value.Date, out var day))
        {
            SelectedKichihouPlateCells = Array.Empty<PlateCell>();
            return;
        }

        var date = day.Date.ToDateTime(TimeOnly.MinValue);
        // Only the day plate is kept from the plates built for midnight of that date, and the
        // stored directions of that day are laid over it.
        var plate = _engine.BuildPlates(date, false).FirstOrDefault(p => p.Kind == PlateKind.Day);
        SelectedKichihouPlateCells = plate is null
            ? Array.Empty<PlateCell>()
            : ChartPresenter.BuildPlateCells(plate, day.Directions);
    }

    partial void OnSelectedMovingRowChanged(MovingResultRow? value)
    {
        if (value is null || _lastChart is null)
        {
            SelectedMovingYearPlateCells = Array.Empty<PlateCell>();
            SelectedMovingMonthPlateCells = Array.Empty<PlateCell>();
            return;
        }

        // The year and month plates are looked up separately, so one grid can fill while the other
        // is empty.
        var year = _engine.BuildAnnualRange(_lastChart, value.Year, 1).FirstOrDefault();
        var month = _engine.BuildMonthlyFortunes(_lastChart, value.Year)
            .FirstOrDefault(m => m.MonthNo == value.MonthNo);

        SelectedMovingYearPlateCells = year is null
            ? Array.Empty<PlateCell>()
            : ChartPresenter.BuildPlateCells(year.YearPlate, year.Directions);

        SelectedMovingMonthPlateCells = month is null
            ? Array.Empty<PlateCell>()
            : ChartPresenter.BuildPlateCells(month.MonthPlate, month.Directions);
    }

    partial void OnSelectedAnnualRowChanged(AnnualRow? value)
    {
        // The plate comes from AnnualFortunes matched by year, so a row with no matching fortune
        // clears the grid.
        var annual = value is null ? null : AnnualFortunes.FirstOrDefault(a => a.Year == value.Year);
        SelectedAnnualPlateCells = annual is null
            ? Array.Empty<PlateCell>()
            : ChartPresenter.BuildPlateCells(annual.YearPlate, annual.Directions);
    }

    /// <summary>
    /// A year change refreshes every fortune flow, while a month change only refreshes the monthly
    /// and daily ones.
    /// </summary>
    partial void OnFortuneYearChanged(int value) => RefreshFortuneFlows();

    partial void OnFortuneMonthChanged(int value) => RefreshMonthlyAndDaily();

    partial void OnSelectedHourRowChanged(HourRow? value)
    {
        // Hour plates are found by their label and drawn with no direction data.
        var hourPlate = value is null ? null : _hourRowsByLabel.GetValueOrDefault(value.HourLabel);
        SelectedHourPlateCells = hourPlate is null
            ? Array.Empty<PlateCell>()
            : ChartPresenter.BuildPlateCells(hourPlate.HourPlate, null);
    }

    /// <summary>
    /// テーマ詳細画面を指定年で開く。
    /// </summary>
    private void OpenThemeDetail(ThemeKind theme, int year)
    {
        var detail = ThemeDetailViewModelFor(theme);
        // If the theme has no detail view model, the screen stays unchanged.
        if (detail is null)
        {
            return;
        }

        // The year is applied before the switch, so the detail screen already shows it when it
        // opens.
        detail.ApplySelectedYear(year);
        SelectedScreen = ScreenFor(theme);
    }
}
