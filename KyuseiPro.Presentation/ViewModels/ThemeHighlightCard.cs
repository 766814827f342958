/*
 * Immutable record of three strings, compared by value across title, value text and detail.
 */
namespace KyuseiPro.Presentation.ViewModels;

public sealed record ThemeHighlightCard(
    string Title,
    string ValueText,
    string DetailText);
