/*
 * Drafts the SNS post with the local model from the topic summary and the seed hashtags. Without
 * a usable model or server the offline composer writes the post.
 */
using FortuneKit.Application.Operations;

namespace FortuneKit.LocalAi;

public sealed class LlamaServerSocialPostGenerator : ISocialPostGenerator
{
    private const string Instruction =
        "あなたは占い師のSNS投稿文を書く日本語のアシスタントです。渡された鑑定の要旨をもとに、読み手が前向きになれる140〜200字程度の投稿文を1つだけ書いてください。" +
        "人の氏名・生年月日など個人が特定できる情報は書かないこと。断定的な予言や不安をあおる表現は避けること。最後の行にハッシュタグを並べること。出力は投稿文のみとすること。";

    private readonly LlamaServerHost _host;
    private readonly OfflineSocialPostComposer _composer;

    public LlamaServerSocialPostGenerator(LlamaServerHost host, OfflineSocialPostComposer composer)
    {
        _host = host;
        _composer = composer;
    }

    public async Task<SocialPostDraft> GenerateAsync(SocialPostRequest request, CancellationToken cancellationToken = default)
    {
        var tags = OfflineSocialPostComposer.Hashtags(request.HashtagSeeds);
        var user = "鑑定の要旨: " + request.TopicSummary + (tags.Length > 0 ? "\nハッシュタグ: " + tags : "");
        var reply = await _host.ChatAsync(Instruction, user, 400, 0.7, cancellationToken);
        if (reply is null)
        {
            return new SocialPostDraft(_composer.Compose(request), false);
        }

        return new SocialPostDraft(reply, true);
    }
}
