/*
 * Pairs a year with per-star rows of number, name, phase, symbol and theme note.
 */
namespace KyuseiPro.Text;

public sealed record SnsYearlyStarThemeRow(
    int StarNo,
    string StarName,
    string PhaseName,
    string Symbol,
    string ThemeNote);

/// <summary>指定年の全九星の同会位相とテーマ</summary>
public sealed record SnsYearlyStarThemesCard(
    int Year,
    IReadOnlyList<SnsYearlyStarThemeRow> Rows);
