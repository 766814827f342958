/*
 * Drives the practice features of the main Nine Star Ki screen on top of
 * FortuneShellViewModelBase. It loads appointments and revenue, and turns the last computed chart
 * (LastChart) into a mail draft, a JSON export, report lines, an assistant prompt and a social
 * summary without client names. Most commands first check TrialBlocked and then require LastChart,
 * and they show a status message instead of throwing when LastChart is absent. Batch CSV reading
 * calls the same _executeReading.ComputeChart for each row with the selected rule set. The
 * user-defined rule set round-trips between CalculationProfile and screen labels through
 * RuleSetAxisLabels.LabelOf and Parse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using CommunityToolkit.Mvvm.Input;
using FortuneKit.Application.Operations;
using FortuneKit.Application.Practice;
using FortuneKit.Domain;
using FortuneKit.Presentation.ViewModels;
using KyuseiPro.Application.Readings;
using KyuseiPro.Core.Domain;
using KyuseiPro.Core.Services;
using KyuseiPro.Presentation.Models;
using KyuseiPro.Text;

namespace KyuseiPro.Presentation.ViewModels;

public partial class ShellViewModel : FortuneShellViewModelBase
{
    // 検索・ページング状態をDBから読み直す
    private void LoadPractice()
    {
        // Initialization must finish before the appointment list is read, and revenue is refreshed
        // last; any exception here is swallowed, so the screen keeps whatever was loaded before
        // the failure.
        try
        {
            _initializePractice.ExecuteAsync().GetAwaiter().GetResult();
            Appointments.Clear();
            // Blocks synchronously on the async use case and requests 50 appointments; the list is
            // cleared first so repeated loads do not duplicate rows.
            foreach (var a in _listAppointments.ExecuteAsync(50).GetAwaiter().GetResult())
            {
                Appointments.Add(a);
            }

            // RefreshRevenue has its own catch, so revenue failures never reach the catch in this
            // method.
            RefreshRevenue();
        }
        catch { /* 未接続でも起動を継続する */ }
    }

    // 売上サマリを再集計する
    private void RefreshRevenue()
    {
        try
        {
            // The N0 format groups thousands and drops decimals, so 123456 becomes "123,456" in
            // cultures that use commas.
            RevenueSummaryDto r = _getRevenue.ExecuteAsync().GetAwaiter().GetResult();
            RevenueSummaryText =
                $"今月 {r.MonthCount} 件 / 今月売上 {r.MonthRevenue:N0} 円" +
                $"　｜　通算 {r.TotalCount} 件 / {r.TotalRevenue:N0} 円　｜　今後の予約 {r.UpcomingCount} 件";

            // Cleared before refilling with 12 months of data; if the query throws partway, the
            // list holds only what was added before the error.
            MonthlyRevenue.Clear();
            foreach (MonthlyRevenueDto m in _getMonthlyRevenue.ExecuteAsync(12).GetAwaiter().GetResult())
            {
                MonthlyRevenue.Add(m);
            }
        }
        catch
        {
            // Any failure in either query replaces the summary text with this fallback.
            RevenueSummaryText = "売上集計は利用できません（DB未接続）。";
        }
    }

    // 鑑定結果から鑑定人向けの書簡風メール下書きを生成する（送信はしない）
    [RelayCommand]
    private void GenerateMailDraft()
    {
        // The draft is only built into MailDraftText for the practitioner to copy; nothing is sent
        // from here.
        if (TrialBlocked("AI下書き生成"))
        {
            return;
        }

        if (LastChart is null)
        {
            MailDraftText = "鑑定実行後に下書きを生成できます。";
            return;
        }

        string name = LastChart.Profile.DisplayName;
        // A blank or whitespace BrandName falls back to the default brand text.
        string brand = string.IsNullOrWhiteSpace(BrandName) ? "九星気学 鑑定" : BrandName;
        // The practitioner name and contact lines are added only when non-blank, so an empty field
        // leaves no empty line; a null Presenter puts an empty string where the max-direction
        // stars would go.
        string draft =
            $"{name} 様\n\n" +
            $"この度は{brand}をご利用いただきありがとうございます。\n" +
            $"ご依頼の鑑定（テーマ: {IntakeThemeText}）の結果をお送りします。\n\n" +
            $"■ 骨格\n" +
            $"本命星 {LastChart.Honmei.Name}（{LastChart.Honmei.No}）・月命星 {LastChart.Getsumei.Name}（{LastChart.Getsumei.No}）・{LastChart.KeishaName}\n" +
            $"最大吉方: {Presenter?.MaxKichiStarsText}\n\n" +
            $"■ 所見の要約\n{FirstLines(PreviewText, 4)}\n\n" +
            $"詳しい鑑定書（PDF）を添付しております。ご不明点はお気軽にご返信ください。\n\n" +
            $"{(string.IsNullOrWhiteSpace(PractitionerName) ? "" : PractitionerName + "\n")}" +
            $"{(string.IsNullOrWhiteSpace(PractitionerContact) ? "" : PractitionerContact + "\n")}";

        MailDraftText = draft;
        StatusMessage = "鑑定書メールの下書きを生成しました（本文をコピーしてご利用ください）。";
    }

    // 直近の鑑定結果をJSONファイルへ書き出す
    [RelayCommand]
    private void ExportChartJson()
    {
        if (TrialBlocked("鑑定結果のエクスポート"))
        {
            return;
        }

        // Without a computed chart there is nothing to serialize, so only the export status is
        // set.
        if (LastChart is null)
        {
            JsonExportStatus = "鑑定実行後にエクスポートできます。";
            return;
        }

        try
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "KyuseiPro", "Exports");
            // CreateDirectory does nothing when the folder exists, so repeated exports reuse the
            // Documents\KyuseiPro\Exports folder.
            Directory.CreateDirectory(dir);

            // Each character that is not allowed in file names becomes a split point and is
            // replaced by "_", so a display name "A:B" yields "A_B" on Windows.
            string safeName = string.Join("_", LastChart.Profile.DisplayName.Split(Path.GetInvalidFileNameChars()));
            // The local timestamp to the second keeps repeated exports for the same client from
            // overwriting each other.
            string path = Path.Combine(dir, $"{safeName}_{DateTime.Now:yyyyMMdd_HHmmss}.json");

            // An anonymous object fixes the exported field set and order; the birth date is
            // written as yyyy-MM-dd and the gender as its enum name.
            var export = new
            {
                DisplayName = LastChart.Profile.DisplayName,
                BirthDate = LastChart.Profile.BirthDate.ToString("yyyy-MM-dd"),
                Gender = LastChart.Profile.Gender.ToString(),
                RuleSet = SelectedRuleSetName,
                Honmei = new { No = LastChart.Honmei.No, Name = LastChart.Honmei.Name },
                Getsumei = new { No = LastChart.Getsumei.No, Name = LastChart.Getsumei.Name },
                Nichimei = new { No = LastChart.Nichimei.No, Name = LastChart.Nichimei.Name },
                KeishaName = LastChart.KeishaName,
                YearKanshi = LastChart.YearKanshi,
                DayKanshi = LastChart.DayKanshi,
                KichiStars = LastChart.KichiStars,
                MaxKichiStars = LastChart.MaxKichiStars,
                BoundaryBasis = LastChart.BoundaryBasis,
                MastersUsed = LastChart.MastersUsed,
                EngineVersion = LastChart.EngineVersion
            };
            // System.Text.Json keeps the property names as declared here, and indented output
            // makes the file readable by hand.
            File.WriteAllText(path, JsonSerializer.Serialize(export, new JsonSerializerOptions { WriteIndented = true }));

            JsonExportStatus = $"JSONを書き出しました:\n{path}";
            StatusMessage = "鑑定結果JSONをエクスポートしました。";
        }
        catch (Exception ex)
        {
            // Failures are reported only in JsonExportStatus; StatusMessage keeps its previous
            // text.
            JsonExportStatus = $"エクスポートに失敗しました: {ex.Message}";
        }
    }

    // 鑑定人向けCSV一括鑑定（氏名,生年月日,性別）を実行し、結果を一覧に出す
    [RelayCommand]
    private void RunBatchReading()
    {
        if (TrialBlocked("CSV一括鑑定"))
        {
            return;
        }

        // Results from the previous run are cleared before the path is validated, so a bad path
        // also leaves the list empty.
        BatchResults.Clear();
        // Surrounding spaces and double quotes are stripped, so a path pasted as "C:\x.csv" with
        // its quotes still works.
        string path = BatchCsvPath.Trim().Trim('"');
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            BatchStatus = "CSVファイルのパスが正しくありません。氏名,生年月日,性別 のCSVを指定してください。";
            return;
        }

        try
        {
            string[] lines = File.ReadAllLines(path);
            int ok = 0;
            int total = 0;

            foreach (string line in lines)
            {
                // The comma split does not handle quoted fields, so each line must be plain
                // name,birthdate[,gender].
                string[] cols = line.Split(',', StringSplitOptions.TrimEntries);
                // A blank line splits into one column and is skipped along with a header row whose
                // first cell is 氏名 or name; skipped lines are not counted in total.
                if (cols.Length < 2 || cols[0] is "氏名" or "name")
                {
                    continue; // ヘッダー行・空行はスキップ
                }

                total++;
                string name = cols[0];
                // The date is parsed with the current culture; a row that fails still produces a
                // result row with only the error text and counts as a failure.
                if (!DateOnly.TryParse(cols[1], out DateOnly birthDate))
                {
                    BatchResults.Add(new BatchReadingRow(name, "", "", "", "生年月日の形式エラー"));
                    continue;
                }

                // A missing gender column becomes 不明, which maps to Unknown like any other
                // unrecognized value.
                string genderText = cols.Length > 2 ? cols[2] : "不明";
                Gender gender = genderText == "男" || genderText == "男性" ? Gender.Male
                    : genderText == "女" || genderText == "女性" ? Gender.Female
                    : Gender.Unknown;

                try
                {
                    // Every row uses the currently selected rule set and the 総合 theme, with null
                    // for the optional argument.
                    var chart = _executeReading.ComputeChart(new ReadingRequest(name, birthDate, null, gender, SelectedRuleSetId, "総合"));
                    BatchResults.Add(new BatchReadingRow(
                        name,
                        $"{chart.Honmei.ShortName}({chart.Honmei.No})",
                        $"{chart.Getsumei.ShortName}({chart.Getsumei.No})",
                        chart.KeishaName,
                        ""));
                    ok++;
                }
                catch (Exception ex)
                {
                    // A failure in one row is recorded with its message and the loop continues, so
                    // one bad client does not stop the batch.
                    BatchResults.Add(new BatchReadingRow(name, "", "", "", ex.Message));
                }
            }

            // Failures are derived as total minus ok; for example, 5 data rows with one bad date
            // and one compute error give 5 件中 3 件, 失敗 2 件.
            BatchStatus = $"{total} 件中 {ok} 件を計算しました（失敗 {total - ok} 件）。";
            StatusMessage = "CSV一括鑑定を実行しました。";
        }
        catch (Exception ex)
        {
            // Only file-level errors reach here, such as a failed read; per-row errors are caught
            // inside the loop.
            BatchStatus = $"一括鑑定でエラーが発生しました: {ex.Message}";
        }
    }

    // ユーザー定義流派の保存済み値を画面に読み出す
    private void LoadUserRuleSet()
    {
        // Fallback chain: the saved user profile, then the first catalog rule set's profile, then
        // a fixed default, so the screen always has values to show.
        CalculationProfile profile = _userRuleSetStore.Load()
            ?? _ruleSetCatalog.GetAll().FirstOrDefault()?.Profile
            ?? new CalculationProfile(
                YearBoundaryMode.RisshunExact, MonthBoundaryMode.SetsuExact, KippouSelectionMode.HonmeiAndGetsumei,
                true, false, true, true, true, FortuneCurveModel.StandardAction);

        // Each axis is shown as its display label; SaveUserRuleSet parses these same labels back
        // with RuleSetAxisLabels.Parse, so the two methods must use the same label table.
        UserYearBoundary = RuleSetAxisLabels.LabelOf(RuleSetAxisLabels.YearBoundary, profile.YearBoundary);
        UserMonthBoundary = RuleSetAxisLabels.LabelOf(RuleSetAxisLabels.MonthBoundary, profile.MonthBoundary);
        UserKippouSelection = RuleSetAxisLabels.LabelOf(RuleSetAxisLabels.KippouSelection, profile.KippouSelection);
        UserGetsumeiSatsu = RuleSetAxisLabels.LabelOf(RuleSetAxisLabels.UseGetsumeiSatsu, profile.UseGetsumeiSatsu);
        UserTeiiTaichu = RuleSetAxisLabels.LabelOf(RuleSetAxisLabels.UseTeiiTaichu, profile.UseTeiiTaichu);
        UserShonisatsu = RuleSetAxisLabels.LabelOf(RuleSetAxisLabels.UseShonisatsu, profile.UseShonisatsu);
        UserHourPlates = RuleSetAxisLabels.LabelOf(RuleSetAxisLabels.UseHourPlates, profile.UseHourPlates);
        UserPairSubstitution = RuleSetAxisLabels.LabelOf(RuleSetAxisLabels.UsePairSubstitutionForMaxKippou, profile.UsePairSubstitutionForMaxKippou);
        UserFortuneCurve = RuleSetAxisLabels.LabelOf(RuleSetAxisLabels.FortuneCurve, profile.FortuneCurve);
    }

    // 画面の設定をユーザー定義流派として保存する
    [RelayCommand]
    private void SaveUserRuleSet()
    {
        // The constructor arguments follow the same axis order as the fixed default in
        // LoadUserRuleSet: year, month, kippou selection, then the boolean switches, then the
        // fortune curve.
        var profile = new CalculationProfile(
            RuleSetAxisLabels.Parse(RuleSetAxisLabels.YearBoundary, UserYearBoundary),
            RuleSetAxisLabels.Parse(RuleSetAxisLabels.MonthBoundary, UserMonthBoundary),
            RuleSetAxisLabels.Parse(RuleSetAxisLabels.KippouSelection, UserKippouSelection),
            RuleSetAxisLabels.Parse(RuleSetAxisLabels.UseGetsumeiSatsu, UserGetsumeiSatsu),
            RuleSetAxisLabels.Parse(RuleSetAxisLabels.UseTeiiTaichu, UserTeiiTaichu),
            RuleSetAxisLabels.Parse(RuleSetAxisLabels.UseShonisatsu, UserShonisatsu),
            RuleSetAxisLabels.Parse(RuleSetAxisLabels.UseHourPlates, UserHourPlates),
            RuleSetAxisLabels.Parse(RuleSetAxisLabels.UsePairSubstitutionForMaxKippou, UserPairSubstitution),
            RuleSetAxisLabels.Parse(RuleSetAxisLabels.FortuneCurve, UserFortuneCurve));

        // The status text tells the user that the saved profile applies once the ユーザー定義 rule set
        // is chosen.
        _userRuleSetStore.Save(profile);
        UserRuleSetStatus = $"ユーザー定義流派を保存しました（{DateTime.Now:HH:mm}）。鑑定で『ユーザー定義』を選ぶと反映されます。";
        StatusMessage = "ユーザー定義流派を保存しました。";

        // ユーザー定義が選択中なら再計算に反映する
        if (SelectedRuleSetId == "USER_DEFINED")
        {
            // Recomputing only when USER_DEFINED is selected avoids replacing a chart made under
            // another rule set.
            RecomputeChart();
        }
    }

    // 画面のチャット用システムプロンプト：アプリガイド＋用語辞典(質問関連)＋今の鑑定
    protected override string BuildAssistantSystemPrompt(string question)
    {
        // The prompt is assembled in a fixed order: instructions, then the relevant guide entries,
        // then glossary entries, then the current chart; a section header is left out when it has
        // no entries.
        var sb = new StringBuilder();
        sb.AppendLine("あなたは九星気学鑑定ソフト『九星気学プロ鑑定ソフト』に組み込まれた、親切な日本語アシスタントです。");
        sb.AppendLine("下の【ガイド】【用語辞典】【今の鑑定】に書かれた範囲だけを根拠に、質問に直接関係することだけを簡潔に（目安2〜4文）答えてください。");
        sb.AppendLine("質問と関係のない機能の説明を混ぜないこと。根拠に無いことは推測せず、『鑑定結果の画面をご確認ください』『販売者へお問い合わせください』と案内すること。");
        sb.AppendLine("新しい運勢の予言や断定はしないこと。占いの最終的な判断はアプリの計算結果が正です。敬体で答えること。");
        sb.AppendLine();

        // Guide entries are chosen by plain substring matches against the question text.
        List<string> faq = SelectRelevantFaq(question);
        if (faq.Count > 0)
        {
            sb.AppendLine("【ガイド（アプリの使い方）】");
            foreach (string f in faq)
            {
                sb.AppendLine("・" + f);
            }

            sb.AppendLine();
        }

        // Glossary entries come from the same question text, matched on term labels.
        List<(string, string)> glossary = SelectRelevantGlossary(question);
        if (glossary.Count > 0)
        {
            sb.AppendLine("【用語辞典】");
            foreach ((string term, string def) in glossary)
            {
                sb.AppendLine($"・{term}：{def}");
            }

            sb.AppendLine();
        }

        sb.AppendLine("【今の鑑定(表示中の結果)】");
        // Always present, even before a reading, so the assistant can tell the user how to run
        // one.
        sb.AppendLine(CurrentChartSummaryForAi());
        return sb.ToString();
    }

    // 質問文に現れる語でガイドを絞る（足りなければ既定の2件）
    private static List<string> SelectRelevantFaq(string question)
    {
        // Each FAQ entry scores the number of its keys found in the question, and at most the top
        // 2 with a score above zero are kept; OrderByDescending is stable, so ties keep catalog
        // order, and an entry matching 3 keys outranks one matching 1.
        List<string> hit = MasterCatalog.Faq
            .Select(e => (e.Answer, Score: e.Keywords.Count(k => question.Contains(k, StringComparison.Ordinal))))
            .Where(x => x.Score > 0)
            .OrderByDescending(x => x.Score)
            .Take(2)
            .Select(x => x.Answer)
            .ToList();

        if (hit.Count == 0)
        {
            // With no match, catalog entries 0 and 5 are used as the default guide.
            hit = new List<string> { MasterCatalog.Faq[0].Answer, MasterCatalog.Faq[5].Answer };
        }

        return hit;
    }

    // 質問に現れる九星気学の用語で辞典を絞る（足りなければ基本用語）
    private static List<(string Term, string Def)> SelectRelevantGlossary(string question)
    {
        // Every term whose label appears in the question is included, with no cap on the count.
        List<(string, string)> hit = MasterCatalog.Glossary
            .Where(g => question.Contains(g.Label, StringComparison.Ordinal))
            .Select(g => (g.Label, g.Value))
            .ToList();

        if (hit.Count == 0)
        {
            // With no match, up to 8 entries whose labels contain any CoreGlossaryTerms word are
            // used, in catalog order.
            hit = MasterCatalog.Glossary
                .Where(g => CoreGlossaryTerms.Any(t => g.Label.Contains(t, StringComparison.Ordinal)))
                .Select(g => (g.Label, g.Value))
                .Take(8)
                .ToList();
        }

        return hit;
    }

    // 今の鑑定結果をAI向けに短い要約にする
    private string CurrentChartSummaryForAi()
    {
        var c = LastChart;
        if (c is null)
        {
            return "まだ鑑定が実行されていません。『鑑定実行』画面で生年月日・性別などを入力して鑑定すると、ここに結果が入ります。";
        }

        var sb = new StringBuilder();
        sb.AppendLine($"対象: {c.Profile.DisplayName} 様／本命星: {c.Honmei.Name}（{c.Honmei.No}）／月命星: {c.Getsumei.Name}（{c.Getsumei.No}）");
        sb.AppendLine($"傾斜: {c.KeishaName}／本命干支: {c.YearKanshi}");
        // An empty KichiStars list is written as なし rather than an empty string.
        sb.AppendLine($"吉方（本命基準）: {(c.KichiStars.Count == 0 ? "なし" : string.Join("、", c.KichiStars.Select(s => $"{KyuseiStarTables.Get(s).Name}（{s}）")))}");

        // The current year comes from the local clock; the yearly line is omitted when
        // AnnualFortunes has no entry for that year.
        int thisYear = DateTime.Now.Year;
        var annual = AnnualFortunes.FirstOrDefault(a => a.Year == thisYear);
        if (annual is not null)
        {
            sb.AppendLine($"今年({thisYear})の運勢: {KyuseiStarTables.PalaceName(annual.DoukaiPalace)}回座（{annual.PhaseName}）");
        }

        return sb.ToString();
    }

    // 九星気学向けの「鑑定テーマ＋鑑定結果の要旨」（氏名は含めない）
    protected override string? BuildSocialPostTopicSummary()
    {
        // Returns null when there is no chart; the summary never includes the display name.
        var c = LastChart;
        if (c is null)
        {
            return null;
        }

        var sb = new StringBuilder();
        sb.Append($"占術: 九星気学／鑑定テーマ: {IntakeThemeText}");
        sb.Append($"／本命星: {c.Honmei.Name}（{c.Honmei.No}）");
        sb.Append($"／月命星: {c.Getsumei.Name}（{c.Getsumei.No}）");
        sb.Append($"／傾斜: {c.KeishaName}");
        if (c.MaxKichiStars.Count > 0)
        {
            // Max-direction stars use short names and are omitted entirely when the list is empty.
            sb.Append($"／最大吉方(参考): {string.Join("・", c.MaxKichiStars.Select(s => KyuseiStarTables.Get(s).ShortName))}");
        }

        int thisYear = DateTime.Now.Year;
        var annual = AnnualFortunes.FirstOrDefault(a => a.Year == thisYear);
        if (annual is not null)
        {
            sb.Append($"／今年（{thisYear}年）の運勢: {annual.PhaseName}（{annual.Symbol}）");
        }

        return sb.ToString();
    }

    // 九星気学向けのハッシュタグの種語
    protected override IReadOnlyList<string> SocialPostHashtagSeeds { get; } = new[] { "九星気学", "星読み記" };

    // 投稿本文に出してはならない氏名（鑑定対象者・選択中の顧客）
    protected override IReadOnlyList<string>? SocialPostForbiddenTerms
    {
        // The list is rebuilt on every read from the current chart and the selected customer.
        get
        {
            var names = new List<string>();
            string? chartName = LastChart?.Profile.DisplayName;
            if (!string.IsNullOrWhiteSpace(chartName))
            {
                names.Add(chartName);
            }

            string? customerName = SelectedCustomer?.DisplayName;
            // A customer name equal to the chart name is not added twice; null is returned when
            // neither name is set.
            if (!string.IsNullOrWhiteSpace(customerName) && !names.Contains(customerName))
            {
                names.Add(customerName);
            }

            return names.Count > 0 ? names : null;
        }
    }

    // 鑑定結果プレビューとレポートの元データを作る
    public static IReadOnlyList<ReadingLineDto> BuildReportLines(KyuseiChart chart)
    {
        // The four basic lines always come first; the reference palace text is filled only when
        // KeishaReferencePalace has a value.
        var lines = new List<ReadingLineDto>
        {
            new("基本", "本命星", $"{chart.Honmei.Name}（{chart.Honmei.No}）", chart.YearKanshi),
            new("基本", "月命星", $"{chart.Getsumei.Name}（{chart.Getsumei.No}）", ""),
            new("基本", "日命星", $"{chart.Nichimei.Name}（{chart.Nichimei.No}）", chart.DayKanshi),
            new("基本", "傾斜", chart.KeishaName,
                chart.KeishaReferencePalace is { } rp ? "参考振替宮: " + KyuseiStarTables.PalaceName(rp) : ""),
        };

        // The hour star line appears only when JiseiStarNo has a value.
        if (chart.JiseiStarNo is { } js)
        {
            lines.Add(new("基本", "時命星", $"{KyuseiStarTables.Get(js).Name}（{js}）", ""));
        }

        // An empty star list is shown as "—" so the report row is never blank.
        lines.Add(new("吉方", "吉方（本命基準）",
            chart.KichiStars.Count == 0 ? "—" : string.Join("・", chart.KichiStars.Select(s => KyuseiStarTables.Get(s).ShortName)), ""));
        lines.Add(new("吉方", "最大吉方",
            chart.MaxKichiStars.Count == 0 ? "—" : string.Join("・", chart.MaxKichiStars.Select(s => KyuseiStarTables.Get(s).ShortName)), ""));

        // 生年盤 — 中宮星を出す
        var birthYear = chart.BirthYearPlate;
        // The birth-year plate row shows only the star in the center palace, plus the plate's
        // HaLabel.
        lines.Add(new("生年盤", birthYear.Label,
            "中宮 " + KyuseiStarTables.Get(birthYear.CenterStarNo).ShortName, birthYear.HaLabel));

        // The audit rows record the boundary basis, the masters used and the engine version, so a
        // report can be traced to how it was computed.
        lines.Add(new("監査", "境界判定", chart.BoundaryBasis, ""));
        lines.Add(new("監査", "使用master", chart.MastersUsed, chart.EngineVersion));

        // 領域別の読み
        lines.AddRange(BuildDomainReadingReportLines(chart));

        // 同会・殺のガイド全文をレポート末尾へ同梱
        lines.AddRange(BuildDoukaiFullGuideReportLines(chart));
        // The satsu guide does not depend on the chart and is always appended last.
        lines.AddRange(BuildSatsuFullGuideReportLines());

        return lines;
    }

    // 相性（マッチング）鑑定ビュー＋レポート（九星気学）
    public static IReadOnlyList<ReadingLineDto> BuildCompatibilityReportLines(KyuseiCompatibilityResult result)
    {
        KyuseiChart a = result.A, b = result.B;
        // Blank names fall back to お一人目 and お二人目 so the row labels stay readable.
        string an = string.IsNullOrWhiteSpace(a.Profile.DisplayName) ? "お一人目" : a.Profile.DisplayName;
        string bn = string.IsNullOrWhiteSpace(b.Profile.DisplayName) ? "お二人目" : b.Profile.DisplayName;

        // Both charts' main and monthly stars come first, then their elements, then the relation
        // rows; TotalScore is attached to the main-star relation row.
        var lines = new List<ReadingLineDto>
        {
            new("基本三星", $"{an}の本命星", $"{a.Honmei.Name}（{a.Honmei.No}）", $"月命：{a.Getsumei.Name}（{a.Getsumei.No}）"),
            new("基本三星", $"{bn}の本命星", $"{b.Honmei.Name}（{b.Honmei.No}）", $"月命：{b.Getsumei.Name}（{b.Getsumei.No}）"),
            new("五行", $"{an}の五行（本命／月命）", $"{GogyoKanji(a.Honmei.Element)}／{GogyoKanji(a.Getsumei.Element)}", ""),
            new("五行", $"{bn}の五行（本命／月命）", $"{GogyoKanji(b.Honmei.Element)}／{GogyoKanji(b.Getsumei.Element)}", ""),
            new("相性", "本命同士の相性（主）", result.HonmeiRelationLabel, $"総合スコア {result.TotalScore}点"),
            new("相性", "月命同士の相性（内面）", result.GetsumeiRelationLabel, ""),
            new("相性", "交差の相性（参考・A本命×B月命）", KyuseiStarTables.RelationLabel(result.CrossAbRelation), ""),
            new("相性", "交差の相性（参考・B本命×A月命）", KyuseiStarTables.RelationLabel(result.CrossBaRelation), ""),
        };

        // テーマ別スコア
        foreach ((string theme, int score) in result.ThemeScores)
        {
            // Theme scores are added in the order ThemeScores yields them.
            lines.Add(new("相性", $"テーマ別スコア：{theme}", $"{score}点", ""));
        }

        return lines;
    }

    // 五行を漢字1字にする
    private static string GogyoKanji(Gogyo gogyo) => gogyo switch
    {
        Gogyo.Water => "水",
        Gogyo.Wood => "木",
        Gogyo.Fire => "火",
        Gogyo.Earth => "土",
        Gogyo.Metal => "金",
        _ => "五行",
    };
}
