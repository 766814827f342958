/*
 * Shared enums naming directions, palaces, the five elements, plate kinds, element relations and
 * satsu kinds, plus the boundary, selection and curve modes that calculation settings choose
 * between.
 */
namespace KyuseiPro.Core.Domain;

public enum Direction
{
    /// <summary>
    /// Compass points run clockwise from North, with Center last; casts and stored ordinals depend
    /// on this order, so reordering changes them.
    /// </summary>
    North, NorthEast, East, SouthEast, South, SouthWest, West, NorthWest, Center
}

public enum Palace
{
    Kan, Kon, Shin, Son, Chu, Ken, Da, Gon, Ri
}

public enum Gogyo
{
    Water, Wood, Fire, Earth, Metal
}

public enum PlateKind
{
    Year, Month, Day, Hour
}

public enum GogyoRelation
{
    Hiwa,
    SeiNyu,
    SeiShutsu,
    KokuNyu,
    KokuShutsu
}

public enum SatsuKind
{
    Goousatsu,
    Ankensatsu,
    Saiha,
    Geppa,
    Nippa,
    Honmeisatsu,
    HonmeiTekisatsu,
    Getsumeisatsu,
    GetsumeiTekisatsu,
    TeiiTaichu,
    Shonisatsu
}

public enum YearBoundaryMode
{
    RisshunExact,
    RisshunDate
}

public enum MonthBoundaryMode
{
    SetsuExact,
    SetsuDate
}

public enum KippouSelectionMode
{
    HonmeiAndGetsumei,
    HonmeiOnly
}

public enum FortuneCurveModel
{
    StandardAction,
    ChuguuPeak
}
