/*
 * The reading as a document for word processors: PlainTextReportBuilder writes formatted plain
 * text, RtfReportBuilder the same content as RTF that Word opens (Japanese as \u escapes, headings
 * bold). Both show the title, the customer, theme and school, the summary rows by group, the
 * 【…】 sections of the reading, and the practitioner's signature and disclaimer. The content comes
 * through ITextReportContent, which the program's text-report request implements.
 */
using System.Globalization;
using System.Text;
using FortuneKit.Application.Operations;

namespace FortuneKit.Pdf;

/// <summary>What a text report shows. A null Profile prints no signature or disclaimer.</summary>
public interface ITextReportContent
{
    string CustomerName { get; }
    string Theme { get; }
    string RuleSetName { get; }
    string ReadingText { get; }
    IReadOnlyList<ReadingLineDto> SummaryLines { get; }
    PractitionerProfile? Profile { get; }
}

public static class PlainTextReportBuilder
{
    public static string Build(ITextReportContent request)
    {
        var sb = new StringBuilder();
        foreach (var (kind, text) in TextReportLayout.Blocks(request))
        {
            switch (kind)
            {
                case TextReportLayout.Kind.Title:
                    sb.Append(text).Append("\r\n").Append(new string('＝', 20)).Append("\r\n");
                    break;
                case TextReportLayout.Kind.Heading:
                    sb.Append("\r\n■ ").Append(text).Append("\r\n");
                    break;
                case TextReportLayout.Kind.Blank:
                    sb.Append("\r\n");
                    break;
                default:
                    sb.Append(text).Append("\r\n");
                    break;
            }
        }

        return sb.ToString();
    }
}

public static class RtfReportBuilder
{
    public static string Build(ITextReportContent request)
    {
        var sb = new StringBuilder();
        // \ansicpg932 with \fcharset128 is what Word expects of a Japanese document; every non-ASCII
        // character is written as \uN? anyway, so the code page only matters to old readers.
        sb.Append(@"{\rtf1\ansi\ansicpg932\deff0{\fonttbl{\f0\fnil\fcharset128 MS Mincho;}}");
        sb.Append(@"\viewkind4\uc1\pard\sa120\f0\fs22 ").Append("\r\n");
        foreach (var (kind, text) in TextReportLayout.Blocks(request))
        {
            switch (kind)
            {
                case TextReportLayout.Kind.Title:
                    sb.Append(@"\qc\b\fs36 ").Append(Escape(text)).Append(@"\b0\fs22\par\ql").Append("\r\n");
                    break;
                case TextReportLayout.Kind.Heading:
                    sb.Append(@"\sb240\b\fs26 ").Append(Escape(text)).Append(@"\b0\fs22\sb0\par").Append("\r\n");
                    break;
                case TextReportLayout.Kind.Blank:
                    sb.Append(@"\par").Append("\r\n");
                    break;
                default:
                    sb.Append(Escape(text)).Append(@"\par").Append("\r\n");
                    break;
            }
        }

        sb.Append('}');
        return sb.ToString();
    }

    /// <summary>RTF text: \ { } escaped, ASCII kept, everything else as \uN? (N a signed 16-bit unit).</summary>
    private static string Escape(string text)
    {
        var sb = new StringBuilder(text.Length * 2);
        foreach (var c in text)
        {
            if (c is '\\' or '{' or '}')
            {
                sb.Append('\\').Append(c);
            }
            else if (c == '\t')
            {
                sb.Append(@"\tab ");
            }
            else if (c is '\r' or '\n')
            {
                sb.Append(@"\line ");
            }
            else if (c < 0x80)
            {
                sb.Append(c);
            }
            else
            {
                sb.Append(@"\u").Append(((short)c).ToString(CultureInfo.InvariantCulture)).Append('?');
            }
        }

        return sb.ToString();
    }
}

/// <summary>The blocks both text formats print, in order.</summary>
internal static class TextReportLayout
{
    internal enum Kind { Title, Heading, Line, Blank }

    internal static IEnumerable<(Kind, string)> Blocks(ITextReportContent request)
    {
        yield return (Kind.Title, "九星気学 鑑定書");
        yield return (Kind.Line, $"お名前：{request.CustomerName} 様");
        if (!string.IsNullOrWhiteSpace(request.Theme))
        {
            yield return (Kind.Line, $"鑑定テーマ：{request.Theme}");
        }

        if (!string.IsNullOrWhiteSpace(request.RuleSetName))
        {
            yield return (Kind.Line, $"使用流派：{request.RuleSetName}");
        }

        yield return (Kind.Line, $"作成日：{DateTime.Now:yyyy年M月d日}");

        // Summary rows under their group, groups in order of first appearance.
        foreach (var group in (request.SummaryLines ?? []).GroupBy(l => l.Group))
        {
            yield return (Kind.Heading, string.IsNullOrWhiteSpace(group.Key) ? "要点" : group.Key);
            foreach (var line in group)
            {
                var note = string.IsNullOrWhiteSpace(line.Note) ? "" : $"（{line.Note}）";
                yield return (Kind.Line, $"・{line.Label}：{line.Value}{note}");
            }
        }

        foreach (var (heading, body) in PdfReportComponents.SplitReadingTextOrdered(request.ReadingText ?? ""))
        {
            yield return (Kind.Heading, heading.Length > 0 ? heading : "鑑定文");
            foreach (var paragraph in body.Replace("\r\n", "\n").Split('\n'))
            {
                yield return paragraph.Trim().Length == 0 ? (Kind.Blank, "") : (Kind.Line, paragraph.TrimEnd());
            }
        }

        if (request.Profile is { } profile)
        {
            yield return (Kind.Blank, "");
            yield return (Kind.Line, string.IsNullOrWhiteSpace(profile.PractitionerName) ? profile.Brand : $"{profile.Brand}　{profile.PractitionerName}");
            if (!string.IsNullOrWhiteSpace(profile.Contact))
            {
                yield return (Kind.Line, profile.Contact);
            }

            if (!string.IsNullOrWhiteSpace(profile.Disclaimer))
            {
                yield return (Kind.Line, profile.Disclaimer);
            }
        }
    }
}
