/*
 * Tidies a text without a model: line endings become \n, trailing spaces go, doubled 。 and 、
 * become one, a line repeated right after itself is kept once, runs of blank lines shrink to one,
 * and the fixed closing note is added as the last paragraph unless the text already has it.
 */
using System.Text;
using System.Text.RegularExpressions;
using FortuneKit.Application.Operations;

namespace FortuneKit.LocalAi;

public sealed class OfflineTextPolisher
{
    public const string ModeText = "ローカルAIが使えないため、簡易整形（オフライン）で整えました。";

    private readonly string _note;

    public OfflineTextPolisher(string note)
    {
        _note = note;
    }

    /// <summary>オフラインで整え、reason をメモに残す。</summary>
    public LocalTextPolishResult Polish(string text, string reason)
    {
        var sb = new StringBuilder();
        string? previous = null;
        int blanks = 0;
        foreach (var raw in (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            var line = Regex.Replace(raw.TrimEnd(), "([。、])\\1+", "$1");
            if (line.Length == 0)
            {
                blanks++;
                continue;
            }

            if (line == previous)
            {
                continue;
            }

            if (sb.Length > 0)
            {
                sb.Append(blanks > 0 ? "\n\n" : "\n");
            }

            sb.Append(line);
            previous = line;
            blanks = 0;
        }

        var notes = new List<string> { reason };
        if (!string.IsNullOrWhiteSpace(_note) && !sb.ToString().Contains(_note, StringComparison.Ordinal))
        {
            if (sb.Length > 0) sb.Append("\n\n");
            sb.Append(_note);
            notes.Add("結びの注記を追記しました。");
        }

        return new LocalTextPolishResult(sb.ToString(), ModeText, false, notes);
    }
}
