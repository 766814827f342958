/*
 * Immutable records for a moving-window search result: the searched year range, an optional
 * direction filter and the recommended rows.
 */
namespace KyuseiPro.Core.Domain;

public sealed record MovingWindowRow(
    int Year,
    int MonthNo,
    DateOnly SetsuStart,
    Direction Direction,
    string DirectionName,
    bool YearFavorable,
    bool MonthFavorable,
    string Note);

public sealed record MovingWindowResult(
    int FromYear,
    int ToYear,
    Direction? FilterDirection,
    IReadOnlyList<MovingWindowRow> Recommended);
