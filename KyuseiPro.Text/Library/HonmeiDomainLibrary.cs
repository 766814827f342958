/*
 * 本命星×分野 passages, one per main star 1–9 and domain key (sogo, seikaku, renai, shigoto,
 * kinun, kenko, taijin), keyed "h{honmeiNo}-{domainKey}".
 * The passages are not part of this program's sources, and no reading text is written here: the
 * library holds no entries, so Find returns null, which every caller handles by leaving the
 * deep-dive passage out.
 */
namespace KyuseiPro.Text.Library;

public static class HonmeiDomainLibrary
{
    public static IReadOnlyList<PremiumReadingEntry> Entries => All;

    public static PremiumReadingEntry? Find(int honmeiNo, string domainKey) =>
        All.FirstOrDefault(e => e.Key == $"h{honmeiNo}-{domainKey}");

    private static readonly IReadOnlyList<PremiumReadingEntry> All = [];
}
