/*
 * Holds the state of a live reading screen, combining a chart snapshot for today, a theme-filtered
 * view of a pasted reading, a stopwatch and per-customer note history. SetChart is the entry
 * point: it resets customer-scoped state when the customer id changes, then fills the summary
 * lines through the calculation engine, refilters the reading and reloads notes from the note
 * store. The timer commands share one stopwatch, whose elapsed seconds are stamped onto saved
 * notes. Save, edit, update and delete all work through the note store and end by reloading the
 * history, so the list always mirrors what the store returned.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FortuneKit.Presentation.Services;
using KyuseiPro.Application.Operations;
using KyuseiPro.Application.Readings;
using KyuseiPro.Core.Domain;
using KyuseiPro.Core.Services;
using KyuseiPro.Presentation.Navigation;

namespace KyuseiPro.Presentation.ViewModels;

/// <summary>
/// ライブ鑑定コックピットの状態（職人機能）。
/// 貼り付けた鑑定書＋クライアントの当日スナップ（プロ限定）と鑑定タイマー＋鑑定メモ（自動選択中のクライアントに保存）を束ねる。
/// </summary>
public sealed partial class LiveCockpitViewModel : ObservableObject
{
    /// <summary>
    /// Each theme lists heading fragments matched by ordinal substring, so a fragment without its
    /// closing bracket matches every heading that starts that way, and one heading can appear under
    /// several themes; the first entry is the default theme.
    /// </summary>
    private static readonly (string Label, string[] Heads)[] ThemeFilters =
    {
        ("総合", new[] { "総論", "同会法から見る運勢の流れ", "日盤の深読み", "結びに", "テーマ別の深掘り（総合" }),
        ("恋愛・結婚", new[] { "テーマ別の深掘り（恋愛・結婚", "傾斜宮（内面", "吉方位】" }),
        ("仕事・転職", new[] { "テーマ別の深掘り（仕事・転職", "本命星から見る人物像", "同会法から見る運勢の流れ" }),
        ("金運", new[] { "テーマ別の深掘り（金運", "吉方位】", "五行バランス" }),
        ("健康", new[] { "テーマ別の深掘り（健康", "凶方位の心得" }),
        ("対人", new[] { "テーマ別の深掘り（対人", "傾斜宮（内面", "月命星から見る内面" }),
        ("引越・移動", new[] { "テーマ別の深掘り（引越・移動", "吉方位】", "引越・祐気取りの深読み" }),
    };

    private readonly IKyuseiCalculationEngine _engine;
    private readonly ICockpitNoteStore _noteStore;
    /// <summary>
    /// When no dialog is supplied, DeleteSelectedNote deletes without asking.
    /// </summary>
    private readonly IConfirmationDialog? _confirmationDialog;
    private KyuseiChart? _chart;
    private string _readingText = "";
    /// <summary>
    /// Starts as an empty string, so the first SetChart with a non-empty id counts as a customer
    /// change and resets the timer and note inputs.
    /// </summary>
    private string? _customerId = "";

    /// <summary>「今日」の供給元（既定 DateTime.Now。テストでは固定日に差し替える）。</summary>
    public Func<DateOnly> NowProvider { get; set; } = () => DateOnly.FromDateTime(DateTime.Now);
    /// <summary>
    /// The one stopwatch behind all timer commands; its elapsed seconds are also stored with each
    /// newly saved note.
    /// </summary>
    private readonly System.Diagnostics.Stopwatch _stopwatch = new();

    [ObservableProperty] private bool _hasChart;
    [ObservableProperty] private bool _isPeakYear;
    [ObservableProperty] private string _customerName = "";
    [ObservableProperty] private string _summaryLine = "顧客を選び、鑑定を実行すると要約が表示されます。";
    [ObservableProperty] private string _birthLine = "";
    [ObservableProperty] private string _coreStarsLine = "";
    [ObservableProperty] private string _keishaLine = "";
    [ObservableProperty] private string _thisYearLine = "";
    [ObservableProperty] private string _thisMonthLine = "";
    [ObservableProperty] private string _todayLine = "";
    [ObservableProperty] private string _selectedTheme;
    [ObservableProperty] private string _noteText = "";
    [ObservableProperty] private string _noteStatus = "鑑定メモを入力し、「メモを履歴に保存」で保存できます。";
    [ObservableProperty] private CockpitNoteListItem? _selectedNote;
    /// <summary>
    /// Empty means no note is being edited; BeginEditSelectedNote fills it, and UpdateSelectedNote
    /// refuses to run while it is empty.
    /// </summary>
    [ObservableProperty] private string _editingEntryId = "";
    [ObservableProperty] private string _elapsedLabel = "00:00";
    [ObservableProperty] private bool _isTimerRunning;

    public IReadOnlyList<string> ThemeLabels { get; }
    public ObservableCollection<CockpitReadingSection> Sections { get; }
    public ObservableCollection<CockpitNoteListItem> NoteHistory { get; }

    public LiveCockpitViewModel(
        IKyuseiCalculationEngine engine,
        ICockpitNoteStore noteStore,
        IConfirmationDialog? confirmationDialog = null)
    {
        _engine = engine;
        _noteStore = noteStore;
        _confirmationDialog = confirmationDialog;
        // ThemeLabels keeps the order of ThemeFilters, so index 0 is the default theme.
        ThemeLabels = ThemeFilters.Select(t => t.Label).ToList();
        Sections = new ObservableCollection<CockpitReadingSection>();
        NoteHistory = new ObservableCollection<CockpitNoteListItem>();
        // Assigning the backing field skips the generated change handler, so no section refresh
        // runs before a reading text exists.
        _selectedTheme = ThemeLabels[0];
    }

    /// <summary>
    /// 顧客（と鑑定書本文）を差し替える。プロ版では当日スナップと既存メモ履歴を直ちに読み直す。
    /// 顧客が変わったときは鑑定タイマーとメモ入力欄もリセットする（鑑定メモは顧客ごと。メモ履歴は保存済みファイルから読み直す）。
    /// </summary>
    public void SetChart(KyuseiChart? chart, string? customerId, string? readingText)
    {
        // Compared before the fields are overwritten, so a null id after an empty one, or any
        // different id, still counts as a change.
        if (!string.Equals(_customerId, customerId, StringComparison.Ordinal))
        {
            ResetTimer();
            NoteText = "";
            EditingEntryId = "";
            SelectedNote = null;
        }

        _chart = chart;
        _customerId = customerId;
        _readingText = readingText ?? "";
        HasChart = chart is not null;

        // Without a chart or outside the premium edition, every summary line and the filtered
        // sections are cleared, but the note history is still refreshed below.
        if (chart is null || !AppEdition.IsPremium)
        {
            SummaryLine = "顧客を選び、鑑定を実行すると要約が表示されます。";
            CustomerName = "";
            BirthLine = "";
            CoreStarsLine = "";
            KeishaLine = "";
            ThisYearLine = "";
            IsPeakYear = false;
            ThisMonthLine = "";
            TodayLine = "";
            Sections.Clear();
        }
        else
        {
            CustomerName = chart.Profile.DisplayName;
            BirthLine = $"{chart.Profile.BirthDate:yyyy年M月d日}生まれ・{GenderLabel(chart.Profile.Gender)}" +
                        (chart.Profile.BirthTime is { } t ? $"　{t:HH:mm}" : "（出生時刻未入力）");
            CoreStarsLine = $"本命星 {chart.Honmei.Name}（{chart.Honmei.No}）・月命星 {chart.Getsumei.Name}（{chart.Getsumei.No}）";
            KeishaLine = $"{chart.KeishaName}（生涯不変）";

            // Today comes from NowProvider, so the year, month and day outlook can be pinned to a
            // fixed date.
            var today = NowProvider();
            var snap = KyuseiCockpitSnapshotBuilder.Build(_engine, chart, today);
            // Only the ◎ symbol marks a peak year; any other symbol leaves IsPeakYear false.
            IsPeakYear = snap.ThisYear.Symbol == "◎";
            ThisYearLine = $"{snap.ThisYear.Year}年　{KyuseiStarTables.PalaceName(snap.ThisYear.DoukaiPalace)}　{snap.ThisYear.PhaseName}{snap.ThisYear.Symbol}";
            // The month outlook may be absent, in which case a fixed message replaces the line.
            ThisMonthLine = snap.ThisMonth is { } m
                ? $"{m.SetsuStart:M月d日}節入り　{KyuseiStarTables.PalaceName(m.DoukaiPalace)}　{m.PhaseName}{m.Symbol}"
                : "月運の情報がありません。";
            TodayLine = $"{snap.Today.Symbol}　{today:M月d日}　{snap.Today.DayKanshi}"
                        + $"（日家{KyuseiStarTables.Get(snap.Today.DayStarNo).ShortName}・{snap.Today.TonType}）";
            SummaryLine = $"{CustomerName} 様　{CoreStarsLine}";

            RefreshSections();
        }

        // Runs for both branches, so switching to a customer without a chart still shows that
        // customer's notes.
        RefreshNoteHistory();
    }

    [RelayCommand]
    private void SelectTheme(string theme) => SelectedTheme = theme;

    /// <summary>
    /// Any change of theme, including one made by BeginEditSelectedNote, refilters the reading at
    /// once.
    /// </summary>
    partial void OnSelectedThemeChanged(string value) => RefreshSections();

    private void RefreshSections()
    {
        Sections.Clear();
        if (!AppEdition.IsPremium || string.IsNullOrWhiteSpace(_readingText))
        {
            return;
        }

        // FirstOrDefault on a tuple array yields a default tuple whose Heads is null for an
        // unknown label, and the ?? then falls back to the first theme's fragments.
        var heads = ThemeFilters.FirstOrDefault(t => t.Label == SelectedTheme).Heads ?? ThemeFilters[0].Heads;
        foreach (var (heading, body) in ReadingTextSections.Split(_readingText))
        {
            // Sections with blank bodies are dropped even when their heading matches.
            if (string.IsNullOrWhiteSpace(body))
            {
                continue;
            }

            // A section is kept when its heading contains any fragment, for example a heading with
            // "吉方位】" appears under love, money and moving.
            if (heads.Any(k => heading.Contains(k, StringComparison.Ordinal)))
            {
                Sections.Add(new CockpitReadingSection(heading, body));
            }
        }
    }

    /// <summary>自動選択中の顧客について、保存済みの鑑定メモ履歴（新しい順）を読み込んで一覧に並べる。</summary>
    private void RefreshNoteHistory()
    {
        NoteHistory.Clear();
        if (!AppEdition.IsPremium)
        {
            NoteStatus = "ライブ鑑定コックピットはプロプレミアム版限定の機能です。";
            return;
        }

        if (string.IsNullOrWhiteSpace(_customerId))
        {
            NoteStatus = "顧客を選ぶと、その方の鑑定メモ履歴を表示します。";
            return;
        }

        try
        {
            // Entries are shown newest first by SavedAt, and each list item carries the raw fields
            // needed later for editing alongside its display text.
            foreach (var e in _noteStore.Load(_customerId).OrderByDescending(e => e.SavedAt))
            {
                NoteHistory.Add(new CockpitNoteListItem(
                    e.EntryId,
                    e.SavedAt,
                    e.Theme,
                    e.ElapsedSeconds,
                    e.Text,
                    $"{e.SavedAt.ToLocalTime():yyyy/MM/dd HH:mm}（{e.Theme}・{FormatElapsed(e.ElapsedSeconds)}）\n{e.Text}"));
            }

            // This status is overwritten by the save, update and delete commands after they call
            // this method.
            NoteStatus = NoteHistory.Count == 0 ? "この方の鑑定メモ履歴はまだありません。" : $"この方の鑑定メモ履歴 {NoteHistory.Count} 件。";
        }
        catch
        {
            // Any load failure leaves the list empty and only changes the status line.
            NoteStatus = "鑑定メモ履歴を読み込めませんでした。";
        }
    }

    [RelayCommand]
    private void StartTimer()
    {
        // A second start while running is ignored, so the stopwatch is never restarted from zero
        // by mistake.
        if (_stopwatch.IsRunning)
        {
            return;
        }

        _stopwatch.Start();
        IsTimerRunning = true;
        // Updates the label immediately instead of waiting for the view's periodic call.
        Tick();
    }

    [RelayCommand]
    private void StopTimer()
    {
        _stopwatch.Stop();
        IsTimerRunning = false;
        // The final tick freezes the label at the stopped time.
        Tick();
    }

    [RelayCommand]
    private void ResetTimer()
    {
        _stopwatch.Reset();
        IsTimerRunning = false;
        // Sets the label directly because Tick does nothing once the stopwatch is reset and idle.
        ElapsedLabel = FormatElapsed(0);
    }

    /// <summary>経過表示の更新（走行中のタイマーは View 側のタイマーから定期的に呼ばれる）。</summary>
    public void Tick()
    {
        // A stopped stopwatch with time on it still refreshes the label; a reset one leaves the
        // "00:00" set by ResetTimer.
        if (_stopwatch.IsRunning || _stopwatch.Elapsed > TimeSpan.Zero)
        {
            ElapsedLabel = FormatElapsed((int)_stopwatch.Elapsed.TotalSeconds);
        }
    }

    [RelayCommand]
    private void SaveNoteToHistory()
    {
        if (!AppEdition.IsPremium)
        {
            NoteStatus = "ライブ鑑定コックピットはプロプレミアム版限定の機能です。";
            return;
        }

        if (string.IsNullOrWhiteSpace(_customerId))
        {
            NoteStatus = "メモを保存する顧客が選択されていません。";
            return;
        }

        if (string.IsNullOrWhiteSpace(NoteText))
        {
            NoteStatus = "保存するメモを入力してください。";
            return;
        }

        try
        {
            // The new entry takes the current time, the selected theme, the elapsed whole seconds
            // (truncated) and the trimmed text, with an id of "K-" followed by 32 hex digits.
            var entry = new CockpitNoteEntry(DateTimeOffset.Now, SelectedTheme, (int)_stopwatch.Elapsed.TotalSeconds, NoteText.Trim(), $"K-{Guid.NewGuid():N}");
            _noteStore.Append(_customerId, entry);
            NoteText = "";
            EditingEntryId = "";
            // The timer is reset only after a successful append, so a failed save keeps both the
            // text and the elapsed time.
            ResetTimer();
            RefreshNoteHistory();
            // Set after RefreshNoteHistory, whose count message would otherwise replace it.
            NoteStatus = $"{CustomerName} 様の鑑定メモを履歴に保存しました（{DateTime.Now:HH:mm}）。";
        }
        catch (Exception ex)
        {
            NoteStatus = "メモの保存に失敗しました: " + ex.Message;
        }
    }

    [RelayCommand]
    private void BeginEditSelectedNote()
    {
        if (SelectedNote is null)
        {
            NoteStatus = "編集するメモを履歴から選択してください。";
            return;
        }

        EditingEntryId = SelectedNote.EntryId;
        SelectedTheme = SelectedNote.Theme;
        NoteText = SelectedNote.Text;
        NoteStatus = "選択したメモを編集中です。修正後に「変更を保存」を押してください。";
    }

    [RelayCommand]
    private void UpdateSelectedNote()
    {
        if (!AppEdition.IsPremium)
        {
            NoteStatus = "ライブ鑑定コックピットはプロプレミアム版限定の機能です。";
            return;
        }

        if (string.IsNullOrWhiteSpace(_customerId) || string.IsNullOrWhiteSpace(EditingEntryId))
        {
            NoteStatus = "先に履歴から編集するメモを選択してください。";
            return;
        }

        if (string.IsNullOrWhiteSpace(NoteText))
        {
            NoteStatus = "メモ本文を空にはできません。";
            return;
        }

        // The target is looked up in the loaded history, so the edit works only while the list
        // still holds that entry for the current customer.
        var existing = NoteHistory.FirstOrDefault(x => x.EntryId == EditingEntryId);
        if (existing is null)
        {
            NoteStatus = "更新対象のメモが見つかりません。履歴を再読み込みしてください。";
            return;
        }

        try
        {
            // Keeps the original save time, elapsed seconds and id; only the theme and trimmed
            // text change.
            _noteStore.Update(_customerId, new CockpitNoteEntry(existing.SavedAt, SelectedTheme, existing.ElapsedSeconds, NoteText.Trim(), existing.EntryId));
            NoteText = "";
            EditingEntryId = "";
            RefreshNoteHistory();
            NoteStatus = "鑑定メモの変更を保存しました。";
        }
        catch (Exception ex)
        {
            NoteStatus = "メモの更新に失敗しました: " + ex.Message;
        }
    }

    [RelayCommand]
    private void DeleteSelectedNote()
    {
        if (!AppEdition.IsPremium)
        {
            NoteStatus = "ライブ鑑定コックピットはプロプレミアム版限定の機能です。";
            return;
        }

        if (SelectedNote is null)
        {
            NoteStatus = "削除するメモを履歴から選択してください。";
            return;
        }

        // A declined confirmation returns silently, leaving the status and the selection
        // unchanged.
        if (_confirmationDialog is not null && !_confirmationDialog.Confirm("鑑定メモの削除", "選択した鑑定メモを削除します。元に戻せません。"))
        {
            return;
        }

        try
        {
            _noteStore.Delete(_customerId!, SelectedNote.EntryId);
            NoteText = "";
            EditingEntryId = "";
            RefreshNoteHistory();
            NoteStatus = "選択した鑑定メモを削除しました。";
        }
        catch (Exception ex)
        {
            NoteStatus = "メモの削除に失敗しました: " + ex.Message;
        }
    }

    private static string FormatElapsed(int totalSeconds)
    {
        // Negative input clamps to zero; 125 seconds gives "02:05", and 3725 seconds has a nonzero
        // hour part and gives "1:02:05".
        var ts = TimeSpan.FromSeconds(Math.Max(0, totalSeconds));
        return ts.Hours > 0 ? ts.ToString(@"h\:mm\:ss") : ts.ToString(@"mm\:ss");
    }

    /// <summary>
    /// Any gender value other than male or female maps to the unknown label.
    /// </summary>
    private static string GenderLabel(FortuneKit.Domain.Gender g) => g switch
    {
        FortuneKit.Domain.Gender.Male => "男性",
        FortuneKit.Domain.Gender.Female => "女性",
        _ => "性別不明",
    };
}
