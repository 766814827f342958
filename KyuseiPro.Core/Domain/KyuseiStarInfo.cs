/*
 * Reference data for one star: its number, names, element, fixed direction and palace, trigram,
 * and descriptive text fields.
 */
namespace KyuseiPro.Core.Domain;

public sealed record KyuseiStarInfo(
    int No,
    string Name,
    string ShortName,
    Gogyo Element,
    Direction FixedDirection,
    Palace FixedPalace,
    string Trigram,
    string Keywords,
    string FamilyRole,
    string BodyParts,
    string Season,
    string Colors,
    string Occupations);
