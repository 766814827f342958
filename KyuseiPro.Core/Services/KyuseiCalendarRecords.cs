/*
 * Two immutable positional records carry calendar data with no logic; equality compares every
 * field by value.
 */
using System;

namespace KyuseiPro.Core.Services;

/// <summary>
/// DateTimeOffset comparisons use the UTC instant, so StartJst orders correctly against times in
/// any offset.
/// </summary>
public sealed record SolarTermBoundary(
    DateTimeOffset StartJst,
    int KyuseiYearKey,
    string TermName
);

public sealed record KyuseiDayInfo(
    DateOnly Date,
    long JulianDayNumber,
    int KanshiIndex,
    string KanshiName,
    int DayStarNo,
    bool IsYouton,
    string TonType,
    bool IsTonTransition,
    bool IsIntercalary
);
