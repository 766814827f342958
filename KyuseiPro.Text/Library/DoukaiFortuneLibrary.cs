/*
 * 本命星×同会年運 passages, one per main star 1–9 and palace it visits, keyed
 * "dk{honmeiNo}-{palace}" with the Palace member name.
 * The passages are not part of this program's sources, and no reading text is written here: the
 * library holds no entries, so Find returns null, which every caller handles by leaving the
 * deep-dive passage out.
 */
using KyuseiPro.Core.Domain;

namespace KyuseiPro.Text.Library;

public static class DoukaiFortuneLibrary
{
    public static IReadOnlyList<PremiumReadingEntry> Entries => All;

    public static PremiumReadingEntry? Find(int honmeiNo, Palace doukaiPalace) =>
        All.FirstOrDefault(e => e.Key == $"dk{honmeiNo}-{doukaiPalace}");

    private static readonly IReadOnlyList<PremiumReadingEntry> All = [];
}
