/*
 * Holds the state of the reading-library viewer. The entries are loaded once at construction, and
 * only in the premium edition. A category list is built with a leading "all" row. Any change to
 * the category, search text or related-only toggle, or a call to SetChart, runs RefreshEntries,
 * which rebuilds Entries, HitCount and the selected entry. SetChart builds the set of entries that
 * match the chart's main star and inclination palace, and the related-only filter uses that set.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using KyuseiPro.Core.Domain;
using KyuseiPro.Presentation.Navigation;
using KyuseiPro.Text.Library;

namespace KyuseiPro.Presentation.ViewModels;

/// <summary>文章ライブラリの分類1件（絞り込みリストの行）。</summary>
public sealed record LibraryCategoryItem(string Name, string DisplayName, int Count);

/// <summary>
/// 文章ライブラリビューアの状態管理（先に生成し受け取る。単体テスト可能）。
/// 分類リストの絞り込み＝カテゴリ単位、検索文字列＝タイトル・本文横断のOR。
/// 「この命式で読めるもの」は現在の計算結果からのみ判定する。
/// </summary>
public sealed partial class LibraryViewerViewModel : ObservableObject
{
    /// <summary>「すべて」行のCategory（分類名と衝突しないマーカー値）。</summary>
    public const string AllCategoryKey = "__ALL__";

    /// <summary>
    /// Every key maps to the same text, so display names currently equal the category names.
    /// Categories not listed here fall back to their raw name in DisplayName.
    /// </summary>
    private static readonly Dictionary<string, string> CategoryDisplayNames = new(StringComparer.Ordinal)
    {
        ["本命星×分野"] = "本命星×分野",
        ["本命星×同会年運"] = "本命星×同会年運",
        ["傾斜宮"] = "傾斜宮",
    };

    /// <summary>
    /// Categories missing from this array sort after the listed ones because CategoryIndex returns
    /// int.MaxValue for them.
    /// </summary>
    private static readonly string[] CategoryOrder = ["本命星×分野", "本命星×同会年運", "傾斜宮"];
    /// <summary>
    /// Each chart is looked up under these 7 domain keys plus the 3 viewpoint keys below, so the
    /// related set has at most 10 entries.
    /// </summary>
    private static readonly string[] HonmeiDomains = ["sogo", "seikaku", "renai", "shigoto", "kinun", "kenko", "taijin"];
    private static readonly string[] KeishaViewpoints = ["seikaku", "taijin", "shigoto"];

    private readonly IReadOnlyList<PremiumReadingEntry> _allEntries;
    /// <summary>
    /// This is null when no chart is set or the edition is not premium. In that case RefreshEntries
    /// skips the related-only filter.
    /// </summary>
    private HashSet<PremiumReadingEntry>? _relatedEntries;

    [ObservableProperty] private LibraryCategoryItem? _selectedCategory;
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private PremiumReadingEntry? _selectedEntry;
    [ObservableProperty] private bool _hasChart;
    [ObservableProperty] private bool _relatedOnly;
    [ObservableProperty] private int _relatedCount;
    [ObservableProperty] private int _hitCount;

    public LibraryViewerViewModel()
    {
        // In the non-premium edition the list is empty, so every count is 0 and the category list
        // holds only the "all" row.
        _allEntries = AppEdition.IsPremium ? PremiumReadingLibrary.AllEntries().ToList() : [];
        TotalCount = _allEntries.Count;
        TotalCharCount = _allEntries.Sum(e => e.Body.Length);
        // N0 adds thousands separators, so 12345 characters shows as "12,345".
        HeaderStats = $"収録：全{TotalCount}本・{TotalCharCount:N0}字";

        var categories = new List<LibraryCategoryItem> { new(AllCategoryKey, "すべて", TotalCount) };
        categories.AddRange(_allEntries
            .GroupBy(e => e.Category, StringComparer.Ordinal)
            .Select(g => new LibraryCategoryItem(g.Key, DisplayName(g.Key), g.Count()))
            .OrderBy(c => CategoryIndex(c.Name)));
        Categories = categories;
        Entries = [];
        _selectedCategory = Categories[0]; // フィールド代入はOnSelectedCategoryChangedを発火しないため明示
        RefreshEntries();
    }

    public int TotalCount { get; }
    public int TotalCharCount { get; }
    public string HeaderStats { get; }

    public IReadOnlyList<LibraryCategoryItem> Categories { get; }
    public ObservableCollection<PremiumReadingEntry> Entries { get; }

    /// <summary>鑑定対象の命式（null＝未計算）を受け取り、「この命式で読める」を更新する。</summary>
    public void SetChart(KyuseiChart? chart)
    {
        HasChart = chart is not null;
        // Building the set only for a non-null chart keeps _relatedEntries and HasChart
        // consistent.
        _relatedEntries = chart is null || !AppEdition.IsPremium ? null : BuildRelatedEntries(chart);
        RelatedCount = _relatedEntries?.Count ?? 0;
        // Clearing the toggle fires OnRelatedOnlyChanged, so RefreshEntries can run twice in this
        // call.
        if (!HasChart) RelatedOnly = false;
        RefreshEntries();
    }

    partial void OnSelectedCategoryChanged(LibraryCategoryItem? value) => RefreshEntries();
    partial void OnSearchTextChanged(string value) => RefreshEntries();

    partial void OnRelatedOnlyChanged(bool value) => RefreshEntries();

    private void RefreshEntries()
    {
        IEnumerable<PremiumReadingEntry> filtered = _allEntries;
        // A null selection is treated like the "all" row.
        if (SelectedCategory is { Name: not AllCategoryKey })
            filtered = filtered.Where(e => e.Category == SelectedCategory.Name);
        if (RelatedOnly && _relatedEntries is not null)
            filtered = filtered.Where(e => _relatedEntries.Contains(e));
        // Whitespace-only text means no keyword filter. For example, "  abc " is searched as "abc"
        // in the title or the body, ignoring case.
        var keyword = SearchText?.Trim() ?? "";
        if (keyword.Length > 0)
            filtered = filtered.Where(e =>
                e.Title.Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
                e.Body.Contains(keyword, StringComparison.OrdinalIgnoreCase));

        // The query is materialized once, so the list, HitCount and the selection check all use
        // the same result.
        var list = filtered.ToList();
        Entries.Clear();
        foreach (var entry in list) Entries.Add(entry);
        HitCount = list.Count;
        // The current selection is kept while it is still visible. Otherwise the first hit is
        // selected, or null when there are no hits.
        if (SelectedEntry is null || !list.Contains(SelectedEntry))
            SelectedEntry = list.FirstOrDefault();
    }

    private static string DisplayName(string category) =>
        CategoryDisplayNames.TryGetValue(category, out var name) ? name : category;

    private static int CategoryIndex(string category)
    {
        var index = Array.IndexOf(CategoryOrder, category);
        return index < 0 ? int.MaxValue : index;
    }

    /// <summary>
    /// 「この命式で読める」集合を現在の計算結果から組む。
    /// 本命星→7分野、傾斜宮→3視点の組を引き、見つかった項目を集合へ加える。
    /// </summary>
    private static HashSet<PremiumReadingEntry> BuildRelatedEntries(KyuseiChart chart)
    {
        // The set drops duplicates if both lookups return the same entry.
        var set = new HashSet<PremiumReadingEntry>();
        foreach (var domain in HonmeiDomains)
            Add(HonmeiDomainLibrary.Find(chart.Honmei.No, domain));
        foreach (var viewpoint in KeishaViewpoints)
            Add(KeishaLibrary.Find(chart.KeishaPalace, viewpoint));
        return set;

        void Add(PremiumReadingEntry? entry)
        {
            // Find results that are null, meaning no entry for that pair, are skipped.
            if (entry is not null) set.Add(entry);
        }
    }
}
