/*
 * The contract of the support chat: one question answered under a system prompt that carries the
 * guide, glossary and current reading. The reply says whether the local model produced it.
 */
namespace FortuneKit.Application.Operations;

public interface ILocalAiChat
{
    Task<LocalAiChatReply> AskAsync(string systemPrompt, string question, CancellationToken cancellationToken = default);
}

public sealed record LocalAiChatReply(string Text, bool UsedLocalModel);
