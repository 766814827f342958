/*
 * The contract of the SNS post drafter. The request carries the reading's topic summary (without
 * the person's name), the hashtag seeds, and the terms (names of the person read and the selected
 * customer) that must never appear in the post.
 */
namespace FortuneKit.Application.Operations;

public interface ISocialPostGenerator
{
    Task<SocialPostDraft> GenerateAsync(SocialPostRequest request, CancellationToken cancellationToken = default);
}

public sealed record SocialPostRequest(string? TopicSummary, IReadOnlyList<string> HashtagSeeds, IReadOnlyList<string>? ForbiddenTerms);

public sealed record SocialPostDraft(string Text, bool UsedLocalModel);

/// <summary>投稿文の下書きと状態表示用の一文。</summary>
public sealed record SocialPostResult(string Text, string Status, bool UsedLocalModel);
