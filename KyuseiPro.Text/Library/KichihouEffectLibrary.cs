/*
 * Passages on taking a lucky direction of a star for a purpose (renai, shigoto, kinun, kenko,
 * ningenkankei), keyed "kh{starNo}-{purposeKey}".
 * The passages are not part of this program's sources, and no reading text is written here: the
 * library holds no entries, so Find returns null, which every caller handles by leaving the
 * deep-dive passage out.
 */
namespace KyuseiPro.Text.Library;

public static class KichihouEffectLibrary
{
    public static IReadOnlyList<PremiumReadingEntry> Entries => All;

    public static PremiumReadingEntry? Find(int starNo, string purposeKey) =>
        All.FirstOrDefault(e => e.Key == $"kh{starNo}-{purposeKey}");

    private static readonly IReadOnlyList<PremiumReadingEntry> All = [];
}
