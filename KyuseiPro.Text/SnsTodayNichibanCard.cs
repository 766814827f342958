namespace KyuseiPro.Text;

/// <summary>当日の日盤情報（干支・日盤星・陰陽遁・キーワード）</summary>
public sealed record SnsTodayNichibanCard(
    DateOnly Date,
    string DayKanshi,
    string StarName,
    string TonType,
    string Keywords);
