/*
 * Compatibility passages for an ordered pair of main stars (A first), keyed "c{honmeiA}-{honmeiB}".
 * The passages are not part of this program's sources, and no reading text is written here: the
 * library holds no entries, so Find returns null, which every caller handles by leaving the
 * deep-dive passage out.
 */
namespace KyuseiPro.Text.Library;

public static class CompatibilityLibrary
{
    public static IReadOnlyList<PremiumReadingEntry> Entries => All;

    public static PremiumReadingEntry? Find(int honmeiA, int honmeiB) =>
        All.FirstOrDefault(e => e.Key == $"c{honmeiA}-{honmeiB}");

    private static readonly IReadOnlyList<PremiumReadingEntry> All = [];
}
