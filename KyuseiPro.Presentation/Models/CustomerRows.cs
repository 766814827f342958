/*
 * Display rows of the customer screens and the chart details: one customer of the list (a record,
 * so a draft can take its stored id with a with-expression), one birthday alert of the dashboard,
 * one stored reading session of the history, and one label/value line of the chart details.
 */
namespace KyuseiPro.Presentation.Models;

/// <summary>顧客一覧の1行。GenderLabel は「男」「女」「不明」、LastReadingTheme は最後の鑑定テーマ（未実行なら「未実行」）。</summary>
public sealed record CustomerListItem(
    string CustomerId,
    string DisplayName,
    string Kana,
    DateOnly BirthDate,
    TimeOnly? BirthTime,
    string GenderLabel,
    string LastReadingTheme);

/// <summary>誕生日が近い顧客の通知1行（氏名・日付と残り日数・何歳の誕生日か）。</summary>
public sealed record CustomerAlert(string DisplayName, string DateText, string Label);

/// <summary>鑑定履歴の1行（実行日時・テーマ・流派名）。</summary>
public sealed record ReadingHistoryRow(string CreatedAtText, string Theme, string RuleSetName);

/// <summary>命式詳細の見出しと値の1行。</summary>
public sealed record ChartFactRow(string Label, string Value);
