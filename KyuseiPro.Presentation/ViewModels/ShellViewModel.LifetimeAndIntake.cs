/*
 * Builds the reading texts for a consultation screen and links the customer list to the reading
 * intake form. The three static builders turn a computed chart, plus the engine's yearly rows
 * where needed, into flat lists of four-column reading lines in a fixed section order. The
 * lifetime report and the premium deep-dive group the same range of yearly rows into ten-year age
 * blocks, pick the best and worst year in each block the same way, and so stay aligned. On the
 * instance side, the customer list is loaded from the store, filled with sample customers when it
 * is empty on a launch with arguments, and mirrored into the group member list. A selected
 * customer can be copied into the intake fields, and those fields are parsed back into a reading
 * request.
 */
using FortuneKit.Application.Customers;
using FortuneKit.Application.Operations;
using FortuneKit.Domain;
using FortuneKit.Presentation.ViewModels;
using KyuseiPro.Application.Readings;
using KyuseiPro.Core.Domain;
using KyuseiPro.Core.Services;
using KyuseiPro.Presentation.Models;
using KyuseiPro.Text;
using KyuseiPro.Text.Library;

namespace KyuseiPro.Presentation.ViewModels;

/// <summary>
/// メインシェル — 顧客・一生鑑定・傾斜・吉方位・同会・年齢期・カレンダー。
/// FortuneKit の相談室導線（顧客選択→鑑定入力）を統合する。
/// </summary>
public partial class ShellViewModel : FortuneShellViewModelBase
{
    // 生涯リーディングテキスト組み立て
    public static IReadOnlyList<ReadingLineDto> BuildLifetimeReportLines(
        KyuseiChart chart, IKyuseiCalculationEngine engine)
    {
        // Kept as a local constant so the same text appears in the cycle section and in every age
        // block that contains a year with the natal star in the center palace.
        const string happousagariWisdom =
            "本命星が年盤（または月盤）の中宮に回座する年・月は「八方塞がり」と呼ばれ、どの方位を取っても凶方位となる特別な期間です。"
            + "エネルギー自体は一年（一月）の中でも最も強まりますが、外へ向けて動くよりも、内面の充実・健康管理・これまでの総点検に力を注ぐのが本来の過ごし方です。"
            + "新規の契約・引っ越し・大きな投資などは可能であれば時期をずらし、静観の姿勢で力を蓄えることで、次の「発展」の時期を力強く迎えられます。";

        var lines = new List<ReadingLineDto>();

        lines.Add(new ReadingLineDto(
            "一生の見取り図", "本命星", $"{chart.Honmei.Name}（{chart.Honmei.No}）",
            chart.YearKanshi));
        lines.Add(new ReadingLineDto(
            "一生の見取り図", "月命星", $"{chart.Getsumei.Name}（{chart.Getsumei.No}）", ""));
        lines.Add(new ReadingLineDto(
            "一生の見取り図", "傾斜", chart.KeishaName,
            chart.KeishaReferencePalace is { } keishaPalace
                ? $"参考振替宮: {KyuseiStarTables.PalaceName(keishaPalace)}"
                : ""));
        // An empty list of greatest lucky stars shows a dash instead of an empty joined string.
        lines.Add(new ReadingLineDto(
            "一生の見取り図", "最大吉方", chart.MaxKichiStars.Count == 0
                ? "—"
                : string.Join("・", chart.MaxKichiStars.Select(s => KyuseiStarTables.Get(s).ShortName)),
            ""));

        foreach (var palace in Enum.GetValues<Palace>())
        {
            // The middle value of the returned tuple is not needed here; only the phase name and
            // the symbol go into the line.
            var (phase, _, symbol) = KyuseiStarTables.DoukaiPhase(palace, chart.Calculation.FortuneCurve);
            lines.Add(new ReadingLineDto(
                "9年サイクルの読み方",
                $"{KyuseiStarTables.PalaceName(palace)}回座　{phase}",
                symbol,
                KyuseiReadingMaster.DoukaiTheme(palace)));
        }

        lines.Add(new ReadingLineDto(
            "9年サイクルの読み方",
            "八方塞がりの心得",
            "中宮回座の年・月",
            happousagariWisdom));

        // Each yearly row's age is its year minus the chart's setsu year, so the first row is age
        // 0.
        var annual = engine.BuildAnnualRange(chart, chart.SetsuYear, 101);

        // 10 年ブロック単位で鑑定本文とまとめを組み立てる
        var decadeGroups = annual
            .GroupBy(row => (row.Year - chart.SetsuYear) / 10)
            .OrderBy(g => g.Key);

        foreach (var decade in decadeGroups)
        {
            var rows = decade.ToList();
            var ages = rows.Select(row => row.Year - chart.SetsuYear).ToList();
            // A block with only one row gets a single-age label such as "100歳" instead of a range.
            var ageLabel = ages.Count > 1
                ? $"{ages.Min()}歳〜{ages.Max()}歳"
                : $"{ages[0]}歳";

            foreach (var row in rows)
            {
                var age     = row.Year - chart.SetsuYear;
                var goParts = new List<string>();
                if (row.YearPlate.GoousatsuDirection is { } gd)
                    goParts.Add($"五黄殺 {KyuseiStarTables.DirectionName(gd)}");
                if (row.YearPlate.AnkensatsuDirection is { } ad)
                    goParts.Add($"暗剣殺 {KyuseiStarTables.DirectionName(ad)}");
                if (row.YearPlate.HaDirection is { } hd)
                    goParts.Add($"{row.YearPlate.HaLabel} {KyuseiStarTables.DirectionName(hd)}");
                // The second column prefixes each age with its block label, so rows from the same
                // decade share a visible group. Any of the three year-plate directions that is
                // absent is left out. When none is present, a fixed line stating that no common
                // unlucky direction exists is used.
                lines.Add(new ReadingLineDto(
                    "年齢期年表",
                    $"{ageLabel}｜{age}",
                    $"{row.Year}年　{KyuseiStarTables.PalaceName(row.DoukaiPalace)}回座　{row.PhaseName}　{row.Symbol}",
                    goParts.Count == 0 ? "万人共通の凶方位なし" : string.Join("・", goParts)));
            }

            // Ties on score go to the earliest year in both orderings. If every year in the block
            // has the same score, the best and worst rows are the same year.
            var bestRow = rows.OrderByDescending(row => row.Score).ThenBy(row => row.Year).First();
            var worstRow = rows.OrderBy(row => row.Score).ThenBy(row => row.Year).First();

            var sb = new System.Text.StringBuilder();
            sb.Append($"最も運気が高まりやすいのは{bestRow.Year}年（{bestRow.Year - chart.SetsuYear}歳・{KyuseiStarTables.PalaceName(bestRow.DoukaiPalace)}回座・{bestRow.PhaseName}）です。{KyuseiReadingMaster.DoukaiTheme(bestRow.DoukaiPalace)}");

            // The low-point sentence is added only when it would name a different year than the
            // high point. This also drops it for single-year blocks.
            if (worstRow.Year != bestRow.Year)
                sb.Append($"\u3000一方、{worstRow.Year}年（{worstRow.Year - chart.SetsuYear}歳・{KyuseiStarTables.PalaceName(worstRow.DoukaiPalace)}回座・{worstRow.PhaseName}）は運気の底にあたる時期です。{KyuseiReadingMaster.DoukaiTheme(worstRow.DoukaiPalace)}");

            // A year counts as a center-palace year when its doukai palace is Center. All such
            // years in the block are listed together, followed once by the full guidance text.
            var happousagariYears = rows.Where(row => row.DoukaiPalace == Palace.Chu).ToList();
            if (happousagariYears.Count > 0)
            {
                var years = string.Join("・", happousagariYears.Select(row => $"{row.Year}年（{row.Year - chart.SetsuYear}歳）"));
                sb.Append($"\u3000{years}は八方塞がり（中宮回座）にあたります。{happousagariWisdom}");
            }

            lines.Add(new ReadingLineDto(
                "年齢期まとめ",
                ageLabel,
                $"{ages.Count}年間",
                sb.ToString()));
        }

        lines.Add(new ReadingLineDto(
            "傾斜と生涯テーマ",
            chart.KeishaName,
            chart.KeishaName,
            KyuseiReadingMaster.KeishaDescription(chart.KeishaPalace)));

        foreach (var star in chart.MaxKichiStars)
        {
            lines.Add(new ReadingLineDto(
                "吉方位の生涯活用指針",
                $"最大吉方：{KyuseiStarTables.Get(star).Name}（{star}）",
                "最大吉方",
                KyuseiReadingMaster.KippouEffect(star)));
        }

        // The greatest lucky stars already got their own lines above, so they are skipped here to
        // avoid listing a star twice.
        foreach (var star in chart.KichiStars.Where(s => !chart.MaxKichiStars.Contains(s)))
        {
            lines.Add(new ReadingLineDto(
                "吉方位の生涯活用指針",
                $"吉方：{KyuseiStarTables.Get(star).Name}（{star}）",
                "吉方",
                KyuseiReadingMaster.KippouEffect(star)));
        }

        lines.Add(new ReadingLineDto(
            "吉方位の生涯活用指針",
            "祐気取り",
            "実践法",
            "祐気取りとは、吉方位へ実際に出かけて良い気を心身に取り込む開運行動です。"
            + "効果を得るための目安として、自宅からおおむね50km以上離れ、現地に4時間以上滞在すること、"
            + "可能であれば1泊以上することが理想とされています。日帰りでも一定の効果は期待できますが、"
            + "距離と滞在時間を確保できるほど作用は大きくなるとされています。吉方位カレンダーで年盤・月盤・日盤の吉方が重なる日を選ぶと、"
            + "より効果的な祐気取りになります。"));

        lines.Add(new ReadingLineDto(
            "吉方位の生涯活用指針",
            "お水取り",
            "実践法",
            "お水取りとは、吉方位にある湧水や名水を汲み、9日間ほど朝晩に少しずついただく開運法です。"
            + "年盤・月盤・日盤（可能であれば時盤も）の吉方が重なるタイミングで水を汲むのが本式とされています。"
            + "遠方まで出向くのが難しい場合は、吉方位にある神社の御神水や、市販の名水を代用する簡易的な方法も広く行われています。"
            + "継続していただくことで、じわじわとした運気の底上げが期待できます。"));

        lines.Add(new ReadingLineDto(
            "吉方位の生涯活用指針",
            "引っ越し（方位取り）",
            "実践法",
            "引っ越し（方位取り）は、数ある開運行動の中でも最も効果が大きいとされる実践法です。"
            + "年盤・月盤の両方で吉方（少なくとも凶殺が付いていない方位）となるタイミングと方角を選ぶことが基本です。"
            + "現在の住まいから見た移転先の方位が最大吉方であれば理想的ですが、通常の吉方であっても、"
            + "五黄殺・暗剣殺・歳破・月破などの凶殺が重なっていなければ十分に効果が期待できます。"
            + "転居は人生の転機と重なりやすいため、余裕を持ったスケジュールで、吉方位カレンダーを参考にしながら計画することをおすすめします。"));

        return lines;
    }

    public static IReadOnlyList<ReadingLineDto> BuildLifetimePremiumDeepDiveLines(
        KyuseiChart chart, IKyuseiCalculationEngine engine)
    {
        var lines = new List<ReadingLineDto>();

        // When premium content is turned off, an empty list is returned and no engine work is
        // done.
        if (!PremiumReadingLibrary.Enabled)
        {
            return lines;
        }

        // 本命星 × 7 分野
        var honmeiDomains = new[] { "sogo", "seikaku", "renai", "shigoto", "kinun", "kenko", "taijin" };
        // The keys match the domain array exactly, so the indexer below always finds a label.
        var domainLabels = new Dictionary<string, string>
        {
            ["sogo"] = "総合",
            ["seikaku"] = "性格",
            ["renai"] = "恋愛",
            ["shigoto"] = "仕事",
            ["kinun"] = "金運",
            ["kenko"] = "健康",
            ["taijin"] = "対人",
        };

        foreach (var domain in honmeiDomains)
        {
            // A missing library entry returns null and simply skips that domain, so the section
            // can hold fewer than seven lines.
            var entry = HonmeiDomainLibrary.Find(chart.Honmei.No, domain);
            if (entry is not null)
            {
                lines.Add(new ReadingLineDto("本命星深読み", domainLabels[domain], entry.Title, entry.Body));
            }
        }

        // 同会 × 宮
        foreach (var palace in Enum.GetValues<Palace>())
        {
            var entry = DoukaiFortuneLibrary.Find(chart.Honmei.No, palace);
            if (entry is not null)
            {
                lines.Add(new ReadingLineDto("同会深読み", KyuseiStarTables.PalaceName(palace), entry.Title, entry.Body));
            }
        }

        // 年齢期
        var decadeGroups = engine.BuildAnnualRange(chart, chart.SetsuYear, 101)
            .GroupBy(row => (row.Year - chart.SetsuYear) / 10)
            .OrderBy(g => g.Key);

        foreach (var decade in decadeGroups)
        {
            var rows = decade.ToList();
            var ages = rows.Select(row => row.Year - chart.SetsuYear).ToList();
            var ageLabel = ages.Count > 1
                ? $"{ages.Min()}歳〜{ages.Max()}歳"
                : $"{ages[0]}歳";

            // Same tie-breaking as the lifetime summary, so both reports name the same best and
            // worst years for each block.
            var bestRow = rows.OrderByDescending(row => row.Score).ThenBy(row => row.Year).First();
            var worstRow = rows.OrderBy(row => row.Score).ThenBy(row => row.Year).First();

            // The entry is looked up by the palace of the best year, not by the year itself. Two
            // blocks whose best years fall in the same palace therefore repeat the same text.
            var bestEntry = DoukaiFortuneLibrary.Find(chart.Honmei.No, bestRow.DoukaiPalace);
            if (bestEntry is not null)
            {
                lines.Add(new ReadingLineDto("年齢期深読み", $"{ageLabel}｜運気の高まる年", bestEntry.Title, bestEntry.Body));
            }

            if (worstRow.Year != bestRow.Year)
            {
                var worstEntry = DoukaiFortuneLibrary.Find(chart.Honmei.No, worstRow.DoukaiPalace);
                if (worstEntry is not null)
                {
                    lines.Add(new ReadingLineDto("年齢期深読み", $"{ageLabel}｜運気の底の年", worstEntry.Title, worstEntry.Body));
                }
            }
        }

        // 傾斜（後天方位星）× 3 分野
        var keishaDomains = new[] { "seikaku", "taijin", "shigoto" };
        var keishaLabels = new Dictionary<string, string>
        {
            ["seikaku"] = "性格",
            ["taijin"] = "対人",
            ["shigoto"] = "仕事",
        };

        foreach (var domain in keishaDomains)
        {
            // Looked up by the chart's keisha palace. The reference palace shown in the overview
            // section is not used here.
            var entry = KeishaLibrary.Find(chart.KeishaPalace, domain);
            if (entry is not null)
            {
                lines.Add(new ReadingLineDto("傾斜深読み", keishaLabels[domain], entry.Title, entry.Body));
            }
        }

        return lines;
    }

    // ── 相談導線（FortuneKit 統合）────────────────────────────

    /// <summary>
    /// リーディング入力欄から ReadingRequest を構築する。
    /// エラー時は null を返し、out string error にメッセージを格納する。
    /// </summary>
    public ReadingRequest? BuildReadingRequestFromIntake(out string? error)
    {
        error = null;
        // The input is trimmed and accepted with slashes or hyphens, with or without zero padding.
        // For example, "1985/6/15" and "1985-06-15" both parse, while "1985.06.15" fails and
        // produces the error message.
        if (!TryParseDate(IntakeBirthDateText, out var birthDate))
        {
            error = "生年月日は yyyy/MM/dd 形式で入力してください。";
            return null;
        }

        // A blank or unparsable time becomes null rather than an error, so the request can be
        // built without a birth time. Parsing follows the current culture.
        TimeOnly? birthTime = TimeOnly.TryParse(IntakeBirthTimeText.Trim(), out var t) ? t : null;

        // Only these exact strings after trimming are recognised; anything else, including "不明",
        // becomes Unknown. GenderLabel's output therefore parses back to the same value when a
        // stored customer is applied to the intake.
        var gender = IntakeGenderText.Trim() switch
        {
            "男" or "男性" => Gender.Male,
            "女" or "女性" => Gender.Female,
            _ => Gender.Unknown,
        };

        // Blank name and theme fields fall back to fixed defaults, so only the birth date can make
        // the request fail.
        var name = string.IsNullOrWhiteSpace(IntakeDisplayName) ? "ご相談者" : IntakeDisplayName.Trim();
        var theme = string.IsNullOrWhiteSpace(IntakeThemeText) ? "総合" : IntakeThemeText.Trim();

        return new ReadingRequest(name, birthDate, birthTime, gender, SelectedRuleSetId, theme);
    }

    private void LoadCustomers()
    {
        // The list is cleared first, so a failure part-way through the search leaves only the
        // customers added before it.
        Customers.Clear();
        try
        {
            // Both calls block the calling thread until they finish. The store is initialized
            // before it is searched.
            _initializeCustomerStore.ExecuteAsync().GetAwaiter().GetResult();
            var items = _searchCustomers.ExecuteAsync(
                new CustomerSearchQuery(string.Empty, 100, 0)).GetAwaiter().GetResult();
            foreach (var dto in items)
            {
                Customers.Add(new CustomerListItem(
                    dto.CustomerId, dto.DisplayName, dto.Kana,
                    dto.BirthDate, dto.BirthTime,
                    GenderLabel(dto.Gender),
                    string.IsNullOrWhiteSpace(dto.LastReadingTheme) ? "未実行" : dto.LastReadingTheme));
            }
        }
        catch (Exception exception)
        {
            StatusMessage = "顧客一覧を読み込めませんでした: " + exception.Message;
        }

        // Samples are added only when the list ended up empty and the process was started with at
        // least one command-line argument.
        if (Customers.Count == 0 && IsDiagnosticLaunch())
        {
            foreach (var sample in SampleCustomers())
            {
                Customers.Add(sample);
            }
        }

        // The group members are rebuilt after the samples are added, so they always mirror the
        // final customer list, samples included.
        GroupMembers.Clear();
        foreach (var c in Customers)
        {
            GroupMembers.Add(new SelectableMember(c));
        }
    }

    /// <summary>
    /// The first element returned by GetCommandLineArgs is the program itself, so any extra
    /// argument makes this true.
    /// </summary>
    private static bool IsDiagnosticLaunch() => Environment.GetCommandLineArgs().Length > 1;

    private static IEnumerable<CustomerListItem> SampleCustomers() =>
    [
        new("C-001", "佐藤 太郎", "サトウ タロウ", new DateOnly(1985, 6, 15), null, "男", "総合"),
        new("C-002", "鈴木 花子", "スズキ ハナコ", new DateOnly(1987, 9, 22), null, "女", "恋愛・結婚"),
        new("C-003", "田中 美咲", "タナカ ミサキ", new DateOnly(1990, 2, 3), null, "女", "仕事・転職"),
        new("C-004", "山本 健", "ヤマモト ケン", new DateOnly(1978, 11, 22), null, "男", "総合"),
        new("C-005", "高橋 優子", "タカハシ ユウコ", new DateOnly(1992, 4, 10), null, "女", "金運"),
        new("C-006", "伊藤 隆", "イトウ タカシ", new DateOnly(1972, 8, 30), null, "男", "仕事・転職"),
        new("C-007", "小林 美智子", "コバヤシ ミチコ", new DateOnly(1965, 3, 25), null, "女", "健康"),
        new("C-008", "中村 駿", "ナカムラ シュン", new DateOnly(2000, 7, 7), null, "男", "未実行"),
    ];

    private void ApplyCustomerToIntake(CustomerListItem? customer)
    {
        if (customer is null)
        {
            return;
        }

        IntakeDisplayName = customer.DisplayName;
        IntakeBirthDateText = customer.BirthDate.ToString("yyyy/MM/dd");
        // A missing birth time clears the field rather than leaving the previous customer's value.
        IntakeBirthTimeText = customer.BirthTime?.ToString("HH:mm") ?? string.Empty;
        IntakeGenderText = customer.GenderLabel;
    }

    /// <summary>
    /// Normalizes CRLF to LF, drops lines that are blank after trimming, and keeps the first given
    /// number of the rest. For example, "a\r\n\r\nb\nc" with 2 gives "a\nb". Empty or
    /// whitespace-only input returns a placeholder message instead.
    /// </summary>
    private static string FirstLines(string text, int lines)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return "（鑑定文は未生成です）";
        }

        return string.Join("\n", text.Replace("\r\n", "\n").Split('\n')
            .Where(l => l.Trim().Length > 0).Take(lines));
    }

    private static string GenderLabel(Gender gender) => gender switch
    {
        Gender.Male => "男",
        Gender.Female => "女",
        _ => "不明",
    };

    private static bool TryParseDate(string text, out DateOnly date) =>
        DateOnly.TryParseExact(text.Trim(), ["yyyy/MM/dd", "yyyy/M/d", "yyyy-MM-dd", "yyyy-M-d"],
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out date);

    public static IReadOnlyList<ReadingLineDto> BuildDomainReadingReportLines(
        KyuseiChart chart)
    {
        var lines = new List<ReadingLineDto>();
        // Emits one line per direction, in enum order. Each direction is read through its fixed
        // star and that star's relation to the natal star.
        foreach (var direction in Enum.GetValues<Direction>())
        {
            var domainStar = KyuseiStarTables.FixedStarOf(direction);
            var domainInfo = KyuseiStarTables.Get(domainStar);
            // Stars with no entry in the life-domain table fall back to the general theme label
            // instead of throwing.
            var domainTheme = DirectionLifeDomains.GetValueOrDefault(domainStar, "総合");
            var relation = KyuseiStarTables.Relation(chart.Honmei.No, domainStar);
            var relationLabel = KyuseiStarTables.RelationLabel(relation);
            lines.Add(new ReadingLineDto(
                "領域リーディング",
                $"{KyuseiStarTables.DirectionName(direction)}｜{domainTheme}",
                $"後天定位 {domainInfo.ShortName}（{domainInfo.No}）－ 本命星との関係は{relationLabel}",
                $"{domainInfo.Keywords}。適職の例: {domainInfo.Occupations}。{KyuseiReadingMaster.CompatibilityOverview(relation)}"));
        }
        return lines;
    }
}
