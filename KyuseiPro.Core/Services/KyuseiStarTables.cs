/*
 * The fixed nine-star reference tables that KyuseiCalendar and KyuseiCalculationEngine are built
 * on: the nine stars (names, element, 後天定位 direction and palace, trigram, short descriptive
 * attributes), direction and palace names, the twelve-branch directions, the ten stems and twelve
 * branches, 傾斜宮 and the 中宮傾斜 substitute palace, the 同会 phases per palace, satsu names, the
 * 小児殺 star, the 時家九星 table and the five-element relation between two stars. Star n sits in
 * palace n−1 of the Palace enum, so palace order equals fixed-star order.
 */
using FortuneKit.Domain;
using KyuseiPro.Core.Domain;

namespace KyuseiPro.Core.Services;

/// <summary>
/// Every lookup here reads fixed arrays by enum value or star number, so reordering any array or
/// enum changes results everywhere these tables are used.
/// </summary>
public static class KyuseiStarTables
{
    /// <summary>
    /// Entries must stay in star-number order, because Get reads star n at index n−1.
    /// </summary>
    public static IReadOnlyList<KyuseiStarInfo> All { get; } =
    [
        new(1, "一白水星", "一白", Gogyo.Water, Direction.North, Palace.Kan, "坎",
            "水・柔軟・交わり・秘密・思考", "中男", "腎臓・耳・生殖器・血液", "冬（12月）", "白・黒",
            "飲食・医療・研究・印刷・水産"),
        new(2, "二黒土星", "二黒", Gogyo.Earth, Direction.SouthWest, Palace.Kon, "坤",
            "大地・勤勉・育成・母性・従順", "母", "胃腸・腹部・消化器", "晩夏〜初秋（7〜8月）", "黒・黄",
            "不動産・農業・介護・補佐役・日用品"),
        new(3, "三碧木星", "三碧", Gogyo.Wood, Direction.East, Palace.Shin, "震",
            "雷・発展・行動・若さ・音", "長男", "肝臓・喉・足・神経", "春（3月）", "青",
            "音楽・放送・通信・IT・電気"),
        new(4, "四緑木星", "四緑", Gogyo.Wood, Direction.SouthEast, Palace.Son, "巽",
            "風・信用・縁・調和・整う", "長女", "腸・気管・呼吸器・股", "晩春〜初夏（4〜5月）", "緑",
            "旅行・運輸・貿易・仲介・営業"),
        new(5, "五黄土星", "五黄", Gogyo.Earth, Direction.Center, Palace.Chu, "なし",
            "帝王・支配・腐敗と再生・中心", "帝王（家長）", "脾臓・内臓全般", "土用", "黄",
            "経営・政治・解体・リサイクル"),
        new(6, "六白金星", "六白", Gogyo.Metal, Direction.NorthWest, Palace.Ken, "乾",
            "天・権威・完全・決断・資本", "父", "頭・肺・骨・首", "晩秋〜初冬（10〜11月）", "白・金",
            "官公庁・金融・経営者・機械・宝飾"),
        new(7, "七赤金星", "七赤", Gogyo.Metal, Direction.West, Palace.Da, "兌",
            "沢・悦び・金銭・社交・口", "少女", "口・歯・肺・呼吸器", "秋（9月）", "赤・白",
            "飲食・金融・接客・講師・娯楽"),
        new(8, "八白土星", "八白", Gogyo.Earth, Direction.NorthEast, Palace.Gon, "艮",
            "山・変化・蓄積・継承・境目", "少男", "関節・腰・背中・手", "晩冬〜初春（1〜2月）", "白・黄",
            "不動産・建築・倉庫・相続・ホテル"),
        new(9, "九紫火星", "九紫", Gogyo.Fire, Direction.South, Palace.Ri, "離",
            "火・名誉・知性・美・離合", "中女", "心臓・目・頭脳", "夏（6月）", "紫・赤",
            "美容・芸術・出版・学問・広告"),
    ];

    /// <summary>
    /// Index 0 is 甲. Callers pass a stem index, so the array order must not change.
    /// </summary>
    public static IReadOnlyList<string> Stems { get; } = ["甲", "乙", "丙", "丁", "戊", "己", "庚", "辛", "壬", "癸"];

    /// <summary>
    /// Index 0 is 子. DirectionOfBranch, ShonisatsuStar and DayBranchGroup all use this same 0–11
    /// numbering.
    /// </summary>
    public static IReadOnlyList<string> Branches { get; } = ["子", "丑", "寅", "卯", "辰", "巳", "午", "未", "申", "酉", "戌", "亥"];

    /// <summary>
    /// Twelve two-hour slots in KyuseiCalendar.HourIndex order: index 0 covers hours 23 and 0,
    /// index 1 hours 1 and 2, …, index 11 hours 21 and 22.
    /// </summary>
    public static IReadOnlyList<string> HourLabels { get; } =
        Enumerable.Range(0, 12).Select(i => $"{(i * 2 + 23) % 24:00}–{(i * 2 + 24) % 24:00}").ToArray();

    /// <summary>The eight outer directions clockwise from North; the centre is not included.</summary>
    public static IReadOnlyList<Direction> EightDirections { get; } =
    [
        Direction.North, Direction.NorthEast, Direction.East, Direction.SouthEast,
        Direction.South, Direction.SouthWest, Direction.West, Direction.NorthWest,
    ];

    /// <summary>
    /// Indexed by (int)direction, so entry order has to follow the Direction enum's values, with
    /// the centre after the eight outer directions.
    /// </summary>
    private static readonly string[] DirectionNames = ["北", "北東", "東", "南東", "南", "南西", "西", "北西", "中央"];
    /// <summary>
    /// Indexed by (int)palace, so entry order follows the Palace enum, which is also fixed-star
    /// order (坎宮 = star 1, …, 離宮 = star 9).
    /// </summary>
    private static readonly string[] PalaceNames = ["坎宮", "坤宮", "震宮", "巽宮", "中宮", "乾宮", "兌宮", "艮宮", "離宮"];
    /// <summary>
    /// Indexed by (int)SatsuKind, so the eleven names must match that enum's order one for one.
    /// </summary>
    private static readonly string[] SatsuNames = ["五黄殺", "暗剣殺", "歳破", "月破", "日破", "本命殺", "本命的殺", "月命殺", "月命的殺", "定位対冲", "小児殺"];

    /// <summary>十二支の方位（子=北、丑寅=北東、卯=東、辰巳=南東、午=南、未申=南西、酉=西、戌亥=北西）。</summary>
    private static readonly Direction[] BranchDirections =
    [
        Direction.North, Direction.NorthEast, Direction.NorthEast, Direction.East,
        Direction.SouthEast, Direction.SouthEast, Direction.South, Direction.SouthWest,
        Direction.SouthWest, Direction.West, Direction.NorthWest, Direction.NorthWest,
    ];

    /// <summary>後天定位の星（方位の並び順）：北=一白、北東=八白、東=三碧、南東=四緑、南=九紫、南西=二黒、西=七赤、北西=六白、中央=五黄。</summary>
    private static readonly int[] FixedStars = [1, 8, 3, 4, 9, 2, 7, 6, 5];

    /// <summary>小児殺の星：年の十二支で6種の星が繰り返す（子午・丑未・寅申・卯酉・辰戌・巳亥）。</summary>
    private static readonly int[] ShonisatsuStars = [9, 6, 3, 8, 5, 2];

    /// <summary>
    /// Valid star numbers are 1 to 9; for example, Get(3) returns All[2]. Anything else, including
    /// 0, throws instead of wrapping.
    /// </summary>
    public static KyuseiStarInfo Get(int starNo) =>
        starNo is >= 1 and <= 9
            ? All[starNo - 1]
            : throw new ArgumentOutOfRangeException(nameof(starNo), starNo, "九星の番号は1〜9です。");

    /// <summary>
    /// The direction's enum value is used as the index into FixedStars, so this array shares
    /// DirectionNames' order.
    /// </summary>
    public static int FixedStarOf(Direction direction) => FixedStars[(int)direction];

    /// <summary>
    /// Runs through Get, so an out-of-range star number throws here as well.
    /// </summary>
    public static Direction FixedDirectionOf(int starNo) => Get(starNo).FixedDirection;

    /// <summary>The facing direction; the centre faces itself.</summary>
    public static Direction Opposite(Direction direction) =>
        direction == Direction.Center ? Direction.Center : (Direction)(((int)direction + 4) % 8);

    /// <summary>
    /// The double modulo maps negative and large indices into 0–11. For example, −1 becomes 11 (亥),
    /// which gives NorthWest, and 12 becomes 0 (子), which gives North.
    /// </summary>
    public static Direction DirectionOfBranch(int branchIndex) => BranchDirections[((branchIndex % 12) + 12) % 12];

    /// <summary>
    /// Chains direction to fixed star to that star's palace. For example, East gives star 3, which
    /// gives Shin.
    /// </summary>
    public static Palace PalaceOfDirection(Direction direction) => Get(FixedStarOf(direction)).FixedPalace;

    public static string PalaceName(Palace palace) => PalaceNames[(int)palace];

    public static string DirectionName(Direction direction) => DirectionNames[(int)direction];

    /// <summary>
    /// 傾斜宮：生まれ月の月盤（中宮＝月命星）で本命星が回座する宮。月盤では後天定位の星 f の位置に
    /// f + (月命星 − 5) が入るので、本命星の位置は定位の星 本命星 − 月命星 + 5 の宮。同じ星なら中宮。
    /// </summary>
    public static Palace KeishaPalace(int yearStarNo, int monthStarNo)
    {
        // Computes yearStar − monthStar + 5, wrapped into 1–9. For example, year 1 and month 8
        // give −2; −3 % 9 = −3, +9 = 6, %9 = 6, +1 = 7, so the result is star 7's palace, Da.
        // Equal stars give 5, which is Chu.
        int fixedStar = ((yearStarNo - monthStarNo + 5 - 1) % 9 + 9) % 9 + 1;
        return Get(fixedStar).FixedPalace;
    }

    /// <summary>
    /// 中宮傾斜の参考振替宮（多数派の振替表）：五黄は男性=乾宮・女性=坤宮（性別不明は坤宮）、
    /// それ以外の星は本命星の定位の対冲の宮。
    /// </summary>
    public static Palace ChuguuReferencePalace(int yearStarNo, Gender gender)
    {
        // Only the 五黄 honmei star depends on gender.
        if (yearStarNo == 5)
        {
            // Every value other than Male, including an unknown gender, falls to Kon.
            return gender == Gender.Male ? Palace.Ken : Palace.Kon;
        }
        // For example, star 1 sits North, whose opposite is South; South's fixed star is 9, so the
        // result is Ri.
        return PalaceOfDirection(Opposite(FixedDirectionOf(yearStarNo)));
    }

    /// <summary>
    /// 同会の9フェーズ（坎宮=充電、坤宮=準備、震宮=発展、巽宮=成長、中宮=静観、乾宮=充実、兌宮=収穫、
    /// 艮宮=転換、離宮=明暗）と運気レベル1〜5・記号（× ▲ △ ○ ◎）。行動運モデルは巽宮が頂点で中宮は静観
    /// （△）、中宮頂点モデルは中宮を頂点（◎）とする。
    /// </summary>
    public static (string PhaseName, int Level, string Symbol) DoukaiPhase(Palace palace, FortuneCurveModel curve)
    {
        // The discard arm covers Ri and any Palace value not listed.
        string name = palace switch
        {
            Palace.Kan => "充電",
            Palace.Kon => "準備",
            Palace.Shin => "発展",
            Palace.Son => "成長",
            Palace.Chu => "静観",
            Palace.Ken => "充実",
            Palace.Da => "収穫",
            Palace.Gon => "転換",
            _ => "明暗",
        };
        // Arms are tried top to bottom. Kan, Kon and Gon score the same under every curve. The
        // ChuguuPeak arms must stay above the generic ones, so that Chu scores 5 and Son scores 4
        // there, while under any other curve Son scores 5 and Chu scores 3.
        int level = (curve, palace) switch
        {
            (_, Palace.Kan) => 1,
            (_, Palace.Kon or Palace.Gon) => 2,
            (FortuneCurveModel.ChuguuPeak, Palace.Chu) => 5,
            (FortuneCurveModel.ChuguuPeak, Palace.Son or Palace.Ken or Palace.Da) => 4,
            (FortuneCurveModel.ChuguuPeak, _) => 3,
            (_, Palace.Son) => 5,
            (_, Palace.Shin or Palace.Ken or Palace.Da) => 4,
            _ => 3,
        };
        // Every arm yields a level from 1 to 5, so level − 1 always indexes one of the five
        // symbols.
        return (name, level, LevelSymbols[level - 1]);
    }

    /// <summary>
    /// Only read inside DoukaiPhase, never by another static initializer, so its place after the
    /// method has no effect on initialization order.
    /// </summary>
    private static readonly string[] LevelSymbols = ["×", "▲", "△", "○", "◎"];

    /// <summary>運気レベル1〜5を0〜100の行スコアにする（レベル n → n×20）。</summary>
    public static int PhaseScore(int level) => Math.Clamp(level, 0, 5) * 20;

    /// <summary>
    /// Relies on SatsuKind values lining up with SatsuNames.
    /// </summary>
    public static string SatsuName(SatsuKind kind) => SatsuNames[(int)kind];

    /// <summary>
    /// Normalises to 0–11, then takes it modulo 6, so branches six apart share a star. For example,
    /// 丑 (1) and 未 (7) both map to index 1, which is star 6.
    /// </summary>
    public static int ShonisatsuStar(int yearBranchIndex) => ShonisatsuStars[((yearBranchIndex % 12) + 12) % 6];

    /// <summary>日支の組：0=子卯午酉、1=丑辰未戌、2=寅巳申亥。</summary>
    public static int DayBranchGroup(int dayBranchIndex) => ((dayBranchIndex % 12) + 12) % 12 % 3;

    /// <summary>
    /// 時家九星：子の刻の星は陽遁で 一白・四緑・七赤（日支の組0・1・2）から順行、陰遁で 九紫・六白・三碧
    /// から逆行する。
    /// </summary>
    public static int HourStar(bool isYouton, int dayBranchGroup, int hourIndex)
    {
        // 陽遁 counts forward from the start star and 陰遁 counts backward. The wrap keeps results in
        // 1–9 even for an hourIndex beyond 8.
        if (isYouton)
        {
            // Gives start stars 1, 4 and 7 for groups 0, 1 and 2.
            int start = 1 + 3 * dayBranchGroup;
            // For example, group 2 with hour 5 starts at 7: (6 + 5) % 9 = 2, plus 1, gives star 3.
            return ((start - 1 + hourIndex) % 9 + 9) % 9 + 1;
        }
        int inStart = 9 - 3 * dayBranchGroup;
        // Starts at 9, 6 or 3. For example, group 1 with hour 4: (5 − 4) = 1, plus 1, gives star
        // 2. The +9 handles negative intermediate values.
        return ((inStart - 1 - hourIndex) % 9 + 9) % 9 + 1;
    }

    /// <summary>
    /// 相手の星（to）を自分の星（from）から見た五行関係：比和=同じ五行、生入=相手が自分を生じる、
    /// 生出=自分が相手を生じる、剋入=相手が自分を剋す、剋出=自分が相手を剋す。
    /// </summary>
    public static GogyoRelation Relation(int fromStarNo, int toStarNo)
    {
        var from = Get(fromStarNo).Element;
        var to = Get(toStarNo).Element;
        if (from == to) return GogyoRelation.Hiwa;
        if (Generates(to) == from) return GogyoRelation.SeiNyu;
        if (Generates(from) == to) return GogyoRelation.SeiShutsu;
        if (Overcomes(to) == from) return GogyoRelation.KokuNyu;
        // For two different elements exactly one of the four generate/overcome links holds, so the
        // fall-through means from overcomes to. For example, 一白 (Water) to 九紫 (Fire) fails the
        // three checks above and lands here.
        return GogyoRelation.KokuShutsu;
    }

    /// <summary>
    /// The discard arm labels KokuShutsu, and any unlisted value, as 死気.
    /// </summary>
    public static string RelationLabel(GogyoRelation relation) => relation switch
    {
        GogyoRelation.Hiwa => "比和",
        GogyoRelation.SeiNyu => "生気（生入）",
        GogyoRelation.SeiShutsu => "退気（生出）",
        GogyoRelation.KokuNyu => "殺気（剋入）",
        _ => "死気（剋出）",
    };

    /// <summary>相生：木→火→土→金→水→木。</summary>
    private static Gogyo Generates(Gogyo g) => g switch
    {
        Gogyo.Wood => Gogyo.Fire,
        Gogyo.Fire => Gogyo.Earth,
        Gogyo.Earth => Gogyo.Metal,
        Gogyo.Metal => Gogyo.Water,
        _ => Gogyo.Wood,
    };

    /// <summary>相剋：木→土、土→水、水→火、火→金、金→木。</summary>
    private static Gogyo Overcomes(Gogyo g) => g switch
    {
        Gogyo.Wood => Gogyo.Earth,
        Gogyo.Earth => Gogyo.Water,
        Gogyo.Water => Gogyo.Fire,
        Gogyo.Fire => Gogyo.Metal,
        _ => Gogyo.Wood,
    };
}
