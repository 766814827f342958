/*
 * Turns a generated reading into a mail-reading draft of a requested length. A loosely written
 * theme is resolved to one of the mail categories; Build then takes the reading's 【…】 sections,
 * the category's own deep-dive section first and the rest in document order, and adds whole
 * sections until the draft reaches the lower bound. A section that would push the draft past the
 * upper bound is cut at a sentence end (。) once the target is reached. The bounds are the target
 * ±12.5% (1600 gives 1400–1800); characters are counted without line breaks. The greeting, closing
 * and disclaimer around the draft come from the mail template book, kept as JSON.
 */
using System.Text;
using System.Text.Json;
using FortuneKit.Application.Operations;
using KyuseiPro.Application.Readings;

namespace KyuseiPro.Application.Operations;

/// <summary>メール鑑定読み物 PDF 要求。本文は下書き、前後の挨拶・結び・免責は差し込み済みの文面。</summary>
public sealed record MailReadingPdfRequest(
    string CustomerName,
    string CategoryLabel,
    int TargetChars,
    string BodyText,
    string Greeting,
    string Closing,
    string Disclaimer,
    string OutputDirectory,
    PractitionerProfile? Profile = null,
    bool IsTrial = false,
    string? DesignThemeId = null);

/// <summary>メール鑑定のカテゴリ。ReadingTheme は鑑定文生成に渡すテーマ名。</summary>
public sealed record MailDraftCategory(string Id, string Label, string ReadingTheme);

/// <summary>組み上げた下書きと、その文字数・許容範囲・採用した見出し。</summary>
public sealed record MailDraft(
    string Text,
    int CharCount,
    int LowerBound,
    int UpperBound,
    IReadOnlyList<string> UsedHeadings);

public static class MailDraftBuilder
{
    private static readonly (MailDraftCategory Category, string[] Keys)[] Categories =
    [
        (new("general", "総合鑑定", "総合"), ["general", "総合", "全体"]),
        (new("love", "恋愛・結婚", "恋愛・結婚"), ["love", "renai", "恋愛", "結婚", "縁"]),
        (new("work", "仕事・転職", "仕事・転職"), ["work", "career", "shigoto", "仕事", "転職", "キャリア"]),
        (new("money", "金運", "金運"), ["money", "wealth", "kinun", "金運", "お金"]),
        (new("health", "健康", "健康"), ["health", "kenko", "健康", "体調"]),
        (new("relation", "対人関係", "対人"), ["relation", "taijin", "対人", "人間関係"]),
        (new("moving", "引越・移動", "引越・移動"), ["moving", "move", "引越", "引っ越", "移動", "転居"]),
    ];

    /// <summary>メール鑑定のカテゴリ（総合鑑定が先頭）。</summary>
    public static IReadOnlyList<MailDraftCategory> AllCategories { get; } = Categories.Select(c => c.Category).ToList();

    /// <summary>空・不明の文字列は総合鑑定。id・見出し語のどれかを含めばそのカテゴリ（先に並ぶものが優先）。</summary>
    public static MailDraftCategory ResolveCategoryFromLoose(string? text)
    {
        var key = (text ?? "").Trim().ToLowerInvariant();
        if (key.Length == 0)
        {
            return Categories[0].Category;
        }

        foreach (var (category, keys) in Categories)
        {
            if (keys.Any(k => key.Contains(k, StringComparison.Ordinal)))
            {
                return category;
            }
        }

        return Categories[0].Category;
    }

    public static MailDraft Build(string readingText, string categoryId, int targetChars)
    {
        var target = Math.Max(targetChars, 1);
        var lower = target * 7 / 8;
        var upper = target * 9 / 8;
        var category = Categories.FirstOrDefault(c => c.Category.Id == categoryId).Category ?? Categories[0].Category;

        var sections = ReadingTextSections.Split(readingText)
            .Where(s => s.Heading.Length > 0 && !string.IsNullOrWhiteSpace(s.Body))
            .ToList();
        // The category's own deep-dive section leads; the others follow in document order.
        var themeHead = $"【テーマ別の深掘り（{category.ReadingTheme}）】";
        var ordered = sections.Where(s => s.Heading == themeHead).Concat(sections.Where(s => s.Heading != themeHead));

        var sb = new StringBuilder();
        var count = 0;
        var used = new List<string>();
        foreach (var (heading, body) in ordered)
        {
            if (count >= lower)
            {
                break;
            }

            var head = "■ " + heading.Trim('【', '】');
            var block = head + "\n" + body;
            if (count + Count(block) <= upper)
            {
                Append(block);
                used.Add(heading);
                continue;
            }

            // Cut the section at sentence ends: add sentences while they fit under the upper
            // bound, and stop once the target is reached.
            var part = new StringBuilder(head + "\n");
            var partCount = Count(head);
            foreach (var sentence in Sentences(body))
            {
                if (count + partCount >= target || count + partCount + Count(sentence) > upper)
                {
                    break;
                }

                part.Append(sentence);
                partCount += Count(sentence);
            }

            if (partCount > Count(head))
            {
                Append(part.ToString().TrimEnd());
                used.Add(heading);
            }

            break;
        }

        return new MailDraft(sb.ToString().TrimEnd(), count, lower, upper, used);

        void Append(string block)
        {
            if (sb.Length > 0)
            {
                sb.Append("\n\n");
            }

            sb.Append(block);
            count += Count(block);
        }
    }

    private static int Count(string text) => text.Count(c => c is not ('\n' or '\r'));

    /// <summary>本文を「。」ごと（改行は前の文に付ける）の文に分ける。</summary>
    private static IEnumerable<string> Sentences(string body)
    {
        var start = 0;
        for (var i = 0; i < body.Length; i++)
        {
            if (body[i] == '。')
            {
                var end = i + 1;
                while (end < body.Length && body[end] is '\n' or '\r')
                {
                    end++;
                }

                yield return body[start..end];
                start = end;
                i = end - 1;
            }
        }

        if (start < body.Length)
        {
            yield return body[start..];
        }
    }
}

/// <summary>メール鑑定の定型文。{customerName} と {category} は差し込み時に置き換える。</summary>
public sealed record MailTemplateBook(string Greeting, string Closing, string Disclaimer);

public interface IMailTemplateStore
{
    /// <summary>保存済みの定型文。無い・読めない場合は既定の定型文。</summary>
    MailTemplateBook Load();

    void Save(MailTemplateBook book);
}

/// <summary>定型文を JSON ファイルに保存する。</summary>
public sealed class JsonMailTemplateStore(string path) : IMailTemplateStore
{
    private static readonly MailTemplateBook Default = new(
        "{customerName} 様\n\nこの度は{category}のご依頼をいただき、誠にありがとうございます。鑑定結果をお送りいたします。",
        "ご不明な点がございましたら、お気軽にご返信ください。今後の歩みのご参考になれば幸いです。",
        "※本鑑定は九星気学に基づく傾向と目安をお伝えするものであり、将来の結果を保証するものではありません。");

    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public MailTemplateBook Load()
    {
        try
        {
            if (!File.Exists(path))
            {
                return Default;
            }

            return JsonSerializer.Deserialize<MailTemplateBook>(File.ReadAllText(path), Options) ?? Default;
        }
        catch
        {
            // 壊れたファイルでは既定の定型文に戻す。
            return Default;
        }
    }

    public void Save(MailTemplateBook book)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.WriteAllText(path, JsonSerializer.Serialize(book, Options));
    }
}
