/*
 * The small types the screens share: the compass sector split, the theme life-map ranges, cells
 * and rows, the presentation themes, the cockpit note rows, the master and glossary rows, the
 * lecturer-kit worksheet, and the label table of the user rule-set axes. RuleSetAxisLabels gives
 * every CalculationProfile axis its screen labels; LabelOf and Parse round-trip, and a label that
 * matches nothing parses to the axis default (the standard rule set's value, listed first).
 */
using KyuseiPro.Core.Domain;

namespace KyuseiPro.Presentation.ViewModels;

/// <summary>方位の扇形の分け方。EqualFortyFive は各方位45°、TraditionalThirtySixty は東西南北30°・四隅60°。</summary>
public enum CompassSectorMode
{
    EqualFortyFive,
    TraditionalThirtySixty
}

/// <summary>テーマ別ライフマップの表示範囲（今後10年・今後20年・一生を5年刻み）。</summary>
public enum ThemeLifeMapRangeMode
{
    TenYears,
    TwentyYears,
    Lifetime
}

public sealed record ThemeLifeMapRangeOption(ThemeLifeMapRangeMode Mode, string Label);

/// <summary>ライフマップの1マス。Level 1=やや強まる、2=強まる、3=整えたい時期、それ以外=平常。</summary>
public sealed record ThemeLifeMapCell(
    ThemeKind Theme,
    string ThemeLabel,
    int Year,
    int Age,
    int Level,
    string Symbol,
    string ReasonText);

public sealed record ThemeLifeMapRow(ThemeKind Theme, string Label, IReadOnlyList<ThemeLifeMapCell> Cells)
{
    /// <summary>範囲内のどの年も平常（強まる・整えたいのいずれでもない）とき true。</summary>
    public bool IsAllNormalInRange => Cells.All(c => c.Level is not (1 or 2 or 3));
}

/// <summary>プレゼンモードの表示テーマ。</summary>
public enum PresentationTheme
{
    ChartMap,
    ThisYearFortune,
    LuckFlow,
    KippouCalendar
}

/// <summary>鑑定メモ履歴の1行。DisplayText は一覧表示用の日時・テーマ・経過時間と本文。</summary>
public sealed record CockpitNoteListItem(
    string EntryId,
    DateTimeOffset SavedAt,
    string Theme,
    int ElapsedSeconds,
    string Text,
    string DisplayText);

/// <summary>マスタ表の1行（分類・名称・内容・キーワード）。</summary>
public sealed record MasterRow(string Group, string Name, string Detail, string Keywords);

/// <summary>用語辞典の1項目。</summary>
public sealed record GlossaryEntry(string Label, string Value);

/// <summary>教材の記入欄1つ。IsMasked なら答えを伏せる。</summary>
public sealed record LecturerKitField(string Label, string Answer, bool IsMasked);

/// <summary>教材1枚分：記入欄・ヒント手順・小テストと、伏せた欄の数／欄の総数。</summary>
public sealed record LecturerKitWorksheet(
    IReadOnlyList<LecturerKitField> Fields,
    IReadOnlyList<LearningStep> HintSteps,
    IReadOnlyList<QuizItem> Quiz,
    int MaskedCellCount,
    int TotalCellCount);

/// <summary>計算条件の1軸：値と画面ラベルの対応（先頭が既定値）。</summary>
public sealed class RuleSetAxis<T>(params (T Value, string Label)[] entries)
{
    public IReadOnlyList<(T Value, string Label)> Entries { get; } = entries;

    public IReadOnlyList<string> Options { get; } = entries.Select(e => e.Label).ToList();
}

public static class RuleSetAxisLabels
{
    public static RuleSetAxis<YearBoundaryMode> YearBoundary { get; } = new(
        (YearBoundaryMode.RisshunExact, "立春の正確な時刻（分単位）"),
        (YearBoundaryMode.RisshunDate, "立春の日（当日0時）"));

    public static RuleSetAxis<MonthBoundaryMode> MonthBoundary { get; } = new(
        (MonthBoundaryMode.SetsuExact, "節入りの正確な時刻（分単位）"),
        (MonthBoundaryMode.SetsuDate, "節入りの日（当日0時）"));

    public static RuleSetAxis<KippouSelectionMode> KippouSelection { get; } = new(
        (KippouSelectionMode.HonmeiAndGetsumei, "本命星と月命星の共通吉星"),
        (KippouSelectionMode.HonmeiOnly, "本命星のみ"));

    public static RuleSetAxis<bool> UseGetsumeiSatsu { get; } = new((true, "月命殺・月命的殺を採用"), (false, "月命殺を使わない"));

    public static RuleSetAxis<bool> UseTeiiTaichu { get; } = new((false, "定位対冲は参考表示"), (true, "定位対冲を凶方位に採用"));

    public static RuleSetAxis<bool> UseShonisatsu { get; } = new((true, "小児殺を表示（満12歳以下）"), (false, "小児殺を使わない"));

    public static RuleSetAxis<bool> UseHourPlates { get; } = new((true, "時盤あり"), (false, "時盤なし"));

    public static RuleSetAxis<bool> UsePairSubstitutionForMaxKippou { get; } = new((true, "本命=月命のとき置換する"), (false, "置換しない"));

    public static RuleSetAxis<FortuneCurveModel> FortuneCurve { get; } = new(
        (FortuneCurveModel.StandardAction, "行動運モデル"),
        (FortuneCurveModel.ChuguuPeak, "中宮ピークモデル"));

    public static string LabelOf<T>(RuleSetAxis<T> axis, T value) =>
        axis.Entries.FirstOrDefault(e => EqualityComparer<T>.Default.Equals(e.Value, value)).Label ?? axis.Entries[0].Label;

    public static T Parse<T>(RuleSetAxis<T> axis, string? label) =>
        axis.Entries.FirstOrDefault(e => e.Label == label) is { Label: not null } hit ? hit.Value : axis.Entries[0].Value;
}
