/*
 * Holds the state of a consultation screen for one client. SetChart stores a chart, the reading
 * text and a client id; in the premium edition only, it then rebuilds the timed script chapters,
 * the fortune summary lines and the list of recommended days. The script is rebuilt whenever
 * CourseMinutes changes, and every rebuild moves the chapter selection back to the first chapter.
 * The session timer is a Stopwatch that updates ElapsedLabel only when Tick is called, so a caller
 * must call Tick periodically while it runs.
 */
namespace KyuseiPro.Presentation.ViewModels;

using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using KyuseiPro.Core.Domain;
using KyuseiPro.Core.Services;
using KyuseiPro.Text;

/// <summary>プレゼントモード。コースに応じた台本、吉方位カレンダー、実行中コックピット。</summary>
public sealed partial class PresentationModeViewModel : ObservableObject
{
    private readonly IKyuseiCalculationEngine _engine;
    /// <summary>
    /// When this is null, HasChart is false and the fortune summary refresh clears every summary
    /// line.
    /// </summary>
    private KyuseiChart? _chart;
    private string _readingText = "";
    private string _customerId = "";
    private readonly Stopwatch _stopwatch = new();

    public IReadOnlyList<PresentationThemeOption> ThemeOptions { get; } =
    [
        new(PresentationTheme.ChartMap, "命式チャート"),
        new(PresentationTheme.ThisYearFortune, "今年の運勢"),
        new(PresentationTheme.LuckFlow, "運気の流れ"),
        new(PresentationTheme.KippouCalendar, "吉方位カレンダー"),
    ];

    /// <summary>
    /// Replaceable to fix "today". It is read once per summary refresh, and that one value drives
    /// both the year snapshot and the 30-day search.
    /// </summary>
    public Func<DateOnly> NowProvider { get; set; } = () => DateOnly.FromDateTime(DateTime.Now);

    public PresentationModeViewModel(IKyuseiCalculationEngine engine)
    {
        _engine = engine;
    }

    [ObservableProperty]
    public partial bool HasChart { get; set; }

    [ObservableProperty]
    public partial string CustomerName { get; set; } = "";

    [ObservableProperty]
    public partial string CoreStarsLine { get; set; } = "";

    [ObservableProperty]
    public partial string KeishaLine { get; set; } = "";

    [ObservableProperty]
    public partial string ThisYearHeadline { get; set; } = "";

    [ObservableProperty]
    public partial string ThisYearDetail { get; set; } = "";

    [ObservableProperty]
    public partial bool IsPeakYear { get; set; }

    [ObservableProperty]
    public partial string KippouSummaryLine { get; set; } = "";

    [ObservableProperty]
    public partial PresentationTheme SelectedTheme { get; set; }

    [ObservableProperty]
    public partial bool IsScriptTab { get; set; }

    [ObservableProperty]
    public partial int CourseMinutes { get; set; } = 60;

    [ObservableProperty]
    public partial int SelectedChapterIndex { get; set; }

    [ObservableProperty]
    public partial bool IsTimerRunning { get; set; }

    [ObservableProperty]
    public partial string ElapsedLabel { get; set; } = "00:00";

    public ObservableCollection<ScriptChapter> ScriptChapters { get; } = [];

    public ObservableCollection<PresentationKippouDayRow> KippouDays { get; } = [];

    public IReadOnlyList<int> CourseOptions => PresentationScriptBuilder.AvailableCourseMinutes;

    public void SetChart(KyuseiChart? chart, string readingText, string customerId)
    {
        // The ids are compared ordinally, so refreshing the same client keeps a running timer
        // going, while switching clients resets it.
        if (!string.Equals(_customerId, customerId, StringComparison.Ordinal))
        {
            ResetTimer();
        }

        _chart = chart;
        HasChart = chart is not null;
        CustomerName = chart?.Profile.DisplayName ?? "";
        _customerId = customerId;
        // A null reading text becomes empty, which RefreshScript treats as having no script.
        _readingText = readingText ?? "";

        // Outside premium, both collections are cleared, but the summary lines and
        // SelectedChapterIndex keep their earlier values.
        if (!Navigation.AppEdition.IsPremium)
        {
            ScriptChapters.Clear();
            KippouDays.Clear();
            return;
        }

        RefreshScript();
        RefreshFortuneSummary();
    }

    [RelayCommand]
    private void SelectTheme(PresentationTheme theme) => SelectedTheme = theme;

    [RelayCommand]
    private void SetCourseMinutes(int minutes) => CourseMinutes = minutes;

    [RelayCommand]
    private void ShowPresentTab() => IsScriptTab = false;

    [RelayCommand]
    private void ShowScriptTab() => IsScriptTab = true;

    [RelayCommand]
    private void SelectChapter(int index)
    {
        // An out-of-range index is ignored and the current selection stays unchanged.
        if (index >= 0 && index < ScriptChapters.Count)
        {
            SelectedChapterIndex = index;
        }
    }

    [RelayCommand]
    private void StartTimer()
    {
        // A second start while the timer is running leaves all state untouched.
        if (_stopwatch.IsRunning)
        {
            return;
        }

        _stopwatch.Start();
        IsTimerRunning = true;
        // Updates the label at once instead of waiting for the next external Tick.
        Tick();
    }

    [RelayCommand]
    private void StopTimer()
    {
        _stopwatch.Stop();
        IsTimerRunning = false;
        // Stopping keeps the elapsed time, so the label shows the final value and a later start
        // continues from it.
        Tick();
    }

    [RelayCommand]
    private void ResetTimer()
    {
        _stopwatch.Reset();
        IsTimerRunning = false;
        // Sets the label directly, because Tick skips the update when the elapsed time is zero.
        ElapsedLabel = FormatElapsed(0);
    }

    /// <summary>タイマー表示を更新する。</summary>
    public void Tick()
    {
        // A stopped timer with zero elapsed time leaves the label as it is. The cast drops
        // fractional seconds, so 59.9 s shows as 00:59.
        if (_stopwatch.IsRunning || _stopwatch.Elapsed > TimeSpan.Zero)
        {
            ElapsedLabel = FormatElapsed((int)_stopwatch.Elapsed.TotalSeconds);
        }
    }

    /// <summary>
    /// Rebuilds the chapters from the stored reading text for the new course length.
    /// </summary>
    partial void OnCourseMinutesChanged(int value) => RefreshScript();

    private void RefreshScript()
    {
        ScriptChapters.Clear();
        // A blank reading text, or a non-premium edition, leaves the chapter list empty with index
        // 0.
        if (!Navigation.AppEdition.IsPremium || string.IsNullOrWhiteSpace(_readingText))
        {
            SelectedChapterIndex = 0;
            return;
        }

        foreach (var chapter in PresentationScriptBuilder.Build(_readingText, CourseMinutes))
        {
            ScriptChapters.Add(chapter);
        }

        SelectedChapterIndex = 0;
    }

    private void RefreshFortuneSummary()
    {
        KippouDays.Clear();
        if (!Navigation.AppEdition.IsPremium || _chart is null)
        {
            CoreStarsLine = "";
            KeishaLine = "";
            ThisYearHeadline = "";
            ThisYearDetail = "";
            IsPeakYear = false;
            KippouSummaryLine = "";
            return;
        }

        var chart = _chart;
        CoreStarsLine = $"本命星 {chart.Honmei.Name}（{chart.Honmei.No}）・月命星 {chart.Getsumei.Name}（{chart.Getsumei.No}）";
        KeishaLine = $"{chart.KeishaName}（生涯不変）";

        var today = NowProvider();
        var snapshot = KyuseiCockpitSnapshotBuilder.Build(_engine, chart, today);
        // This is true only when the year symbol is exactly "◎".
        IsPeakYear = snapshot.ThisYear.Symbol == "◎";
        ThisYearHeadline = $"{snapshot.ThisYear.Year}年　{KyuseiStarTables.PalaceName(snapshot.ThisYear.DoukaiPalace)}回座";
        ThisYearDetail = $"{snapshot.ThisYear.PhaseName}　{snapshot.ThisYear.Symbol}";

        var kippou = snapshot.ThisYear.Directions.Where(d => d.IsKippou).ToList();
        // When no direction is flagged as kippou, a fixed message replaces the list; otherwise the
        // direction names are joined with a full-width space.
        KippouSummaryLine = kippou.Count == 0
            ? "今年は特に取りやすい吉方位がありません。日運・吉方位カレンダーでご確認ください。"
            : string.Join("　", kippou.Select(d => KyuseiStarTables.DirectionName(d.Direction)));

        var from = today;
        // The search runs from today through 29 days later, for example 1 April to 30 April.
        var to = today.AddDays(29);
        var search = _engine.SearchKichihou(chart, from, to);
        // At most the first ten recommended days are shown, in the order the engine returns them.
        foreach (var day in search.RecommendedDays.Take(10))
        {
            var dirs = string.Join("・", day.BestDirections.Select(KyuseiStarTables.DirectionName));
            KippouDays.Add(new PresentationKippouDayRow(
                day.Date.ToString("M/d(ddd)", CultureInfo.GetCultureInfo("ja-JP")),
                day.DayKanshi,
                dirs));
        }
    }

    private static string FormatElapsed(int totalSeconds)
    {
        // Negative input is clamped to zero, and hours appear only from one hour up: 3725 s gives
        // "1:02:05" and 125 s gives "02:05".
        var t = TimeSpan.FromSeconds(Math.Max(0, totalSeconds));
        return t.Hours > 0 ? t.ToString(@"h\:mm\:ss") : t.ToString(@"mm\:ss");
    }
}
