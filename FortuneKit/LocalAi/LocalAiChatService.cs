/*
 * The support chat on the local model. When the model or the server cannot be used, the fixed
 * reply given at construction is returned instead.
 */
using FortuneKit.Application.Operations;

namespace FortuneKit.LocalAi;

public sealed class LocalAiChatService : ILocalAiChat
{
    private readonly LlamaServerHost _host;
    private readonly string _unavailableReply;

    public LocalAiChatService(LlamaServerHost host, string unavailableReply)
    {
        _host = host;
        _unavailableReply = unavailableReply;
    }

    public async Task<LocalAiChatReply> AskAsync(string systemPrompt, string question, CancellationToken cancellationToken = default)
    {
        var reply = await _host.ChatAsync(systemPrompt, question, 512, 0.3, cancellationToken);
        return reply is null
            ? new LocalAiChatReply(_unavailableReply, false)
            : new LocalAiChatReply(reply, true);
    }
}
