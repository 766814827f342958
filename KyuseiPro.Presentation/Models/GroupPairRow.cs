namespace KyuseiPro.Presentation.Models;

/// <summary>集団相性の会員ペア1行。</summary>
public sealed record GroupPairRow(string NameA, string NameB, int Score, string Label);
