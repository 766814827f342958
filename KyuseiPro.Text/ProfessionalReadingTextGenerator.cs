/*
 * Turns a computed nine-star chart, or a two-person compatibility result, into one long Japanese
 * reading. A fixed sequence of private static section writers appends headed paragraphs to a
 * single shared StringBuilder. Generate resolves the free-form theme to a known label once and
 * passes it down, so the personal-star, direction and theme sections all choose their text and
 * premium lookup keys from the same label. Premium deep-dive passages are added only when
 * PremiumReadingLibrary.Enabled is set and the matching library lookup returns an entry; otherwise
 * the section appears without them.
 */
using System.Text;
using KyuseiPro.Application.Readings;
using KyuseiPro.Core.Domain;
using KyuseiPro.Core.Services;
using KyuseiPro.Text.Library;

namespace KyuseiPro.Text;

/// <summary>
/// 九星気学のプロ向け読み解きテキストを生成する実装。<br/>
/// - 同テーマが選ばれた場合でも、個別鑑定ごとに必ず共通セクション（月命/傾斜宮/五行/最大吉凶方位取り）が入る構成にする<br/>
/// - テンプレ列挙を避け、本命星の象意・月命星・傾斜宮・五行の噛み合わせから読み解く流れにする<br/>
/// - テーマには気になるテーマ別の深掘りをつなげる<br/>
/// - KyuseiReadingMaster の知識ベースで生成する
/// </summary>
public sealed class ProfessionalReadingTextGenerator : IProfessionalReadingTextGenerator
{
    /// <summary>
    /// The sections are written in a fixed order that forms the reading's outline, so reordering
    /// the calls reorders the output. The theme is resolved before any section runs, so every
    /// section sees the same label. The final TrimEnd removes the trailing newlines left by the
    /// last sections.
    /// </summary>
    public string Generate(KyuseiChart chart, string theme)
    {
        // Only the chart is checked. A null or blank theme is allowed and becomes 総合 through
        // ResolveTheme.
        ArgumentNullException.ThrowIfNull(chart);

        var sb = new StringBuilder();
        // A blank or whitespace-only display name falls back to a generic form of address. This
        // fallback is passed to every section that addresses the reader.
        var name = string.IsNullOrWhiteSpace(chart.Profile.DisplayName) ? "ご相談者" : chart.Profile.DisplayName;
        var themeLabel = ResolveTheme(theme);

        AppendOverview(sb, chart, name, themeLabel);
        AppendHonmei(sb, chart, themeLabel);
        AppendGetsumei(sb, chart);
        AppendKeisha(sb, chart, name);
        AppendGogyoBalance(sb, chart);
        AppendDoukai(sb, chart);
        AppendKippou(sb, chart, themeLabel, name);
        AppendKyouhoui(sb, chart);
        AppendNichibanGuide(sb, chart);
        AppendThemeDeepDive(sb, chart, themeLabel, name);
        AppendClosing(sb, chart, name);

        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Mirrors Generate for two charts: each side gets its own fallback name, then six sections run
    /// in a fixed order over the same builder. Relations, labels, scores and the summary arrive
    /// precomputed on the result, and this method only formats them.
    /// </summary>
    public string GenerateCompatibility(KyuseiCompatibilityResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        var sb = new StringBuilder();
        var chartA = result.A;
        var chartB = result.B;
        // The fallbacks differ for A and B, so the two people stay distinguishable in the text
        // even when neither has a display name.
        var nameA = string.IsNullOrWhiteSpace(chartA.Profile.DisplayName) ? "お一人目" : chartA.Profile.DisplayName;
        var nameB = string.IsNullOrWhiteSpace(chartB.Profile.DisplayName) ? "お二人目" : chartB.Profile.DisplayName;

        AppendCompatOverview(sb, result, nameA, nameB);
        AppendCompatHonmei(sb, result, nameA, nameB);
        AppendCompatGetsumei(sb, result, nameA, nameB);
        AppendCompatCross(sb, result, nameA, nameB);
        AppendCompatThemes(sb, result);
        AppendCompatAdvice(sb, result, nameA, nameB);

        return sb.ToString().TrimEnd();
    }

    private static void AppendOverview(StringBuilder sb, KyuseiChart chart, string name, string themeLabel)
    {
        sb.AppendLine($"【総論（{themeLabel}）】");
        // The theme intro from KyuseiReadingMaster is appended to the first paragraph, so the
        // opening already reflects the resolved theme.
        sb.AppendLine($"{name}様の本命星は{chart.Honmei.Name}（本命干支：{chart.YearKanshi}）、月命星は{chart.Getsumei.Name}です。{KyuseiReadingMaster.ThemeIntro(themeLabel)}");
        sb.AppendLine($"本命星は生まれ年（節年{chart.SetsuYear}年・立春切り）の年家九星で、人生全体を貫く表向きの性格や社会的な顔を示します。" +
                      "一方、月命星は生まれ月の月家九星で、内面や潜在的な資質を補足する役割を持ちます。この二つの星を重ねて読むことで、より立体的な人物像が見えてきます。");

        // The time-of-birth star is optional. The pattern match skips the sentence when
        // JiseiStarNo is null and otherwise unwraps the int for the table lookup.
        if (chart.JiseiStarNo is int jiseiNo)
        {
            var jisei = KyuseiStarTables.Get(jiseiNo);
            sb.AppendLine($"出生時刻の情報から算出した時命星は{jisei.Name}で、生まれ持った資質のさらに細かな味付けとして参考にできます。");
        }

        AppendBlank(sb);
    }

    private static void AppendHonmei(StringBuilder sb, KyuseiChart chart, string themeLabel)
    {
        var honmei = chart.Honmei;
        sb.AppendLine("【本命星から見る人物像】");
        sb.AppendLine(KyuseiReadingMaster.Personality(honmei.No));
        sb.AppendLine($"象意としては、{honmei.Trigram}の卦・五行は{GogyoLabel(honmei.Element)}・家族象意は{honmei.FamilyRole}にあたり、色は{honmei.Colors}、季節は{honmei.Season}、職業では{honmei.Occupations}といった分野と縁が深いとされます。");
        sb.AppendLine($"強みは、{KyuseiReadingMaster.Strength(honmei.No)}");
        sb.AppendLine($"一方で注意したい点として、{KyuseiReadingMaster.Weakness(honmei.No)}");

        // The premium passage is looked up by star number and a domain key derived from the theme.
        // For example, 金運 maps to kinun, and an unmapped theme falls back to sogo. A null entry
        // omits the whole sub-section, heading included.
        if (PremiumReadingLibrary.Enabled)
        {
            var desiredDomain = DomainForTheme(themeLabel);
            var entry = HonmeiDomainLibrary.Find(honmei.No, desiredDomain);
            if (entry != null)
            {
                AppendBlank(sb);
                sb.AppendLine($"【本命星の深読み　{DomainLabel(desiredDomain)}】");
                sb.AppendLine(entry.Body);
            }
        }

        AppendBlank(sb);
    }

    private static void AppendGetsumei(StringBuilder sb, KyuseiChart chart)
    {
        var getsumei = chart.Getsumei;
        sb.AppendLine("【月命星から見る内面】");
        sb.AppendLine($"月命星は{getsumei.Name}です。本命星が表向きの性格を示すのに対し、月命星は内面・潜在意識・家庭内での顔を表します。");
        sb.AppendLine(KyuseiReadingMaster.Personality(getsumei.No));

        // Sameness is decided by star number, not by element. Two different stars that share an
        // element still take the else branch.
        if (getsumei.No == chart.Honmei.No)
        {
            sb.AppendLine("本命星と月命星が同じ星であるため、表の性格と内面が一致しやすく、行動と本心にぶれの少ない、一貫性のある人物像になります。良くも悪くもその星の性質がストレートに出やすい点が特徴です。");
        }
        else
        {
            sb.AppendLine($"本命星（{chart.Honmei.ShortName}）と月命星（{getsumei.ShortName}）の組み合わせにより、表の顔と内面にはそれぞれ異なる持ち味が同居しています。人前では本命星の性質が、心を許した相手や家庭では月命星の性質がより強く表れやすい傾向があります。");
        }

        // The interpersonal line is keyed by the main star, not by the month star this section
        // describes.
        sb.AppendLine($"対人面では、{KyuseiReadingMaster.Interpersonal(chart.Honmei.No)}");

        if (PremiumReadingLibrary.Enabled)
        {
            // The month-star premium entry always uses the fixed kanjoumen key, whatever the
            // theme.
            var entry = GetsumeiLibrary.Find(getsumei.No, "kanjoumen");
            if (entry != null)
            {
                AppendBlank(sb);
                sb.AppendLine("【月命星の深読み　感情面】");
                sb.AppendLine(entry.Body);
            }
        }

        AppendBlank(sb);
    }

    private static void AppendKeisha(StringBuilder sb, KyuseiChart chart, string name)
    {
        sb.AppendLine("【傾斜宮（内面・潜在性格）】");
        sb.AppendLine($"傾斜宮は、生まれ月の月盤において本命星が回座する宮で判定します。{name}様の傾斜宮は{chart.KeishaName}です。");
        sb.AppendLine(KyuseiReadingMaster.KeishaDescription(chart.KeishaPalace));

        // The reference-palace sentence is written only for a center-palace inclination, and only
        // when the chart supplies a reference palace. A center chart without one gets just the
        // center description.
        if (chart.KeishaPalace == Palace.Chu && chart.KeishaReferencePalace is { } referencePalace)
        {
            var referenceName = KyuseiStarTables.PalaceName(referencePalace);
            sb.AppendLine($"中宮傾斜の方の参考情報として、多数派の振替表では{referenceName}に相当する性質も併せ持つとされます。中宮傾斜そのものの読みを主としつつ、参考として捉えるとよいでしょう。");
        }

        if (PremiumReadingLibrary.Enabled)
        {
            var entry = KeishaLibrary.Find(chart.KeishaPalace, "seikaku");
            if (entry != null)
            {
                AppendBlank(sb);
                sb.AppendLine("【傾斜宮の深読み　性格】");
                sb.AppendLine(entry.Body);
            }
        }

        AppendBlank(sb);
    }

    private static void AppendGogyoBalance(StringBuilder sb, KyuseiChart chart)
    {
        sb.AppendLine("【五行バランス】");
        var honmeiElement = chart.Honmei.Element;
        var getsumeiElement = chart.Getsumei.Element;
        var nichimeiElement = chart.Nichimei.Element;

        sb.AppendLine($"本命星（{chart.Honmei.ShortName}）は五行で{GogyoLabel(honmeiElement)}、月命星（{chart.Getsumei.ShortName}）は{GogyoLabel(getsumeiElement)}、" +
                      $"日命星（{chart.Nichimei.ShortName}）は{GogyoLabel(nichimeiElement)}にあたります。");

        // Equal elements get the consistency message. Otherwise the relation is computed from the
        // two star numbers and labelled by KyuseiStarTables, so the text names the relation as
        // seen from the main star toward the month star.
        if (honmeiElement == getsumeiElement)
        {
            sb.AppendLine($"本命星と月命星の五行が同じ{GogyoLabel(honmeiElement)}で揃っており、性格の軸が一貫しやすい構成です。{GogyoAdvice(honmeiElement)}");
        }
        else
        {
            var relation = KyuseiStarTables.Relation(chart.Honmei.No, chart.Getsumei.No);
            sb.AppendLine($"本命星から見た月命星の五行関係は{KyuseiStarTables.RelationLabel(relation)}にあたります。" +
                          $"表の性格（{GogyoLabel(honmeiElement)}）と内面の資質（{GogyoLabel(getsumeiElement)}）が異なる質を持つため、状況に応じて使い分けられる幅の広さが持ち味です。");
        }

        // This advice sentence always uses the main star's element, whichever branch ran above.
        sb.AppendLine($"{GogyoLabel(honmeiElement)}の気を補いたいときは{GogyoAdvice(honmeiElement)}を意識し、日々の暮らしの中で五行のバランスを整えることが、心身の安定につながります。");
        AppendBlank(sb);
    }

    private static void AppendDoukai(StringBuilder sb, KyuseiChart chart)
    {
        sb.AppendLine("【同会法から見る運勢の流れ】");
        var yearPlate = chart.BirthYearPlate;
        sb.AppendLine($"生年の年盤（{yearPlate.Label}）では、{chart.Honmei.ShortName}の本命星が回座する宮を見て、その年の運勢の基調を読みます。" +
                      $"同会法では、本命星が年ごとに坎宮から離宮まで9つの宮を1年に1宮ずつ巡ることで、9年周期の運気サイクルが描かれます。");

        // The birth-year plate is scanned for the direction that holds the main star. When none is
        // found, the palace reading, the center warning and the premium passage are all skipped,
        // and only the general sentences remain.
        var direction = FindDirectionOf(yearPlate, chart.Honmei.No);
        if (direction is { } honmeiDirection)
        {
            // The direction is converted to its palace because the Doukai text, the center check
            // and the premium lookup are all keyed by palace.
            var palace = KyuseiStarTables.PalaceOfDirection(honmeiDirection);
            sb.AppendLine($"生年時点では本命星は{KyuseiStarTables.PalaceName(palace)}（{KyuseiStarTables.DirectionName(honmeiDirection)}）に回座しており、{KyuseiReadingMaster.DoukaiTheme(palace)}");

            // A center palace adds the 八方塞がり paragraph on top of that palace's own theme sentence.
            if (palace == Palace.Chu)
            {
                sb.AppendLine(KyuseiReadingMaster.HappoFusagariNote);
            }

            if (PremiumReadingLibrary.Enabled)
            {
                var entry = DoukaiFortuneLibrary.Find(chart.Honmei.No, palace);
                if (entry != null)
                {
                    AppendBlank(sb);
                    sb.AppendLine("【同会法の深読み】");
                    sb.AppendLine(entry.Body);
                }
            }
        }
        sb.AppendLine("年運・月運は同じ同会法の考え方で毎年・毎月移り変わります。ご自身の生まれ年だけでなく、直近の年運・月運も定期的に確認し、時期に合わせた過ごし方を心がけることをおすすめします。");
        AppendBlank(sb);
    }

    private static void AppendKippou(StringBuilder sb, KyuseiChart chart, string themeLabel, string name)
    {
        sb.AppendLine("【吉方位】");
        // MaxKichiStars and KichiStars hold star numbers, and their names are joined with ・ in
        // list order. An empty best-direction list prints a fallback sentence instead of the names
        // and per-star effects. An empty normal list prints nothing for its part.
        if (chart.MaxKichiStars.Count > 0)
        {
            var starNames = string.Join("・", chart.MaxKichiStars.Select(no => KyuseiStarTables.Get(no).Name));
            sb.AppendLine($"{name}様の最大吉方は{starNames}です。最大吉方は、本命星の吉星と月命星の吉星に共通する、最も強い開運方位です。");
            foreach (var starNo in chart.MaxKichiStars)
            {
                sb.AppendLine($"・{KyuseiStarTables.Get(starNo).Name}方位：{KyuseiReadingMaster.KippouEffect(starNo)}");
            }
        }
        else
        {
            sb.AppendLine("本命星と月命星に共通する最大吉方は算出されませんでしたが、下記の通常の吉方位を活用することができます。");
        }

        if (chart.KichiStars.Count > 0)
        {
            var starNames = string.Join("・", chart.KichiStars.Select(no => KyuseiStarTables.Get(no).Name));
            sb.AppendLine($"通常の吉方（本命星から見た相性の良い星）は{starNames}です。旅行や日常の外出でこれらの方位を選ぶと、穏やかな運気の後押しを受けやすくなります。");
        }

        // The three practice paragraphs are written unconditionally, whatever the chart holds.
        sb.AppendLine(KyuseiReadingMaster.YuukitoriExplanation);

        sb.AppendLine(KyuseiReadingMaster.OmizutoriExplanation);

        sb.AppendLine(KyuseiReadingMaster.HikkoshiExplanation);

        if (PremiumReadingLibrary.Enabled)
        {
            // The premium direction passage uses one star: the first best star if any, else the
            // first normal lucky star, else the person's own main star. For example, with no best
            // stars and KichiStars of [6, 7], star 6 is used.
            var starNo = chart.MaxKichiStars.Count > 0 ? chart.MaxKichiStars[0] :
                (chart.KichiStars.Count > 0 ? chart.KichiStars[0] : chart.Honmei.No);
            // Purpose keys differ from domain keys. 対人 maps to ningenkankei, and every unmapped
            // theme, including 総合, also lands on ningenkankei.
            var purpose = PurposeForTheme(themeLabel);
            var entry = KichihouEffectLibrary.Find(starNo, purpose);
            if (entry != null)
            {
                AppendBlank(sb);
                sb.AppendLine($"【吉方位の深読み　{PurposeLabel(purpose)}】");
                sb.AppendLine(entry.Body);
            }
        }

        AppendBlank(sb);
    }

    private static void AppendKyouhoui(StringBuilder sb, KyuseiChart chart)
    {
        sb.AppendLine("【凶方位の心得】");
        sb.AppendLine("九星気学では、吉方位を活かすのと同じくらい、凶方位を避ける意識が大切だとされています。とりわけ次の方位には注意が必要です。");

        sb.AppendLine($"・{KyuseiReadingMaster.SatsuWarning(SatsuKind.Goousatsu)}");
        sb.AppendLine($"・{KyuseiReadingMaster.SatsuWarning(SatsuKind.Ankensatsu)}");
        sb.AppendLine($"・{KyuseiReadingMaster.SatsuWarning(SatsuKind.Saiha)}");
        sb.AppendLine($"・{KyuseiReadingMaster.SatsuWarning(SatsuKind.Geppa)}");

        // The month-star satsu warning is added only when the chart's calculation settings enable
        // it. The four warnings above it are always written.
        if (chart.Calculation.UseGetsumeiSatsu)
        {
            sb.AppendLine($"・{KyuseiReadingMaster.SatsuWarning(SatsuKind.Getsumeisatsu)}");
        }

        sb.AppendLine("凶方位は、年盤・月盤・日盤によって毎年・毎月・毎日入れ替わります。大きな決断や長期の外出の前には、その時点の方位盤で凶方位が重なっていないかを確認する習慣をおすすめします。");

        if (PremiumReadingLibrary.Enabled)
        {
            // The premium passage is always the Goousatsu entry under the imi key, whatever the
            // chart, and the heading names that satsu.
            var entry = KyouhouLibrary.Find(SatsuKind.Goousatsu, "imi");
            if (entry != null)
            {
                AppendBlank(sb);
                sb.AppendLine("【凶方位の深読み　五黄殺】");
                sb.AppendLine(entry.Body);
            }
        }

        AppendBlank(sb);
    }

    /// <summary>
    /// 十二支記号の順序（日盤深読みの算出に使用）。<br/>
    /// Chart の DayKanshi は「天干 + 地支」の 2 文字列なので、末尾 1 文字で引く。
    /// </summary>
    private static readonly string[] BranchChars =
        ["子", "丑", "寅", "卯", "辰", "巳", "午", "未", "申", "酉", "戌", "亥"];

    private static void AppendNichibanGuide(StringBuilder sb, KyuseiChart chart)
    {
        // The whole day-plate section is premium-only. Unlike the other sections, it writes
        // neither a heading nor a blank line when it is skipped.
        if (!PremiumReadingLibrary.Enabled)
        {
            return;
        }

        // 日干支の末尾 1 文字が地支なので、BranchChars でインデックスを取って d{idx} を算出する
        if (string.IsNullOrEmpty(chart.DayKanshi))
        {
            // A null or empty day stem-branch leaves nothing to look up.
            return;
        }

        // The last character is taken as the earthly branch. For example, a DayKanshi ending in 寅
        // gives index 2 and the key d2. A last character that is not in BranchChars, or a missing
        // library entry, ends the method with nothing written.
        var lastChar = chart.DayKanshi[chart.DayKanshi.Length - 1];
        var branchChar = lastChar.ToString();
        var branchIndex = Array.IndexOf(BranchChars, branchChar);
        if (branchIndex < 0)
        {
            return;
        }

        var entry = NichibanLibrary.Find($"d{branchIndex}");
        if (entry == null)
        {
            return;
        }

        sb.AppendLine("【日盤の深読み】");
        sb.AppendLine(entry.Body);
        AppendBlank(sb);
    }

    /// <summary>
    /// テーマ別の深掘りセクション。
    /// - 共通の総論/本命/月命/傾斜宮/五行/最大吉凶方位取りセクションはここでは繰り返さない
    /// - 本命星の象意・月命星・傾斜宮・最大吉方を噛み合わせた読みを中心に据える
    /// - 引越・移動テーマのみ祐気取りの深読み（YukidoriLibrary）を含める
    /// </summary>
    private static void AppendThemeDeepDive(StringBuilder sb, KyuseiChart chart, string themeLabel, string name)
    {
        // The heading is always written, and the body below it is chosen by the resolved label.
        sb.AppendLine($"【テーマ別の深掘り（{themeLabel}）】");

        var honmeiNo = chart.Honmei.No;

        // Only the six listed labels get theme-specific text. 総合 and any other resolved label take
        // the default branch, which combines the three chart factors with the action guideline for
        // the main star.
        switch (themeLabel)
        {
            case "恋愛・結婚":
                sb.AppendLine(KyuseiReadingMaster.Romance(honmeiNo));
                // Only this branch inserts the name directly. The other branches rely on
                // DescribeKippouForTheme, which addresses the same name.
                sb.AppendLine($"恋愛・結婚運を後押ししたいときは、七赤金星や四緑木星など「悦び」「縁」を象徴する星の方位を意識すると、良いご縁に恵まれやすくなります。{name}様の場合、{DescribeKippouForTheme(chart, name)}");
                break;

            case "仕事・転職":
                sb.AppendLine(KyuseiReadingMaster.Work(honmeiNo));
                sb.AppendLine($"仕事運・転職運を後押ししたいときは、六白金星や八白土星など「権威」「蓄財」を象徴する星の方位を意識すると、キャリアの基盤が安定しやすくなります。{DescribeKippouForTheme(chart, name)}");
                break;

            case "金運":
                sb.AppendLine(KyuseiReadingMaster.Money(honmeiNo));
                sb.AppendLine($"金運を後押ししたいときは、七赤金星や六白金星など金運の星の方位を意識した祐気取りが向いています。{DescribeKippouForTheme(chart, name)}");
                break;

            case "健康":
                // The health branch names no lucky directions at all, only directions to avoid,
                // plus the referral to medical care.
                sb.AppendLine(KyuseiReadingMaster.Health(honmeiNo));
                sb.AppendLine("健康運を保つには、本命殺・本命的殺・五黄殺・暗剣殺といった凶方位への長期滞在を避け、規則正しい生活リズムを心がけることが基本です。体調に不安がある場合は、必ず医療機関にご相談ください。");
                break;

            case "対人":
                sb.AppendLine(KyuseiReadingMaster.Interpersonal(honmeiNo));
                sb.AppendLine($"対人運を整えたいときは、四緑木星（縁・信用）の方位を意識すると、人間関係の摩擦が和らぎやすくなります。傾斜宮（{chart.KeishaName}）が示す内面の性質も踏まえ、無理に自分を変えるより、持ち味を活かせる人間関係を選ぶことが心地よさにつながります。");
                break;

            case "引越・移動":
                sb.AppendLine("引越・移動は、九星気学の中でも最も効果が大きいとされる開運行動です。年盤・月盤の両方で吉方となる方位・時期を選ぶことが基本方針になります。");
                sb.AppendLine($"{DescribeKippouForTheme(chart, name)}吉方位カレンダーで具体的な吉日・吉方位を確認しながら、余裕のあるスケジュールで計画することをおすすめします。");

                // The move theme is the only one that adds the Yukidori passage, and it always
                // uses the fixed key yd1.
                if (PremiumReadingLibrary.Enabled)
                {
                    var entry = YukidoriLibrary.Find("yd1");
                    if (entry != null)
                    {
                        AppendBlank(sb);
                        sb.AppendLine("【引越・祐気取りの深読み】");
                        sb.AppendLine(entry.Body);
                    }
                }
                break;

            default:
                sb.AppendLine($"{name}様の本命星（{chart.Honmei.ShortName}）と月命星（{chart.Getsumei.ShortName}）、傾斜宮（{chart.KeishaName}）を総合すると、{KyuseiReadingMaster.ActionGuideline(honmeiNo)}");
                sb.AppendLine(DescribeKippouForTheme(chart, name));
                break;
        }

        AppendBlank(sb);
    }

    /// <summary>
    /// This is the last section, so it adds no blank line, and Generate trims its final newline.
    /// </summary>
    private static void AppendClosing(StringBuilder sb, KyuseiChart chart, string name)
    {
        sb.AppendLine("【結びに】");
        sb.AppendLine($"{name}様の鑑定は、本命星（{chart.Honmei.Name}）・月命星（{chart.Getsumei.Name}）・傾斜宮（{chart.KeishaName}）を軸に、" +
                      "九星気学の伝統的な技法（同会法・吉方位・凶方位・象意）を組み合わせてお伝えしました。");
        sb.AppendLine("九星気学は、生まれ持った星の性質と、日々巡る方位の気をどう活かすかを読み解く技法です。ここでお伝えした内容は、これからの選択をより良いものにするための地図としてお使いください。将来の結果や成果を保証するものではなく、医療・法律・税務・投資などの専門的判断の代替にもなりません。健康・お金・契約など重要な決定については、必ず各分野の専門家にご相談ください。");
        sb.AppendLine("吉方位を活かし、凶方位を避けるという基本を続けることが、長い目で見た運気の底上げにつながります。");
    }

    private static void AppendCompatOverview(StringBuilder sb, KyuseiCompatibilityResult result, string nameA, string nameB)
    {
        sb.AppendLine("【相性鑑定の総論】");
        sb.AppendLine($"{nameA}様（本命星：{result.A.Honmei.Name}・月命星：{result.A.Getsumei.Name}）と{nameB}様（本命星：{result.B.Honmei.Name}・月命星：{result.B.Getsumei.Name}）の相性を、" +
                      "本命同士（主となる相性）・月命同士（内面の相性）・本命と月命の交差（参考の相性）という3つの層から読み解きます。");
        // TotalScore and Summary are used as given. The text calls the score out of 100 but does
        // not check its range.
        sb.AppendLine($"総合スコアは{result.TotalScore}点（100点満点）です。{result.Summary}");

        AppendBlank(sb);
    }

    private static void AppendCompatHonmei(StringBuilder sb, KyuseiCompatibilityResult result, string nameA, string nameB)
    {
        sb.AppendLine("【本命同士の相性（主）】");
        // The wording fixes the viewpoint as A's main star looking toward B's, matching the
        // relation label read from the result.
        sb.AppendLine($"{nameA}様の本命星（{result.A.Honmei.ShortName}）から見た{nameB}様の本命星（{result.B.Honmei.ShortName}）の関係は、{result.HonmeiRelationLabel}です。");
        sb.AppendLine(KyuseiReadingMaster.CompatibilityOverview(result.HonmeiRelation));
        sb.AppendLine("本命同士の相性は、日常的な付き合い方や第一印象、社会的な場での相性を主に映すとされます。二人の関係の土台となる部分です。");

        if (PremiumReadingLibrary.Enabled)
        {
            // The premium pair lookup uses the ordered pair of main-star numbers, with A first.
            var entry = CompatibilityLibrary.Find(result.A.Honmei.No, result.B.Honmei.No);
            if (entry != null)
            {
                AppendBlank(sb);
                sb.AppendLine("【本命同士の相性の深読み】");
                sb.AppendLine(entry.Body);
            }
        }

        AppendBlank(sb);
    }

    private static void AppendCompatGetsumei(StringBuilder sb, KyuseiCompatibilityResult result, string nameA, string nameB)
    {
        sb.AppendLine("【月命同士の相性（内面）】");
        sb.AppendLine($"{nameA}様の月命星（{result.A.Getsumei.ShortName}）から見た{nameB}様の月命星（{result.B.Getsumei.ShortName}）の関係は、{result.GetsumeiRelationLabel}です。");
        sb.AppendLine(KyuseiReadingMaster.CompatibilityOverview(result.GetsumeiRelation));
        sb.AppendLine("月命同士の相性は、家庭内でのプライベートな距離感や、心を許したときの感情のクセを映すとされます。長く付き合うほど、この内面の相性が実感として表れやすくなります。");

        AppendBlank(sb);
    }

    private static void AppendCompatCross(StringBuilder sb, KyuseiCompatibilityResult result, string nameA, string nameB)
    {
        sb.AppendLine("【交差の相性（参考）】");
        // The two cross relations are read in opposite directions: A's main star toward B's month
        // star, and B's main star toward A's month star. Both are labelled through the same table
        // as the single-chart relation.
        sb.AppendLine($"{nameA}様の本命星から見た{nameB}様の月命星の関係は{KyuseiStarTables.RelationLabel(result.CrossAbRelation)}、{nameB}様の本命星から見た{nameA}様の月命星の関係は{KyuseiStarTables.RelationLabel(result.CrossBaRelation)}です。");
        sb.AppendLine("交差の相性は、表の顔（本命星）と相手の内面（月命星）がどう噛み合うかを見る参考情報です。主となる本命同士・内面となる月命同士の相性を軸に、この交差の相性を補助的に読み添えることをおすすめします。");

        AppendBlank(sb);
    }

    private static void AppendCompatThemes(StringBuilder sb, KyuseiCompatibilityResult result)
    {
        sb.AppendLine("【テーマ別スコア】");
        // Theme scores are printed in the result's enumeration order. The advice always comes from
        // the main-star relation paired with the theme name, not from any theme-specific relation.
        foreach (var (theme, score) in result.ThemeScores)
        {
            sb.AppendLine($"・{theme}：{score}点 — {KyuseiReadingMaster.CompatibilityAdvice(result.HonmeiRelation, theme)}");
        }

        AppendBlank(sb);
    }

    private static void AppendCompatAdvice(StringBuilder sb, KyuseiCompatibilityResult result, string nameA, string nameB)
    {
        sb.AppendLine("【関係を良くするために】");
        // This is the last compatibility section, so it adds no blank line, and
        // GenerateCompatibility trims its final newline.
        sb.AppendLine(nameA + "様と" + nameB + "様の関係は、五行の巡り合わせによる傾向であり、良し悪しを断定するものではありません。殺気・死気にあたる組み合わせであっても、日々の心がけ次第で穏やかな関係を築くことは十分に可能です。");
        sb.AppendLine("お互いの本命星・月命星が示す性質を理解し合い、相手の得意なこと・苦手なことを尊重する姿勢が、どのような相性であっても関係を良くする一番の近道です。本鑑定は関係性の傾向を示す参考情報であり、将来の結果を保証するものではありません。大切な関係だからこそ、日々の対話を大切にしてください。");
    }

    // --- helpers ---

    private static Direction? FindDirectionOf(KyuseiPlate plate, int starNo)
    {
        // The linear scan returns the first direction whose star number matches, and null when the
        // plate does not hold that star.
        foreach (var (direction, star) in plate.Stars)
        {
            if (star == starNo)
            {
                return direction;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns one sentence that prefers the best directions, then the normal lucky directions, and
    /// finally a generic calendar suggestion when both lists are empty. Several theme branches
    /// embed its result.
    /// </summary>
    private static string DescribeKippouForTheme(KyuseiChart chart, string name)
    {
        if (chart.MaxKichiStars.Count > 0)
        {
            var starNames = string.Join("・", chart.MaxKichiStars.Select(no => KyuseiStarTables.Get(no).Name));
            return $"{name}様の最大吉方（{starNames}）の方位を選んで祐気取りや引っ越しを計画すると、より効果を高めやすくなります。";
        }

        if (chart.KichiStars.Count > 0)
        {
            var starNames = string.Join("・", chart.KichiStars.Select(no => KyuseiStarTables.Get(no).Name));
            return $"{name}様の吉方（{starNames}）の方位を選んで計画すると、良い後押しを得やすくなります。";
        }

        return "吉方位カレンダーで直近の吉方位を確認しながら計画することをおすすめします。";
    }

    /// <summary>
    /// Maps the resolved theme to the domain key used by HonmeiDomainLibrary. Labels outside the
    /// five listed fall to sogo.
    /// </summary>
    private static string DomainForTheme(string themeLabel) => themeLabel switch
    {
        "恋愛・結婚" => "renai",
        "仕事・転職" => "shigoto",
        "金運" => "kinun",
        "健康" => "kenko",
        "対人" => "taijin",
        _ => "sogo"
    };

    /// <summary>
    /// Gives the heading text for a domain key. An unknown key is shown as the raw key.
    /// </summary>
    private static string DomainLabel(string domainKey) => domainKey switch
    {
        "sogo" => "総合",
        "seikaku" => "性格",
        "renai" => "恋愛",
        "shigoto" => "仕事",
        "kinun" => "金運",
        "kenko" => "健康",
        "taijin" => "対人",
        _ => domainKey
    };

    /// <summary>
    /// Gives the purpose key used by KichihouEffectLibrary, which needs its own names for some
    /// themes.
    /// </summary>
    private static string PurposeForTheme(string themeLabel) => themeLabel switch
    {
        "恋愛・結婚" => "renai",
        "仕事・転職" => "shigoto",
        "金運" => "kinun",
        "健康" => "kenko",
        "対人" => "ningenkankei",
        _ => "ningenkankei"
    };

    /// <summary>
    /// Uses the same rule as DomainLabel: an unknown purpose key is shown as the raw key.
    /// </summary>
    private static string PurposeLabel(string purposeKey) => purposeKey switch
    {
        "renai" => "恋愛",
        "shigoto" => "仕事",
        "kinun" => "金運",
        "kenko" => "健康",
        "ningenkankei" => "人間関係",
        _ => purposeKey
    };

    /// <summary>
    /// An unmapped Gogyo value prints the generic word 五行 instead of throwing.
    /// </summary>
    private static string GogyoLabel(Gogyo gogyo) => gogyo switch
    {
        Gogyo.Water => "水",
        Gogyo.Wood => "木",
        Gogyo.Fire => "火",
        Gogyo.Earth => "土",
        Gogyo.Metal => "金",
        _ => "五行"
    };

    /// <summary>
    /// Each phrase ends in こと, so it fits both the equal-element sentence and the sentence built
    /// around を意識し.
    /// </summary>
    private static string GogyoAdvice(Gogyo gogyo) => gogyo switch
    {
        Gogyo.Water => "水分を整える生活習慣や、静かに考えごとをする時間を持つこと",
        Gogyo.Wood => "朝の光を浴びる、緑の多い場所で過ごすなど、伸びやかに成長する時間を持つこと",
        Gogyo.Fire => "適度に体を動かし、人前で表現する機会を持つなど、明るく発散する時間を持つこと",
        Gogyo.Earth => "規則正しい食生活と、地に足のついた生活リズムを整えること",
        Gogyo.Metal => "身の回りを整理整頓し、けじめのある予定管理を意識すること",
        _ => "生活リズムを整えること"
    };

    /// <summary>
    /// Matching is an ordinal substring test in either direction against ReadingThemes.All, and the
    /// first candidate in that collection's order wins. For example, an input of 恋愛 would match a
    /// candidate 恋愛・結婚 through the second test. Blank input, or input that matches no candidate,
    /// becomes 総合.
    /// </summary>
    private static string ResolveTheme(string? theme)
    {
        if (string.IsNullOrWhiteSpace(theme))
        {
            return "総合";
        }

        foreach (var candidate in ReadingThemes.All)
        {
            if (theme.Contains(candidate, StringComparison.Ordinal) ||
                candidate.Contains(theme, StringComparison.Ordinal))
            {
                return candidate;
            }
        }

        return "総合";
    }

    /// <summary>
    /// Writes the blank line that separates sections. Generate and GenerateCompatibility trim the
    /// one left at the end.
    /// </summary>
    private static void AppendBlank(StringBuilder sb)
    {
        sb.AppendLine();
    }
}
