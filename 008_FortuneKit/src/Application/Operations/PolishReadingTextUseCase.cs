/*
 * Polishes a reading text through the configured local-text polisher. A blank text is handed back
 * unchanged without calling the polisher.
 */
namespace FortuneKit.Application.Operations;

public sealed class PolishReadingTextUseCase
{
    private readonly ILocalTextPolisher _polisher;

    public PolishReadingTextUseCase(ILocalTextPolisher polisher)
    {
        _polisher = polisher;
    }

    public Task<LocalTextPolishResult> ExecuteAsync(string text, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return Task.FromResult(new LocalTextPolishResult(text ?? "", "整える文章がありません。", false, Array.Empty<string>()));
        }

        return _polisher.PolishAsync(text, cancellationToken);
    }
}
