/*
 * Immutable calculation settings in which every parameter has a default, so a parameterless
 * construction gives RisshunExact and SetsuExact boundaries with UseTeiiTaichu the only flag off.
 */
namespace KyuseiPro.Core.Domain;

public sealed record CalculationProfile(
    YearBoundaryMode YearBoundary = YearBoundaryMode.RisshunExact,
    MonthBoundaryMode MonthBoundary = MonthBoundaryMode.SetsuExact,
    KippouSelectionMode KippouSelection = KippouSelectionMode.HonmeiAndGetsumei,
    bool UseGetsumeiSatsu = true,
    bool UseTeiiTaichu = false,
    bool UseShonisatsu = true,
    bool UseHourPlates = true,
    bool UsePairSubstitutionForMaxKippou = true,
    FortuneCurveModel FortuneCurve = FortuneCurveModel.StandardAction);
