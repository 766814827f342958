/*
 * One passage of the premium reading libraries: its category (the library it belongs to, shown as
 * the group in the library viewer), its lookup key, a title and the body text.
 */
namespace KyuseiPro.Text.Library;

public sealed record PremiumReadingEntry(string Category, string Key, string Title, string Body);
