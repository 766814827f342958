/*
 * The contract of the text polisher behind the editor's AI polish: it returns the finished text,
 * a one-line mode for the status bar, whether the local model wrote it, and notes on why a
 * fallback was taken.
 */
namespace FortuneKit.Application.Operations;

public interface ILocalTextPolisher
{
    Task<LocalTextPolishResult> PolishAsync(string text, CancellationToken cancellationToken = default);
}

/// <summary>整文の結果。Mode は状態表示用の一文、Notes はフォールバックの理由など。</summary>
public sealed record LocalTextPolishResult(string Text, string Mode, bool UsedLocalModel, IReadOnlyList<string> Notes);
