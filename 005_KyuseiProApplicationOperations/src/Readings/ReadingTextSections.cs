/*
 * Splits a reading text into its sections. A section starts at a line that, trimmed, begins with
 * 【 and ends with 】; that whole line (brackets included) is the heading, and the lines up to the
 * next heading, trimmed, are the body. Text before the first heading is returned with an empty
 * heading when it is not blank.
 */
using System.Text;

namespace KyuseiPro.Application.Readings;

public static class ReadingTextSections
{
    public static IEnumerable<(string Heading, string Body)> Split(string readingText)
    {
        if (string.IsNullOrEmpty(readingText))
        {
            yield break;
        }

        var heading = "";
        var body = new StringBuilder();
        foreach (var line in readingText.Replace("\r\n", "\n").Split('\n'))
        {
            var trimmed = line.Trim();
            if (trimmed.Length >= 2 && trimmed[0] == '【' && trimmed[^1] == '】')
            {
                if (heading.Length > 0 || !string.IsNullOrWhiteSpace(body.ToString()))
                {
                    yield return (heading, body.ToString().Trim());
                }

                heading = trimmed;
                body.Clear();
                continue;
            }

            body.AppendLine(line);
        }

        if (heading.Length > 0 || !string.IsNullOrWhiteSpace(body.ToString()))
        {
            yield return (heading, body.ToString().Trim());
        }
    }
}
