/*
 * Writes an SNS post without a model from the reading's topic summary: an opening line, one
 * bullet per "label: value" item of the summary (items are separated by ／ or line breaks), a
 * closing line and the hashtags made from the seeds. Items that name the person (対象, 氏名, 名前)
 * are left out.
 */
using System.Text;
using FortuneKit.Application.Operations;

namespace FortuneKit.LocalAi;

public sealed class OfflineSocialPostComposer
{
    private static readonly string[] PersonalLabels = { "対象", "氏名", "名前", "お名前" };

    public string Compose(SocialPostRequest request)
    {
        var sb = new StringBuilder();
        sb.AppendLine("今日の鑑定から、星の流れをひとつご紹介します。");
        foreach (var item in (request.TopicSummary ?? "").Split(new[] { '／', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            int colon = item.IndexOfAny(new[] { ':', '：' });
            if (colon <= 0)
            {
                sb.AppendLine("・" + item);
                continue;
            }

            var label = item[..colon].Trim();
            if (PersonalLabels.Any(p => label.Contains(p, StringComparison.Ordinal)))
            {
                continue;
            }

            sb.AppendLine($"・{label}：{item[(colon + 1)..].Trim()}");
        }

        sb.AppendLine("流れを知ることは、自分らしい選択のヒントになります。");
        var tags = Hashtags(request.HashtagSeeds);
        if (tags.Length > 0)
        {
            sb.AppendLine();
            sb.Append(tags);
        }

        return sb.ToString().TrimEnd();
    }

    /// <summary>種語から「#語 #語」を作る（空白は詰め、重複は除く）。</summary>
    public static string Hashtags(IReadOnlyList<string> seeds) =>
        string.Join(" ", seeds
            .Select(s => "#" + string.Concat(s.TrimStart('#', '＃').Where(c => !char.IsWhiteSpace(c))))
            .Where(t => t.Length > 1)
            .Distinct(StringComparer.Ordinal));
}
