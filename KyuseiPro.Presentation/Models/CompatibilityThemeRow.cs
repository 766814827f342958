namespace KyuseiPro.Presentation.Models;

/// <summary>相性テーマ別の評定1行。</summary>
public sealed record CompatibilityThemeRow(string Theme, int Score, string Grade);
