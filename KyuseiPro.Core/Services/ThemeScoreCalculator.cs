/*
 * Scores life themes year by year for the theme life map and the theme PDFs. Each theme names the
 * 同会 palaces that strengthen it (level 2 強まる, level 1 やや強まる) and those in which it wants
 * care (level 3 整えたい時期); every other year is normal (0). The honmei star's palace in the
 * annual row sets the level, and the getsumei star's palace in the same year plate (asked from the
 * engine with the getsumei in the honmei slot) can lift a year by one step. The moving theme also
 * needs a lucky direction on that year's plate. The compatibility overlap compares two people's
 * annual phases year by year.
 */
using KyuseiPro.Core.Domain;

namespace KyuseiPro.Core.Services;

/// <summary>One theme in one year: Level 1 = やや強まる, 2 = 強まる, 3 = 整えたい時期, other = 平常.</summary>
public sealed record ThemeYearScore(
    ThemeKind Theme,
    int Year,
    int Level,
    string ReasonText);

public static class ThemeScoreCalculator
{
    /// <summary>この方の型：関わる同会宮、本命星・月命星の要点、最大吉方、まとめ文。</summary>
    public sealed record ThemeProfile(
        string PalaceLabel,
        string StarText,
        string MaxKichiText,
        string SummaryText);

    /// <summary>Palace sets of one theme with the phrase shown for each palace.</summary>
    private sealed record ThemeRule(
        IReadOnlyDictionary<Palace, string> Strong,
        IReadOnlyDictionary<Palace, string> Rising,
        IReadOnlyDictionary<Palace, string> Adjust);

    public static IReadOnlyList<ThemeKind> AllThemes { get; } =
        [ThemeKind.Wealth, ThemeKind.Health, ThemeKind.Relationship, ThemeKind.Career, ThemeKind.Moving];

    private static readonly ThemeRule EmptyRule = new(
        new Dictionary<Palace, string>(), new Dictionary<Palace, string>(), new Dictionary<Palace, string>());

    private static readonly IReadOnlyDictionary<ThemeKind, ThemeRule> Rules = new Dictionary<ThemeKind, ThemeRule>
    {
        [ThemeKind.Wealth] = new(
            new Dictionary<Palace, string> { [Palace.Da] = "金運の実りを受け取りやすい年" },
            new Dictionary<Palace, string> { [Palace.Ken] = "収入・資本の土台が強まる年", [Palace.Gon] = "蓄財や資産の組み替えが動く年" },
            new Dictionary<Palace, string> { [Palace.Kan] = "出費を抑え、蓄える力を整えたい年" }),
        [ThemeKind.Health] = new(
            new Dictionary<Palace, string> { [Palace.Shin] = "気力・活力が上向く年" },
            new Dictionary<Palace, string> { [Palace.Son] = "生活のリズムが整いやすい年" },
            new Dictionary<Palace, string> { [Palace.Kan] = "無理を控え、休養を優先したい年", [Palace.Chu] = "負担が重なりやすく、体調管理を優先したい年" }),
        [ThemeKind.Relationship] = new(
            new Dictionary<Palace, string> { [Palace.Son] = "縁談・交際がまとまりやすい年" },
            new Dictionary<Palace, string> { [Palace.Da] = "出会いや交際が楽しく広がる年" },
            new Dictionary<Palace, string> { [Palace.Ri] = "関係の明暗が表に出やすく、丁寧に向き合いたい年" }),
        [ThemeKind.Career] = new(
            new Dictionary<Palace, string> { [Palace.Ken] = "仕事が充実し、責任と成果が増す年" },
            new Dictionary<Palace, string> { [Palace.Shin] = "新しい仕事や挑戦を始めやすい年", [Palace.Ri] = "実績が評価され、注目を集めやすい年" },
            new Dictionary<Palace, string> { [Palace.Kan] = "足場固めと準備に充てたい年" }),
        [ThemeKind.Moving] = new(
            new Dictionary<Palace, string> { [Palace.Gon] = "住まいや環境の変わり目が訪れやすい年" },
            new Dictionary<Palace, string> { [Palace.Son] = "移動や遠方との縁が動きやすい年" },
            new Dictionary<Palace, string> { [Palace.Chu] = "八方塞がりの年で、転居は時期を見直したい年" }),
    };

    private static ThemeRule RuleOf(ThemeKind theme) => Rules.TryGetValue(theme, out var rule) ? rule : EmptyRule;

    public static string DisplayName(ThemeKind theme) => theme switch
    {
        ThemeKind.Wealth => "金運",
        ThemeKind.Health => "健康・体調",
        ThemeKind.Relationship => "恋愛・結婚",
        ThemeKind.Career => "仕事・転職",
        ThemeKind.Moving => "住まい・移動",
        ThemeKind.Personality => "性格",
        ThemeKind.Compatibility => "相性",
        _ => "",
    };

    /// <summary>Age shown as "{year}年（{age}歳）": the year minus the chart's setsu year.</summary>
    public static int AgeOf(KyuseiChart chart, int year) => year - chart.SetsuYear;

    /// <summary>One score per requested theme (all themes when null) and per annual row.</summary>
    public static IReadOnlyList<ThemeYearScore> Compute(
        KyuseiChart chart,
        IReadOnlyList<AnnualFortuneRow> annuals,
        IKyuseiCalculationEngine engine,
        IReadOnlyList<ThemeKind>? themes = null)
    {
        ArgumentNullException.ThrowIfNull(chart);
        ArgumentNullException.ThrowIfNull(annuals);
        ArgumentNullException.ThrowIfNull(engine);
        themes ??= AllThemes;
        // The getsumei star's palace on each year plate, found by letting the engine place the
        // getsumei star where it would place the honmei star.
        var inner = chart with { Honmei = chart.Getsumei };
        var innerPalaces = annuals.Select(a => engine.BuildAnnualRange(inner, a.Year, 1)[0].DoukaiPalace).ToList();

        var list = new List<ThemeYearScore>(themes.Count * annuals.Count);
        foreach (var theme in themes)
        {
            var rule = RuleOf(theme);
            for (int i = 0; i < annuals.Count; i++)
            {
                list.Add(ScoreYear(theme, rule, annuals[i], innerPalaces[i]));
            }
        }
        return list;
    }

    private static ThemeYearScore ScoreYear(ThemeKind theme, ThemeRule rule, AnnualFortuneRow annual, Palace innerPalace)
    {
        var palace = annual.DoukaiPalace;
        string head = $"{annual.Year}年は本命星が{KyuseiStarTables.PalaceName(palace)}に回座（{annual.PhaseName}）";
        int level;
        string text;
        if (rule.Strong.TryGetValue(palace, out var strong)) { level = 2; text = strong; }
        else if (rule.Rising.TryGetValue(palace, out var rising)) { level = 1; text = rising; }
        else if (rule.Adjust.TryGetValue(palace, out var adjust)) { level = 3; text = adjust; }
        else { level = 0; text = $"{DisplayName(theme)}は平常の流れ"; }

        string innerNote = "";
        // A strengthening palace of the getsumei star lifts a normal year to 1 and a level-1 year
        // to 2; years to adjust are left as they are.
        if (rule.Strong.ContainsKey(innerPalace) || rule.Rising.ContainsKey(innerPalace))
        {
            if (level is 0 or 1)
            {
                level++;
                innerNote = $"月命星も{KyuseiStarTables.PalaceName(innerPalace)}に回座し、内面から後押しがあります。";
            }
        }

        string movingNote = "";
        if (theme == ThemeKind.Moving && level is 1 or 2 && !annual.Directions.Any(d => d.IsKippou))
        {
            level = 0;
            movingNote = "ただし年盤に取れる吉方位がないため、平常として扱います。";
        }

        return new ThemeYearScore(theme, annual.Year, level, $"{head}：{text}。{innerNote}{movingNote}");
    }

    /// <summary>
    /// Aさん×Bさんの相互行動示唆：同じ年の二人の年運フェーズを比べる。Bに同じ年の行がない年は省く。
    /// </summary>
    public static IReadOnlyList<ThemeYearScore> ComputeCompatibilityOverlap(
        KyuseiChart chartA, IReadOnlyList<AnnualFortuneRow> annualsA, string nameA,
        KyuseiChart chartB, IReadOnlyList<AnnualFortuneRow> annualsB, string nameB,
        IKyuseiCalculationEngine engine)
    {
        ArgumentNullException.ThrowIfNull(engine);
        string relation = engine.Analyze(chartA, chartB).HonmeiRelationLabel;
        var byYearB = annualsB.GroupBy(b => b.Year).ToDictionary(g => g.Key, g => g.First());
        var list = new List<ThemeYearScore>();
        foreach (var a in annualsA)
        {
            if (!byYearB.TryGetValue(a.Year, out var b)) continue;
            int level;
            string text;
            if (a.DoukaiPalace == Palace.Chu || b.DoukaiPalace == Palace.Chu || Math.Max(a.Score, b.Score) <= 40)
            {
                level = 3;
                text = "歩調を合わせ、無理をせず整えたい年";
            }
            else if (Math.Min(a.Score, b.Score) >= 80)
            {
                level = 2;
                text = "お二人とも運気が上向き、一緒に動きやすい年";
            }
            else if (Math.Max(a.Score, b.Score) >= 80 && Math.Min(a.Score, b.Score) >= 60)
            {
                level = 1;
                text = "一方の勢いをもう一方が支えやすい年";
            }
            else
            {
                level = 0;
                text = "お二人とも平常の流れ";
            }
            list.Add(new ThemeYearScore(ThemeKind.Compatibility, a.Year, level,
                $"{a.Year}年は{nameA}様が{KyuseiStarTables.PalaceName(a.DoukaiPalace)}回座（{a.PhaseName}）、{nameB}様が{KyuseiStarTables.PalaceName(b.DoukaiPalace)}回座（{b.PhaseName}）：{text}。本命同士は{relation}です。"));
        }
        return list;
    }

    public static ThemeProfile BuildProfile(KyuseiChart chart, ThemeKind theme)
    {
        ArgumentNullException.ThrowIfNull(chart);
        var rule = RuleOf(theme);
        string label = DisplayName(theme);
        string Names(IEnumerable<Palace> palaces) => string.Join("・", palaces.Select(KyuseiStarTables.PalaceName));
        var related = rule.Strong.Keys.Concat(rule.Rising.Keys).ToList();
        string palaceLabel = related.Count == 0 ? "—" : Names(related);

        var honmei = chart.Honmei;
        string starText = $"本命星 {honmei.Name}（{GogyoName(honmei.Element)}）／月命星 {chart.Getsumei.Name}（{GogyoName(chart.Getsumei.Element)}）／傾斜 {chart.KeishaName}";
        string maxKichi = chart.MaxKichiStars.Count == 0
            ? "（該当なし）"
            : string.Join("・", chart.MaxKichiStars.Select(s => KyuseiStarTables.Get(s).Name));

        string summary;
        if (related.Count == 0)
        {
            summary = $"{honmei.Name}の方です。{label}は年ごとの同会による強弱を扱いません。";
        }
        else
        {
            // The key star is the fixed star of the theme's strongest palace; its element relation
            // to the honmei star says how readily the person takes up that theme.
            var keyStar = KyuseiStarTables.All.First(s => s.FixedPalace == rule.Strong.Keys.First());
            var relation = KyuseiStarTables.RelationLabel(KyuseiStarTables.Relation(honmei.No, keyStar.No));
            summary = $"{honmei.Name}の方の{label}は、本命星が{Names(rule.Strong.Keys)}に回座する年に最も強まり"
                + (rule.Rising.Count > 0 ? $"、{Names(rule.Rising.Keys)}の年にやや強まります" : "ます")
                + (rule.Adjust.Count > 0 ? $"。{Names(rule.Adjust.Keys)}の年は整えたい時期です" : "")
                + $"（9年周期）。{Names(rule.Strong.Keys)}の定位星{keyStar.Name}は、本命星から見て{relation}の関係です。";
        }
        return new ThemeProfile(palaceLabel, starText, maxKichi, summary);
    }

    /// <summary>True when no scored year is rising (1, 2) or to adjust (3).</summary>
    public static bool IsAllNormal(IReadOnlyList<ThemeYearScore> scores) =>
        scores.All(s => s.Level is not (1 or 2 or 3));

    public static string NoMovementNoticeText(string themeLabel) =>
        $"この期間、{themeLabel}には大きな動きが見られません（すべて平常の年です）。";

    /// <summary>その年の吉方位・最大吉方（年盤・本命星基準の既存判定のまま）。</summary>
    public static string MovingDirectionSummary(AnnualFortuneRow annual)
    {
        ArgumentNullException.ThrowIfNull(annual);
        var kippou = annual.Directions.Where(d => d.IsKippou).ToList();
        if (kippou.Count == 0)
        {
            return "吉方位：なし（この年は年盤で取れる吉方位がありません）";
        }
        string text = "吉方位：" + string.Join("・", kippou.Select(d => KyuseiStarTables.DirectionName(d.Direction)));
        var max = kippou.Where(d => d.IsMaxKippou).ToList();
        if (max.Count > 0)
        {
            text += "（最大吉方：" + string.Join("・", max.Select(d => KyuseiStarTables.DirectionName(d.Direction))) + "）";
        }
        return text;
    }

    private static string GogyoName(Gogyo element) => element switch
    {
        Gogyo.Water => "水",
        Gogyo.Wood => "木",
        Gogyo.Fire => "火",
        Gogyo.Earth => "土",
        _ => "金",
    };
}
