namespace KyuseiPro.Presentation.Models;

/// <summary>引越し月候補の1行。</summary>
public sealed record MovingResultRow(int Year, int MonthNo, string SetsuStart, string Direction, string Note);
