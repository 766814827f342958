/*
 * 傾斜宮 passages, one per inclination palace (Chu included) and viewpoint key (seikaku, taijin,
 * shigoto), keyed "k-{palace}-{viewpointKey}" with the Palace member name.
 * The passages are not part of this program's sources, and no reading text is written here: the
 * library holds no entries, so Find returns null, which every caller handles by leaving the
 * deep-dive passage out.
 */
using KyuseiPro.Core.Domain;

namespace KyuseiPro.Text.Library;

public static class KeishaLibrary
{
    public static IReadOnlyList<PremiumReadingEntry> Entries => All;

    public static PremiumReadingEntry? Find(Palace keishaPalace, string viewpointKey) =>
        All.FirstOrDefault(e => e.Key == $"k-{keishaPalace}-{viewpointKey}");

    private static readonly IReadOnlyList<PremiumReadingEntry> All = [];
}
