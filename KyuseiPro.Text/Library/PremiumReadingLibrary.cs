/*
 * The switch for every premium deep-dive passage and the list of all library entries. Enabled is
 * set once at startup from the edition; while it is off the text generator adds no deep-dive
 * passages. AllEntries walks every library in a fixed order for the library viewer.
 */
namespace KyuseiPro.Text.Library;

public static class PremiumReadingLibrary
{
    public static bool Enabled { get; set; }

    public static IEnumerable<PremiumReadingEntry> AllEntries() =>
        HonmeiDomainLibrary.Entries
            .Concat(DoukaiFortuneLibrary.Entries)
            .Concat(KeishaLibrary.Entries)
            .Concat(GetsumeiLibrary.Entries)
            .Concat(KichihouEffectLibrary.Entries)
            .Concat(KyouhouLibrary.Entries)
            .Concat(NichibanLibrary.Entries)
            .Concat(YukidoriLibrary.Entries)
            .Concat(CompatibilityLibrary.Entries);
}
