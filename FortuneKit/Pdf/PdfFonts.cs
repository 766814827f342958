/*
 * Registers the bundled font files of a report under one family name before any page is laid out.
 * Each file found in the folder is registered once per family, however often and from however many
 * threads the exporters call; files that are absent are skipped, and a family without any file is
 * drawn with the layout library's Japanese fallback (IPAex/IPA Mincho).
 */
using QuestPDF.Infrastructure;

namespace FortuneKit.Pdf;

public static class PdfFonts
{
    private static readonly object Gate = new();
    private static readonly HashSet<string> Registered = new(StringComparer.Ordinal);

    public static void EnsureRegistered(string fontName, string fontDirectory, IReadOnlyList<string> fileNames)
    {
        lock (Gate)
        {
            foreach (var fileName in fileNames)
            {
                var path = Path.GetFullPath(Path.Combine(fontDirectory, fileName));
                var key = fontName + "\n" + path;
                if (Registered.Contains(key) || !File.Exists(path))
                {
                    continue;
                }

                using (var stream = File.OpenRead(path))
                {
                    FontManager.RegisterFontWithCustomName(fontName, stream);
                }

                Registered.Add(key);
            }
        }
    }
}
