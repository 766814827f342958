/*
 * The report studio screen: the chapter on/off layout of the standard and lifetime PDF reports and
 * the practitioner's own short chapter. The layout is read from IReportLayoutStore when the screen
 * is built, in the stored chapter order; catalog chapters the stored layout does not mention are
 * appended switched on, and stored keys the catalog no longer has are dropped. Save writes the
 * whole layout back; the PDF exporter reads the same store at export time.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using KyuseiPro.Application.Operations;

namespace KyuseiPro.Presentation.ViewModels;

/// <summary>鑑定書スタジオの章1行（表示名・説明と表示ON/OFF）。</summary>
public sealed partial class ReportChapterToggle(ReportChapterInfo info, bool isEnabled) : ObservableObject
{
    public string Key { get; } = info.Key;
    public string DisplayName { get; } = info.DisplayName;
    public string Description { get; } = info.Description;

    [ObservableProperty] private bool _isEnabled = isEnabled;
}

public sealed partial class ReportStudioViewModel : ObservableObject
{
    private readonly IReportLayoutStore _store;

    [ObservableProperty] private string _customChapterTitle = "";
    [ObservableProperty] private string _customChapterBody = "";
    [ObservableProperty] private string _statusMessage = "章のON/OFFと所見ミニコーナーを設定し、「保存」でPDFに反映されます。";

    public ReportStudioViewModel(IReportLayoutStore store)
    {
        _store = store;
        Apply(_store.Load() ?? ReportLayoutCatalog.CreateDefault());
    }

    public ObservableCollection<ReportChapterToggle> StandardChapters { get; } = [];
    public ObservableCollection<ReportChapterToggle> LifetimeChapters { get; } = [];

    [RelayCommand]
    private void Save()
    {
        try
        {
            _store.Save(new ReportLayoutSettings(
                StandardChapters.Select(c => new ReportChapterSetting(c.Key, c.IsEnabled)).ToList(),
                LifetimeChapters.Select(c => new ReportChapterSetting(c.Key, c.IsEnabled)).ToList(),
                CustomChapterTitle,
                CustomChapterBody));
            StatusMessage = $"鑑定書レイアウトを保存しました（{DateTime.Now:HH:mm}）。次に作成するPDFから反映されます。";
        }
        catch (Exception ex)
        {
            StatusMessage = "鑑定書レイアウトを保存できませんでした: " + ex.Message;
        }
    }

    /// <summary>画面を既定（全章ON・所見なし）に戻す。保存するまでPDFには反映されない。</summary>
    [RelayCommand]
    private void ResetToDefault()
    {
        Apply(ReportLayoutCatalog.CreateDefault());
        StatusMessage = "既定のレイアウトに戻しました。「保存」でPDFに反映されます。";
    }

    private void Apply(ReportLayoutSettings settings)
    {
        Fill(StandardChapters, ReportLayoutCatalog.StandardChapters, settings.StandardChapters);
        Fill(LifetimeChapters, ReportLayoutCatalog.LifetimeChapters, settings.LifetimeChapters);
        CustomChapterTitle = settings.CustomChapterTitle ?? "";
        CustomChapterBody = settings.CustomChapterBody ?? "";
    }

    private static void Fill(ObservableCollection<ReportChapterToggle> target, IReadOnlyList<ReportChapterInfo> catalog, IReadOnlyList<ReportChapterSetting>? stored)
    {
        target.Clear();
        var byKey = catalog.ToDictionary(c => c.Key);
        foreach (var setting in stored ?? [])
        {
            // Unknown and repeated keys are skipped; the first setting of a key wins, as in the exporter.
            if (byKey.Remove(setting.Key, out var info)) target.Add(new ReportChapterToggle(info, setting.Enabled));
        }
        foreach (var info in catalog.Where(c => byKey.ContainsKey(c.Key)))
            target.Add(new ReportChapterToggle(info, true));
    }
}
