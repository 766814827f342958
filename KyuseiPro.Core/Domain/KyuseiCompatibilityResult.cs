/*
 * Holds two charts A and B with their honmei, getsumei and directional cross relations (A to B, B
 * to A), a total score, theme scores and a summary.
 */
namespace KyuseiPro.Core.Domain;

public sealed record KyuseiCompatibilityResult(
    KyuseiChart A,
    KyuseiChart B,
    GogyoRelation HonmeiRelation,
    string HonmeiRelationLabel,
    GogyoRelation GetsumeiRelation,
    string GetsumeiRelationLabel,
    GogyoRelation CrossAbRelation,
    GogyoRelation CrossBaRelation,
    int TotalScore,
    IReadOnlyDictionary<string, int> ThemeScores,
    string Summary);
