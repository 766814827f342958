/*
 * Positional record for one year's display row, compared by value, with fields fixed at
 * construction.
 */
namespace KyuseiPro.Presentation.Models;

public sealed record AnnualRow(int Year, int YearStarNo, string StarLabel, string Palace, string PhaseName, string Symbol, int Score, bool IsCurrent);
