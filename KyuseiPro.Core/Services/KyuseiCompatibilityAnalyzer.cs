/*
 * Scores two charts against each other. Four element relations between their honmei and getsumei
 * stars are turned into points by RelationScore. The points are combined into one overall score
 * and five theme scores, and returned with the relation labels and a summary sentence.
 */
using KyuseiPro.Core.Domain;

namespace KyuseiPro.Core.Services;

/// <summary>
/// 2人の本命星・月命星から相性（五行相性・5テーマ）を計算。
/// 本命同士・月命同士・交差（A本命×B月命、B本命×A月命）の五行関係をスコア化し、テーマごとの重みで混ぜ合わせる。
/// </summary>
public static class KyuseiCompatibilityAnalyzer
{
    /// <summary>テーマの並び順（出力・表示の安定化用）。</summary>
    public static readonly IReadOnlyList<string> ThemeNames = new[] { "対話", "恋愛", "結婚", "仕事", "同居" };

    public static KyuseiCompatibilityResult Analyze(KyuseiChart a, KyuseiChart b)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);

        // The four pairs are a's honmei with b's honmei and a's getsumei with b's getsumei, then
        // each person's honmei with the other person's getsumei; a is always passed first in the
        // same-kind pairs.
        GogyoRelation honmei = KyuseiStarTables.Relation(a.Honmei.No, b.Honmei.No);
        GogyoRelation getsumei = KyuseiStarTables.Relation(a.Getsumei.No, b.Getsumei.No);
        GogyoRelation crossAb = KyuseiStarTables.Relation(a.Honmei.No, b.Getsumei.No);
        GogyoRelation crossBa = KyuseiStarTables.Relation(b.Honmei.No, a.Getsumei.No);

        int main = RelationScore(honmei);
        int inner = RelationScore(getsumei);
        int ab = RelationScore(crossAb);
        int ba = RelationScore(crossBa);
        // Honmei counts twice as much as getsumei, and the cross pairs are left out. For main 95
        // and inner 35 this gives (190 + 35) / 3 = 75, with halves rounded away from zero.
        int overall = (int)Math.Round((2d * main + inner) / 3d, MidpointRounding.AwayFromZero);

        // Each weight set sums to 1, so every theme score stays between 25 and 95. For example, 対話
        // with main 95, inner 35, ab 65 and ba 25 is 47.5 + 7 + 9.75 + 3.75 = 68.
        var scores = new Dictionary<string, int>
        {
            ["対話"] = Blend(main, inner, ab, ba, 0.5, 0.2, 0.15, 0.15),
            ["恋愛"] = Blend(main, inner, ab, ba, 0.35, 0.35, 0.15, 0.15),
            ["結婚"] = Blend(main, inner, ab, ba, 0.3, 0.4, 0.15, 0.15),
            ["仕事"] = Blend(main, inner, ab, ba, 0.55, 0.15, 0.15, 0.15),
            ["同居"] = Blend(main, inner, ab, ba, 0.3, 0.5, 0.1, 0.1),
        };

        return new KyuseiCompatibilityResult(
            A: a,
            B: b,
            HonmeiRelation: honmei,
            HonmeiRelationLabel: KyuseiStarTables.RelationLabel(honmei),
            GetsumeiRelation: getsumei,
            GetsumeiRelationLabel: KyuseiStarTables.RelationLabel(getsumei),
            CrossAbRelation: crossAb,
            CrossBaRelation: crossBa,
            TotalScore: overall,
            ThemeScores: scores,
            Summary: $"本命同士は{KyuseiStarTables.RelationLabel(honmei)}、月命同士は{KyuseiStarTables.RelationLabel(getsumei)}という関係性の傾向です。");
    }

    /// <summary>五行相性ラベル → 相性スコア。</summary>
    public static int RelationScore(GogyoRelation relation) => relation switch
    {
        GogyoRelation.SeiNyu => 95,
        GogyoRelation.Hiwa => 75,
        GogyoRelation.SeiShutsu => 65,
        GogyoRelation.KokuShutsu => 35,
        _ => 25,
    };

    /// <summary>
    /// Rounds the weighted sum half away from zero, then clamps the result to the range 0 to 100.
    /// </summary>
    private static int Blend(int main, int inner, int crossAb, int crossBa, double wMain, double wInner, double wAb, double wBa) =>
        Math.Clamp(
            (int)Math.Round(main * wMain + inner * wInner + crossAb * wAb + crossBa * wBa, MidpointRounding.AwayFromZero),
            0,
            100);
}
