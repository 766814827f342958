/*
 * Builds a fixed, ordered list of five rule-set descriptors and serves them either as a list or by
 * exact ID lookup. Each descriptor pairs an ID, display text and category with a
 * CalculationProfile. KYUSEI_DATE_BOUNDARY, KYUSEI_HONMEI_ONLY and KYUSEI_STRICT_SATSU each change
 * only a few constructor arguments from KYUSEI_STANDARD, and USER_DEFINED starts with the standard
 * arguments. When a user store is supplied, the constructor replaces USER_DEFINED's profile with
 * the saved one.
 */
using KyuseiPro.Core.Domain;

namespace KyuseiPro.Rulesets;

public sealed class DefaultRuleSetCatalog : IRuleSetCatalog
{
    private readonly List<RuleSetDescriptor> _ruleSets;

    /// <summary>
    /// The store is read only here, so a profile saved later shows up only in a catalog built
    /// afterwards; with no store the built-in defaults stay.
    /// </summary>
    public DefaultRuleSetCatalog(IUserRuleSetStore? userStore = null)
    {
        _ruleSets =
        [
            new("KYUSEI_STANDARD", "標準（正時刻切替）", "標準", false,
                "全軸を調査確定の既定値にした標準プロファイル。年=立春・月=節入りの正確なJST時刻（分単位）で切替、吉方=本命+月命の共通吉星を最大吉方、月命殺・月命的殺を採用、定位対冲は不採用（参考）、小児殺=満12歳以下の月盤に表示、時盤あり、運気カーブ=行動運モデル。",
                new CalculationProfile(YearBoundaryMode.RisshunExact, MonthBoundaryMode.SetsuExact,
                    KippouSelectionMode.HonmeiAndGetsumei, true, false, true, true, true,
                    FortuneCurveModel.StandardAction)),
            new("KYUSEI_DATE_BOUNDARY", "日単位切替", "暦", false,
                "立春・節入りを「日」単位（当日0時）で切り替える版。一般の早見表と同じ読み方。節入り当日の時刻をまたぐ出生では標準（正時刻）と本命星・月命星が変わることがある。他軸は標準と同じ。",
                new CalculationProfile(YearBoundaryMode.RisshunDate, MonthBoundaryMode.SetsuDate,
                    KippouSelectionMode.HonmeiAndGetsumei, true, false, true, true, true,
                    FortuneCurveModel.StandardAction)),
            new("KYUSEI_HONMEI_ONLY", "本命星のみ吉方", "流派", false,
                "吉方位の選定を本命星のみで行う版（月命星の吉星との共通集合を取らない）。月命殺・月命的殺も判定から外す。成人鑑定で本命星中心に読む流儀に対応。他軸は標準と同じ。",
                new CalculationProfile(YearBoundaryMode.RisshunExact, MonthBoundaryMode.SetsuExact,
                    KippouSelectionMode.HonmeiOnly, false, false, true, true, true, FortuneCurveModel.StandardAction)),
            new("KYUSEI_STRICT_SATSU", "厳格（殺を広く採用）", "流派", false,
                "定位対冲を凶方位として採用する厳格版。方位取り（祐気取り・引越し）で凶を広めに避けたい運用に対応。他軸は標準と同じ。",
                new CalculationProfile(YearBoundaryMode.RisshunExact, MonthBoundaryMode.SetsuExact,
                    KippouSelectionMode.HonmeiAndGetsumei, true, true, true, true, true,
                    FortuneCurveModel.StandardAction)),
            new("USER_DEFINED", "ユーザー定義", "ユーザー定義", true,
                "各計算条件（年境界・月境界・吉方選定・月命殺・定位対冲・小児殺・時盤・本命=月命の置換・運気カーブ）を自分で組み合わせる流派。「流派・マスタ」画面で編集して保存できます。既定は標準と同じ組合せ。",
                new CalculationProfile(YearBoundaryMode.RisshunExact, MonthBoundaryMode.SetsuExact,
                    KippouSelectionMode.HonmeiAndGetsumei, true, false, true, true, true,
                    FortuneCurveModel.StandardAction))
        ];

        // ユーザー定義が保存済みならそれを採用する
        var saved = userStore?.Load();
        if (saved is not null)
        {
            // The literal ID in the list above must equal JsonUserRuleSetStore.RuleSetId;
            // otherwise FindIndex returns -1 and the indexer throws.
            var index = _ruleSets.FindIndex(r => r.RuleSetId == JsonUserRuleSetStore.RuleSetId);
            // The with expression copies the descriptor, keeping its ID, texts and Editable flag,
            // and swaps only the profile.
            _ruleSets[index] = _ruleSets[index] with { Profile = saved };
        }
    }

    public IReadOnlyList<RuleSetDescriptor> GetAll() => _ruleSets;

    public RuleSetDescriptor GetRequired(string ruleSetId)
    {
        // Matching is exact and case-sensitive, and the first entry with the ID wins.
        var ruleSet = _ruleSets.FirstOrDefault(x => x.RuleSetId == ruleSetId);
        if (ruleSet is null)
        {
            // The message lists every known ID so that a mistyped ID is easy to spot.
            throw new InvalidOperationException(
                $"指定された流派IDが見つかりません: '{ruleSetId}'。利用可能なID: {string.Join(", ", _ruleSets.Select(r => r.RuleSetId))}");
        }

        return ruleSet;
    }
}

public sealed record RuleSetDescriptor(
    string RuleSetId,
    string DisplayName,
    string Category,
    bool Editable,
    string Description,
    CalculationProfile Profile);
