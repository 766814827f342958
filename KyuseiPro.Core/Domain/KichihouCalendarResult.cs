/*
 * Calendar result for the From–To span, holding all Days plus a separate RecommendedDays list;
 * FilterDirection is nullable.
 */
namespace KyuseiPro.Core.Domain;

public sealed record KichihouCalendarResult(
    DateOnly From,
    DateOnly To,
    Direction? FilterDirection,
    IReadOnlyList<KichihouDay> Days,
    IReadOnlyList<KichihouDay> RecommendedDays
);
