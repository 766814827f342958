/*
 * Polishes a reading text through the configured local-text polisher.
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
        return _polisher.PolishAsync(text, cancellationToken);
    }
}
