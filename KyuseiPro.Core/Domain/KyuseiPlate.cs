/*
 * Stores the star number for each direction and the center star; the goousatsu, ankensatsu and ha
 * directions may be null.
 */
namespace KyuseiPro.Core.Domain;

public sealed record KyuseiPlate(
    PlateKind Kind,
    string Label,
    int CenterStarNo,
    IReadOnlyDictionary<Direction, int> Stars,
    Direction? GoousatsuDirection,
    Direction? AnkensatsuDirection,
    Direction? HaDirection,
    string HaLabel);
