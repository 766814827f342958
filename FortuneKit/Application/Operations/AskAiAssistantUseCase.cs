/*
 * Answers one assistant question. The question is trimmed; a blank one is answered with a request
 * to type a question instead of reaching the model.
 */
namespace FortuneKit.Application.Operations;

public sealed class AskAiAssistantUseCase
{
    private readonly ILocalAiChat _chat;

    public AskAiAssistantUseCase(ILocalAiChat chat)
    {
        _chat = chat;
    }

    public Task<LocalAiChatReply> ExecuteAsync(string question, string systemPrompt, CancellationToken cancellationToken = default)
    {
        var q = (question ?? "").Trim();
        if (q.Length == 0)
        {
            return Task.FromResult(new LocalAiChatReply("質問を入力してください。", false));
        }

        return _chat.AskAsync(systemPrompt ?? "", q, cancellationToken);
    }
}
