namespace KyuseiPro.Presentation.Models;

/// <summary>一括算命モードの1行（顧客ごと／本命・月命・傾斜）。</summary>
public sealed record BatchReadingRow(string DisplayName, string Honmei, string Getsumei, string Keisha, string Error);
