/*
 * Drafts an SNS post from the current reading. Without a topic summary (no reading yet) nothing is
 * generated. The forbidden terms are removed from the summary before it reaches the generator. A
 * full name is also removed part by part (surname and given name separately).
 */
namespace FortuneKit.Application.Operations;

public sealed class GenerateSocialPostUseCase
{
    private readonly ISocialPostGenerator _generator;

    public GenerateSocialPostUseCase(ISocialPostGenerator generator)
    {
        _generator = generator;
    }

    public async Task<SocialPostResult> ExecuteAsync(SocialPostRequest request, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(request.TopicSummary))
        {
            return new SocialPostResult("", "先に鑑定を実行してください。投稿文は鑑定結果の要旨から作成します。", false);
        }

        var terms = ExpandTerms(request.ForbiddenTerms);
        var summary = RemoveTerms(request.TopicSummary, terms, out bool removed);
        var draft = await _generator.GenerateAsync(request with { TopicSummary = summary }, cancellationToken);

        var status = draft.UsedLocalModel
            ? "ローカルAIで投稿文の下書きを作成しました。"
            : "ローカルAIが使えないため、定型文で投稿文の下書きを作成しました。";
        if (removed)
        {
            status += "（氏名を取り除きました）";
        }

        return new SocialPostResult(draft.Text, status, draft.UsedLocalModel);
    }

    // Each term, the term without its spaces, and its space-separated parts of two or more
    // characters; longest first so a full name goes before its parts. One-character parts are
    // left out because removing them would cut ordinary words.
    private static List<string> ExpandTerms(IReadOnlyList<string>? forbidden)
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        foreach (var raw in forbidden ?? Array.Empty<string>())
        {
            var term = raw?.Trim() ?? "";
            if (term.Length == 0) continue;
            set.Add(term);
            var parts = term.Split(new[] { ' ', '\u3000', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            set.Add(string.Concat(parts));
            foreach (var p in parts.Where(p => p.Length >= 2))
            {
                set.Add(p);
            }
        }

        return set.OrderByDescending(t => t.Length).ToList();
    }

    private static string RemoveTerms(string text, List<string> terms, out bool removed)
    {
        removed = false;
        foreach (var t in terms)
        {
            if (text.Contains(t, StringComparison.Ordinal))
            {
                text = text.Replace(t, "", StringComparison.Ordinal);
                removed = true;
            }
        }

        if (removed)
        {
            // Spaces left around a removed name collapse to one.
            text = System.Text.RegularExpressions.Regex.Replace(text, "[ \u3000]{2,}", " ");
        }

        return text;
    }
}
