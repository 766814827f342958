/*
 * Passages on the unlucky directions, one per satsu kind and aspect key (imi = meaning), keyed
 * "ky-{kind}-{aspectKey}" with the SatsuKind member name.
 * The passages are not part of this program's sources, and no reading text is written here: the
 * library holds no entries, so Find returns null, which every caller handles by leaving the
 * deep-dive passage out.
 */
using KyuseiPro.Core.Domain;

namespace KyuseiPro.Text.Library;

public static class KyouhouLibrary
{
    public static IReadOnlyList<PremiumReadingEntry> Entries => All;

    public static PremiumReadingEntry? Find(SatsuKind kind, string aspectKey) =>
        All.FirstOrDefault(e => e.Key == $"ky-{kind}-{aspectKey}");

    private static readonly IReadOnlyList<PremiumReadingEntry> All = [];
}
