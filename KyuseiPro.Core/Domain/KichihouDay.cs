/*
 * Immutable entry for one date, holding its day star, every direction judgement and the best
 * directions.
 */
namespace KyuseiPro.Core.Domain;

public sealed record KichihouDay(
    DateOnly Date,
    int DayStarNo,
    string DayKanshi,
    IReadOnlyList<DirectionJudgement> Directions,
    IReadOnlyList<Direction> BestDirections
);
