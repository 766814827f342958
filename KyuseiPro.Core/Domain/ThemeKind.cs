/*
 * The life themes scored year by year for the theme life map and the theme PDFs; None marks a
 * cell that belongs to no theme, and Compatibility the partner row of the life map.
 */
namespace KyuseiPro.Core.Domain;

public enum ThemeKind
{
    None,
    Wealth,
    Health,
    Relationship,
    Career,
    Moving,
    Personality,
    Compatibility
}
