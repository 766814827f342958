/*
 * Positional record for one direction's display row; all nine fields are set through the
 * constructor.
 */
namespace KyuseiPro.Presentation.Models;

public sealed record DirectionRow(string Direction, int StarNo, string StarLabel, string Symbol, bool IsKippou, bool IsMaxKippou, string SatsuText, int Score, string Note);
