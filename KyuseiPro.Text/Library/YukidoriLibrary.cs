/*
 * 祐気取り and moving passages, looked up by their key (e.g. "yd1").
 * The passages are not part of this program's sources, and no reading text is written here: the
 * library holds no entries, so Find returns null, which every caller handles by leaving the
 * deep-dive passage out.
 */
namespace KyuseiPro.Text.Library;

public static class YukidoriLibrary
{
    public static IReadOnlyList<PremiumReadingEntry> Entries => All;

    public static PremiumReadingEntry? Find(string key) =>
        All.FirstOrDefault(e => e.Key == key);

    private static readonly IReadOnlyList<PremiumReadingEntry> All = [];
}
