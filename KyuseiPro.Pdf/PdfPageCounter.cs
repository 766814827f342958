/*
 * Counts a PDF's pages by matching page-object markers in its raw bytes, and returns at least one.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace KyuseiPro.Pdf;

/// <summary>
/// 簡易 PDF ページ数カウンタ。
/// </summary>
internal static class PdfPageCounter
{
    public static int Count(string pdfPath)
    {
        var text = Encoding.Latin1.GetString(File.ReadAllBytes(pdfPath));
        var matches = PageObjectPattern.Matches(text);
        return matches.Count > 0 ? matches.Count : 1;
    }
    /// <summary>
    /// The word boundary keeps "/Type /Pages" tree nodes from being counted as pages.
    /// </summary>
    private static readonly Regex PageObjectPattern = new(@"/Type\s*/Page\b", RegexOptions.Compiled);
}
