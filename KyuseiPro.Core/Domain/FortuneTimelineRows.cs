
namespace KyuseiPro.Core.Domain;

/// <summary>年別運勢結果。</summary>
public sealed record AnnualFortuneRow(
    int Year,
    int YearStarNo,
    Palace DoukaiPalace,
    string PhaseName,
    int Score,
    string Symbol,
    KyuseiPlate YearPlate,
    IReadOnlyList<DirectionJudgement> Directions);

/// <summary>月別運勢結果（節切節入）。</summary>
public sealed record MonthlyFortuneRow(
    int Year,
    int MonthNo,
    DateOnly SetsuStart,
    int MonthStarNo,
    Palace DoukaiPalace,
    string PhaseName,
    int Score,
    string Symbol,
    KyuseiPlate MonthPlate,
    IReadOnlyList<DirectionJudgement> Directions);

/// <summary>日別運勢結果。</summary>
public sealed record DailyFortuneRow(
    DateOnly Date,
    int DayStarNo,
    string DayKanshi,
    string TonType,
    Palace DoukaiPalace,
    int Score,
    string Symbol,
    IReadOnlyList<DirectionJudgement> Directions);

/// <summary>時刻タイムライン行。</summary>
public sealed record HourPlateRow(
    DateOnly Date,
    int HourIndex,
    string HourLabel,
    int HourStarNo,
    KyuseiPlate HourPlate);
