/*
 * Sealed immutable record, so two bar points are equal when all six positional values match.
 */
namespace KyuseiPro.Presentation.ViewModels;

public sealed record ThemeDetailBarPoint(
    int Year,
    int Age,
    int Level,
    string Symbol,
    double BarHeight,
    string ReasonText);
