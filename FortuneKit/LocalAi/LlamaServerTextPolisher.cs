/*
 * Polishes a reading text with the local model through LlamaServerHost, under the editor
 * instruction given at construction. Without a usable model or server the offline polisher is
 * used instead and the reason is put in the notes.
 */
using FortuneKit.Application.Operations;

namespace FortuneKit.LocalAi;

public sealed class LlamaServerTextPolisher : ILocalTextPolisher
{
    private readonly LlamaServerHost _host;
    private readonly string _instruction;
    private readonly OfflineTextPolisher _offline;

    public LlamaServerTextPolisher(LlamaServerHost host, string instruction, OfflineTextPolisher offline)
    {
        _host = host;
        _instruction = instruction;
        _offline = offline;
    }

    public async Task<LocalTextPolishResult> PolishAsync(string text, CancellationToken cancellationToken = default)
    {
        // Japanese runs about one token per character; the limit leaves room for a longer rewrite.
        int maxTokens = Math.Clamp(text.Length * 2, 256, 8192);
        var reply = await _host.ChatAsync(_instruction, text, maxTokens, 0.3, cancellationToken);
        if (reply is null)
        {
            return _offline.Polish(text, _host.LastError ?? "ローカルAIを利用できませんでした。");
        }

        var notes = new List<string> { "モデル: " + Path.GetFileName(_host.ModelPath) };
        return new LocalTextPolishResult(reply, "ローカルAIで文章を整えました。", true, notes);
    }
}
