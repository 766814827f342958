namespace KyuseiPro.Presentation.Models;

/// <summary>暦運行表（月盤）の 1 行。毎月の暦盤を整列表示するためのデータ構造。</summary>
public sealed record MonthlyRow(
    int    MonthNo,      // 1..12（年内の月番号）
    string SetsuStart,   // 節入り日時 例 "2026-02-04 05:12"
    int    MonthStarNo,  // 月盤の中宮星（1..9）
    string StarLabel,    // 星ラベル 例 "一白水星"
    string Palace,       // 月盤配置（九星＋五行）
    string PhaseName,    // 十二大従星
    string Symbol,       // 記号
    int    Score,        // スコア
    bool   IsCurrent);   // 今日が属する月は true

/// <summary>運命周期表の 1 行。各年齢における大運盤・年運盤を整列表示するためのデータ構造。</summary>
public sealed record LifeCycleRow(
    int    Age,          // 年齢（歳）
    int    Year,         // その年齢の暦年
    string Palace,       // 大運盤の星＋五行表記（例: 五黄土星(−)）
    string PhaseName,    // 十二大従星（例: 剣鋒）
    string Symbol,       // 記号
    int    Score,        // スコア
    bool   IsCurrent,    // 現在年齢と一致する行は true
    bool   IsChu);

/// <summary>日盤鑑定の 1 日分の行。日ごとの日盤を整列表示するためのデータ構造。</summary>
public sealed record DailyRow(
    string Date,      // 陽暦 yyyy-MM-dd
    int    DayStarNo, // その日の日盤星（1..9）
    string StarLabel, // 星ラベル 例 "三碧木星"
    string DayKanshi, // 日柱の干支 例 "庚戌"
    string TonType,   // 旬タイプ 例 "戊子順"
    string Palace,    // 日盤配置 例 "三碧（木）"
    int    Score,     // スコア
    bool   IsToday);  // 今日と一致する行は true

/// <summary>時盤鑑定の 1 行。時盤を区間ごとに整列表示するためのデータ構造。</summary>
public sealed record HourRow(
    string HourLabel,   // 区間ラベル 例 "05–06"
    int    HourStarNo,  // その区間の時盤星（1..9）
    string StarLabel);  // 星ラベル 例 "五黄土星"

/// <summary>吉方鑑定表の行データ（吉方 1 日分）。</summary>
public sealed record KichihouDayRow(
    string Date,                 // 陽暦 yyyy-MM-dd
    string DayKanshi,            // 日盤の日干支 例 "庚戌"
    string BestDirections,       // 吉方（複数時は '・' 結合）例 "北・西"
    string Note);                // 補足
