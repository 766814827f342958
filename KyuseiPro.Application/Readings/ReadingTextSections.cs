/*
 * Splits a reading text into its sections. A section starts at a line that, trimmed, begins with
 * 【 and ends with 】; the heading is returned with its brackets, and the lines up to the next
 * heading, trimmed, are the body. Text before the first heading is returned with an empty heading
 * when it is not blank. The split itself is FortuneKit.Pdf's, which the reports use.
 */
using FortuneKit.Pdf;

namespace KyuseiPro.Application.Readings;

public static class ReadingTextSections
{
    public static IEnumerable<(string Heading, string Body)> Split(string readingText) =>
        PdfReportComponents.SplitReadingTextOrdered(readingText)
            .Select(s => (s.Heading.Length > 0 ? $"【{s.Heading}】" : "", s.Body));
}
