/*
 * Immutable verdict for one direction: star, kippou flags, satsu list, symbol, score and note.
 */
namespace KyuseiPro.Core.Domain;

public sealed record DirectionJudgement(
    Direction Direction,
    int StarNo,
    bool IsKippou,
    bool IsMaxKippou,
    IReadOnlyList<SatsuKind> Satsu,
    string Symbol,
    int Score,
    string Note);
