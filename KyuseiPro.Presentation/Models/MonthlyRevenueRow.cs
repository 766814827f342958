namespace KyuseiPro.Presentation.Models;

/// <summary>月別売上集計1行。</summary>
public sealed record MonthlyRevenueRow(string Month, int Count, long Revenue);
