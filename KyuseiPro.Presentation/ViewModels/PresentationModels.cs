/*
 * Immutable records holding a theme choice with its label, and one lucky-day display row.
 */
namespace KyuseiPro.Presentation.ViewModels;

/// <summary>配色パレット一覧の1項目。</summary>
public sealed record PresentationThemeOption(PresentationTheme Theme, string Label);

public sealed record PresentationKippouDayRow(string DateLabel, string DayKanshi, string BestDirections);
