/*
 * Turns domain chart data into display rows for a 3×3 star plate and a direction table, and maps
 * gender and five-element values to Japanese labels. BuildPlateCells walks the fixed
 * direction-to-cell map, reads each direction's star from the plate, and merges in that
 * direction's judgement, if any, for lucky flags and satsu badges. BuildDirectionRows converts
 * judgements one-to-one into rows, keeping their order.
 */
using KyuseiPro.Core.Domain;
using KyuseiPro.Core.Services;
using KyuseiPro.Presentation.Models;
using FortuneKit.Domain;

namespace KyuseiPro.Presentation.ViewModels;

public sealed class ChartPresenter
{
    /// <summary>
    /// The three northern directions share first value 0 and the southern ones 2, the western ones
    /// share second value 0 and the eastern ones 2, and Center sits at (1, 1).
    /// </summary>
    private static readonly Dictionary<Direction, (int Row, int Col)> DirectionCell = new()
    {
        [Direction.NorthWest] = (0, 0),
        [Direction.North]     = (0, 1),
        [Direction.NorthEast] = (0, 2),
        [Direction.West]      = (1, 0),
        [Direction.Center]    = (1, 1),
        [Direction.East]      = (1, 2),
        [Direction.SouthWest] = (2, 0),
        [Direction.South]     = (2, 1),
        [Direction.SouthEast] = (2, 2),
    };

    /// <summary>
    /// Fills every display line and row from the chart once; the presenter is rebuilt for each new
    /// chart, so nothing here changes afterwards.
    /// </summary>
    public ChartPresenter(KyuseiChart chart)
    {
        Chart = chart;
        var profile = chart.Profile;
        HeaderLine = $"{profile.DisplayName} 様　{profile.BirthDate:yyyy/MM/dd}{(profile.BirthTime is { } t ? $" {t:HH:mm}" : "")}生（{GenderLabel(profile.Gender)}）";
        HonmeiLabel = $"{chart.Honmei.Name}（{chart.Honmei.No}）";
        GetsumeiLabel = $"{chart.Getsumei.Name}（{chart.Getsumei.No}）";
        NichimeiLabel = $"{chart.Nichimei.Name}（{chart.Nichimei.No}）";
        KeishaLabel = chart.KeishaReferencePalace is { } rp
            ? $"{chart.KeishaName}（参考振替宮: {KyuseiStarTables.PalaceName(rp)}）"
            : chart.KeishaName;
        YearKanshiLabel = chart.YearKanshi;
        DayKanshiLabel = chart.DayKanshi;
        JiseiLabel = chart.JiseiStarNo is { } js ? $"{KyuseiStarTables.Get(js).Name}（{js}）" : "—（出生時刻なし）";
        RuleSetLabel = string.IsNullOrEmpty(chart.RuleSetId) ? "—" : chart.RuleSetId;
        BoundaryBasis = chart.BoundaryBasis;
        MastersUsed = chart.MastersUsed;
        EngineVersion = chart.EngineVersion;
        KichiStarsText = StarList(chart.KichiStars);
        MaxKichiStarsText = StarList(chart.MaxKichiStars);

        // 本命・月命・日命（と時命）の五行を数える。
        var stars = new List<int> { chart.Honmei.No, chart.Getsumei.No, chart.Nichimei.No };
        if (chart.JiseiStarNo is { } hour) stars.Add(hour);
        GogyoBalanceText = string.Join("・", Enum.GetValues<Gogyo>()
            .Select(g => $"{GogyoLabel(g)}{stars.Count(s => KyuseiStarTables.Get(s).Element == g)}"));

        FactRows =
        [
            new("本命星", HonmeiLabel),
            new("月命星", GetsumeiLabel),
            new("日命星", NichimeiLabel),
            new("時命星", JiseiLabel),
            new("傾斜", KeishaLabel),
            new("本命干支", YearKanshiLabel),
            new("日干支", DayKanshiLabel),
            new("吉方（本命基準）", KichiStarsText),
            new("最大吉方", MaxKichiStarsText),
            new("五行バランス", GogyoBalanceText),
            new("流派", RuleSetLabel),
            new("境界判定", BoundaryBasis),
        ];
        KeywordRows =
        [
            new($"本命 {chart.Honmei.ShortName}", chart.Honmei.Keywords),
            new($"月命 {chart.Getsumei.ShortName}", chart.Getsumei.Keywords),
            new($"日命 {chart.Nichimei.ShortName}", chart.Nichimei.Keywords),
        ];
        BirthYearPlateCells = BuildPlateCells(chart.BirthYearPlate, null);
        BirthMonthPlateCells = BuildPlateCells(chart.BirthMonthPlate, null);
    }

    private static string StarList(IReadOnlyList<int> stars) =>
        stars.Count == 0 ? "—" : string.Join("・", stars.Select(s => KyuseiStarTables.Get(s).ShortName));

    public KyuseiChart Chart { get; }

    public string HeaderLine { get; }
    public string HonmeiLabel { get; }
    public string GetsumeiLabel { get; }
    public string NichimeiLabel { get; }
    public string KeishaLabel { get; }
    public string YearKanshiLabel { get; }
    public string DayKanshiLabel { get; }
    public string JiseiLabel { get; }
    public string RuleSetLabel { get; }
    public string BoundaryBasis { get; }
    public string MastersUsed { get; }
    public string EngineVersion { get; }
    public string KichiStarsText { get; }
    public string MaxKichiStarsText { get; }
    public string GogyoBalanceText { get; }

    public IReadOnlyList<ChartFactRow> FactRows { get; }
    public IReadOnlyList<ChartFactRow> KeywordRows { get; }
    public IReadOnlyList<PlateCell> BirthYearPlateCells { get; }
    public IReadOnlyList<PlateCell> BirthMonthPlateCells { get; }

    public static IReadOnlyList<PlateCell> BuildPlateCells(KyuseiPlate plate, IReadOnlyList<DirectionJudgement>? judgements)
    {
        var cells = new List<PlateCell>();
        // Null judgements give an empty lookup, so every cell gets false lucky flags; two
        // judgements for one direction make ToDictionary throw.
        var byDir = judgements?.ToDictionary(j => j.Direction) ?? new Dictionary<Direction, DirectionJudgement>();

        foreach (var (dir, (row, col)) in DirectionCell)
        {
            // A direction missing from plate.Stars falls back to the centre star number instead of
            // failing.
            int star = dir == Direction.Center
                ? plate.CenterStarNo
                : plate.Stars.GetValueOrDefault(dir, plate.CenterStarNo);

            bool isCenter = dir == Direction.Center;
            bool goou = plate.GoousatsuDirection == dir;
            bool anken = plate.AnkensatsuDirection == dir;
            bool ha = plate.HaDirection == dir;
            var j = byDir.GetValueOrDefault(dir);

            // Judgement satsu names, joined with "・", take precedence; otherwise the first
            // matching plate marker wins in the order 五黄殺, 暗剣殺, then HaLabel, so a cell that is
            // both goou and ha shows only "五黄殺".
            var badge = j is not null && j.Satsu.Count > 0
                ? string.Join("・", j.Satsu.Select(KyuseiStarTables.SatsuName))
                : goou ? "五黄殺" : anken ? "暗剣殺" : ha ? plate.HaLabel : "";

            // The ha label is passed only for the ha cell.
            cells.Add(new PlateCell(
                row, col,
                isCenter ? "中宮" : KyuseiStarTables.DirectionName(dir),
                star,
                KyuseiStarTables.Get(star).ShortName,
                isCenter, goou, anken, ha, ha ? plate.HaLabel : "",
                j?.IsKippou ?? false, j?.IsMaxKippou ?? false,
                badge, dir));
        }
        return cells;
    }

    /// <summary>
    /// A judgement with no satsu shows "—" instead of an empty string, and ToArray builds the rows
    /// once.
    /// </summary>
    public static IReadOnlyList<DirectionRow> BuildDirectionRows(IReadOnlyList<DirectionJudgement> judgements)
        => judgements.Select(j => new DirectionRow(
            KyuseiStarTables.DirectionName(j.Direction),
            j.StarNo,
            KyuseiStarTables.Get(j.StarNo).ShortName,
            j.Symbol, j.IsKippou, j.IsMaxKippou,
            j.Satsu.Count == 0 ? "—" : string.Join("・", j.Satsu.Select(KyuseiStarTables.SatsuName)),
            j.Score, j.Note)).ToArray();

    /// <summary>
    /// Any other value, including an undefined enum value, gets the unspecified label.
    /// </summary>
    public static string GenderLabel(Gender gender) => gender switch
    {
        Gender.Male => "男性",
        Gender.Female => "女性",
        _ => "性別未指定",
    };

    public static string GogyoLabel(Gogyo gogyo) => gogyo switch
    {
        Gogyo.Water => "水",
        Gogyo.Wood => "木",
        Gogyo.Fire => "火",
        Gogyo.Earth => "土",
        Gogyo.Metal => "金",
        _ => "—",
    };
}
