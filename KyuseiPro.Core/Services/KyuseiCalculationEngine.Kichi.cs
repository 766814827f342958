/*
 * The lucky-star part of the engine: which stars are 吉方 (lucky) for a person and which of them
 * are 最大吉方 (greatest lucky), chosen by the calculation profile's kippou rules.
 */
using KyuseiPro.Core.Domain;

namespace KyuseiPro.Core.Services;

public sealed partial class KyuseiCalculationEngine
{
    /// <summary>
    /// 吉方 = 本命星から見て五行が相生・比和の星（五黄と本命星自身を除く）。最大吉方 = そのうち月命星から見ても
    /// 同じ条件で良い星（共通集合）。HonmeiOnly では共通集合を取らず吉方すべてを最大吉方とする。本命=月命のとき
    /// UsePairSubstitutionForMaxKippou なら、月命側を本命星を生じる星（生気）に置き換えて共通集合を取る。
    /// Example: 本命一白・月命六白 → 吉方 3・4・6・7、最大吉方 7.
    /// </summary>
    private static (IReadOnlyList<int> KichiStars, IReadOnlyList<int> MaxKichiStars) BuildKichiStars(
        int yearStarNo, int monthStarNo, CalculationProfile calc)
    {
        var kichi = GoodStarsOf(yearStarNo);
        if (calc.KippouSelection == KippouSelectionMode.HonmeiOnly)
        {
            return (kichi, kichi);
        }

        IEnumerable<int> partner = yearStarNo == monthStarNo && calc.UsePairSubstitutionForMaxKippou
            ? kichi.Where(s => KyuseiStarTables.Relation(yearStarNo, s) == GogyoRelation.SeiNyu)
            : GoodStarsOf(monthStarNo);
        var max = kichi.Intersect(partner).ToList();
        return (kichi, max);
    }

    private static List<int> GoodStarsOf(int starNo) =>
        Enumerable.Range(1, 9)
            .Where(s => s != 5 && s != starNo)
            .Where(s => KyuseiStarTables.Relation(starNo, s) is GogyoRelation.SeiNyu or GogyoRelation.SeiShutsu or GogyoRelation.Hiwa)
            .ToList();
}
