/*
 * Immutable result of one chart reading, holding its inputs, computed stars, palaces and boards
 * together.
 */
namespace KyuseiPro.Core.Domain;

/// <summary>
/// Record equality compares the lists by reference, not by content; KeishaReferencePalace and
/// JiseiStarNo are nullable, so callers must handle their absence.
/// </summary>
public sealed record KyuseiChart(
    BirthProfile Profile,
    CalculationProfile Calculation,
    string RuleSetId,

    int SetsuYear,
    int SetsuMonthNo,

    KyuseiStarInfo Honmei,
    KyuseiStarInfo Getsumei,
    KyuseiStarInfo Nichimei,

    string YearKanshi,
    string DayKanshi,

    Palace KeishaPalace,
    string KeishaName,
    Palace? KeishaReferencePalace,

    int? JiseiStarNo,
    IReadOnlyList<int> KichiStars,
    IReadOnlyList<int> MaxKichiStars,

    KyuseiPlate BirthYearPlate,
    KyuseiPlate BirthMonthPlate,

    string BoundaryBasis,
    string MastersUsed,
    string EngineVersion
);
