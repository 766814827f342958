/*
 * Immutable record that pairs a year and an age with one summary string, compared by value.
 */
namespace KyuseiPro.Presentation.ViewModels;

public sealed record ThemeDetailDirectionRow(
    int Year,
    int Age,
    string Summary);
