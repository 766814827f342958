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
    private static readonly Dictionary<Direction, (int Col, int Row)> DirectionCell = new()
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

        foreach (var (dir, (col, row)) in DirectionCell)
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
                col, row,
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
