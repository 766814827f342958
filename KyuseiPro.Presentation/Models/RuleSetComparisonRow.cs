namespace KyuseiPro.Presentation.Models;

/// <summary>同一生年月日・性別での流派別算命結果1行。</summary>
public sealed record RuleSetComparisonRow(
    string DisplayName,
    string Honmei,
    string Getsumei,
    string Keisha,
    string MaxKichi,
    string TeiiTaichu,
    string DifferenceMemo);
