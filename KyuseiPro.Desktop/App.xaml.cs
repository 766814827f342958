/*
 * Boots the WPF application and, before any window exists, sends the command line to one of many
 * headless modes. OnStartup fixes the Gregorian culture, applies the skin and builds one
 * dependency-injection container from ConfigureServices. It then tests the arguments in a fixed
 * order, runs the first matching mode and calls Shutdown with an exit code instead of opening a
 * window. The helpers resolve their collaborators from that container, and most drive the
 * singleton ShellViewModel through the same intake fields and RecomputeChart call the GUI uses,
 * writing their output plus a JSON or text result to the requested path. Only when no mode matches
 * does it check the local model, pick an opening screen, show MainWindow and start the update
 * check.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using FortuneKit.Application.Customers;
using FortuneKit.Application.Operations;
using FortuneKit.Application.Practice;
using FortuneKit.Application.Startup;
using FortuneKit.Diagnostics;
using FortuneKit.Domain;
using FortuneKit.LocalAi;
using FortuneKit.Licensing;
using FortuneKit.Security;
using FortuneKit.Wpf;
using FortuneKit.Data.Sqlite;
using FortuneKit.Data.Customers;
using FortuneKit.Data.Practice;
using KyuseiPro.Application.Operations;
using KyuseiPro.Application.RuleSets;
using KyuseiPro.Core.Domain;
using KyuseiPro.Core.Services;
using KyuseiPro.Presentation.Navigation;
using KyuseiPro.Presentation.ViewModels;
using KyuseiPro.Rulesets;
using KyuseiPro.Pdf;
using KyuseiPro.Desktop.Rendering;
using KyuseiPro.Text;
using KyuseiPro.Application.Readings;
using Microsoft.Extensions.DependencyInjection;

namespace KyuseiPro.Desktop;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Built once in OnStartup before any argument is tested, because every headless mode and the
    /// GUI resolve services from it. It stays null if startup throws before the build, which is why
    /// OnExit disposes it with a null check.
    /// </summary>
    private ServiceProvider? _serviceProvider;
    /// <summary>
    /// Upper bound for --years in the two theme life-map exports; a value outside 1 to this number
    /// is rejected before any PDF work. For example --years 25 fails with an error line, while
    /// --years 20 is accepted.
    /// </summary>
    private const int MaxThemeLifeMapCliYears = 20;

    /// <summary>
    /// Every command-line branch below returns right after Shutdown, so the modes exclude each
    /// other and the first match wins. A run that passes both --license-keygen and --self-test only
    /// generates keys, because the keygen test comes first.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        // 暦計算の前提としてグレゴリオ暦のカルチャを保証してからウィンドウを構築する。
        FortuneKit.Application.Startup.AppCulture.EnsureGregorianCalendar();

        // base.OnStartup runs after the culture is fixed, so the Startup event it raises already
        // sees the Gregorian calendar.
        base.OnStartup(e);

        FortuneKit.Wpf.FortuneSkin.Apply(this);
        // The accent colour is applied only while the skin reports itself active; otherwise the
        // WPF UI accent keeps its default.
        if (FortuneKit.Wpf.FortuneSkin.IsActive)
        {
            Wpf.Ui.Appearance.ApplicationAccentColorManager.Apply(
                System.Windows.Media.Color.FromRgb(0x0E, 0x6E, 0x5C),
                Wpf.Ui.Appearance.ApplicationTheme.Light,
                false);
        }

        // The static premium-library switch is set from the edition flag before the container is
        // built, so no service created afterwards can see the library in its previous state.
        KyuseiPro.Text.Library.PremiumReadingLibrary.Enabled = AppEdition.IsPremium;

        // The container is built before argument parsing because the licence, self-test and export
        // modes all need resolved use cases. Singletons are only created on their first
        // resolution, so a mode that never asks for the GUI services never creates them.
        var services = new ServiceCollection();
        ConfigureServices(services);
        _serviceProvider = services.BuildServiceProvider();

        // --license-keygen [out-dir] : ライセンス用の鍵ペアを生成する。GUI は起動しない。
        var keygenDir = TryGetArgValue(e.Args, "--license-keygen");
        // TryGetArgValue returns null both when the flag is absent and when nothing usable follows
        // it, so key generation runs only when a directory value follows --license-keygen.
        if (keygenDir is not null)
        {
            LicenseCli.GenerateKeys(keygenDir);
            // The exit code is 0 whatever GenerateKeys did, because its outcome is not inspected
            // here.
            Shutdown(0);
            return;
        }

        // --license-issue --request <code> [--reason purchase|beta] [--out file] :
        // ライセンストークンを発行する (秘密鍵が必要)。
        if (e.Args.Contains("--license-issue"))
        {
            // Missing --key, --request and --out values are passed through as null, leaving their
            // handling to LicenseCli; only --reason has a default, purchase.
            LicenseCli.IssueToken(
                TryGetArgValue(e.Args, "--key"),
                TryGetArgValue(e.Args, "--request"),
                TryGetArgValue(e.Args, "--reason") ?? "purchase",
                TryGetArgValue(e.Args, "--out"));
            Shutdown(0);
            return;
        }

        // --license-batch [--count N] [--out file] [--prefix KYP] :
        // 販売用シリアルを一括生成する。
        if (e.Args.Contains("--license-batch"))
        {
            var countArg = TryGetArgValue(e.Args, "--count");
            // A missing or non-numeric --count falls back to 100. A numeric value, including zero
            // or a negative number, is passed through unchanged, and the serial prefix defaults to
            // KYP.
            var batchCount = int.TryParse(countArg, out var bc) ? bc : 100;
            LicenseCli.GenerateBatch(TryGetArgValue(e.Args, "--key"), batchCount, TryGetArgValue(e.Args, "--out"), TryGetArgValue(e.Args, "--prefix") ?? "KYP");
            Shutdown(0);
            return;
        }

        // --license-request <file> : 手動アクティベーションの要求コードをファイルに書く。
        var request = TryGetArgValue(e.Args, "--license-request");
        if (request is not null)
        {
            // The serial input joins the machine name and the current user name with a vertical
            // bar, so the same PC and account always produce the same input for the request code
            // under the fixed PRO-LICENSE product id.
            var serial = Environment.MachineName + "|" + Environment.UserName;
            var dto = _serviceProvider.GetRequiredService<CreateManualActivationRequestUseCase>()
                .Execute("PRO-LICENSE", serial);
            // The request code is written as bare text with no trailing newline, and an existing
            // file at that path is overwritten.
            File.WriteAllText(request, dto.RequestCode);
            Shutdown(0);
            return;
        }

        // --license-activate <token> [--out file] : トークンを検証・保存し結果を
        // 画面とファイルに書く。
        var activateToken = TryGetArgValue(e.Args, "--license-activate");
        if (activateToken is not null)
        {
            // The token is trimmed first, so a value pasted with surrounding spaces or a trailing
            // newline is still checked as the same token.
            var status = _serviceProvider.GetRequiredService<ActivateLicenseUseCase>()
                .Execute(activateToken.Trim());
            // One line carries the outcome to both the console and, when --out is given, a file,
            // and the exit code mirrors it: 0 when activated, 1 otherwise, so scripts can branch
            // on either.
            var line = status.IsActivated ? "ACTIVATED: " + status.Detail : "FAILED: " + status.Detail;
            System.Console.WriteLine(line);
            var outPath = TryGetArgValue(e.Args, "--out");
            if (outPath is not null)
            {
                File.WriteAllText(outPath, line + System.Environment.NewLine);
            }
            Shutdown(status.IsActivated ? 0 : 1);
            return;
        }

        // --download-model [<result-file>] : ローカルAIモデルを事前ダウンロードする (headless)。
        // 既に配置済みならそのまま終わる。
        if (e.Args.Contains("--download-model"))
        {
            // The value after --download-model is optional; a following flag or nothing yields
            // null, and then the result line is only printed to the console.
            var resultPath = TryGetArgValue(e.Args, "--download-model");
            var downloader = new LocalModelDownloader(KyuseiAppPlatform.LocalAi);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            bool ok;
            string line;
            try
            {
                // DownloadAsync is started on the thread pool and waited on synchronously.
                // Awaiting it directly while blocking here would post its continuations to the UI
                // thread that is itself blocked, and the call would never finish.
                ok = System.Threading.Tasks.Task.Run(() => downloader.DownloadAsync()).GetAwaiter().GetResult();
                // The line records the returned outcome and, separately, whether the model file is
                // present afterwards, plus the target path and elapsed time, so both facts can be
                // checked from one line.
                line = $"{(ok ? "OK" : "FAIL")} present={downloader.IsModelPresent()} target={downloader.TargetPath} elapsed={sw.Elapsed}";
            }
            catch (System.Exception ex)
            {
                // Any exception becomes a FAIL line with the exception type and message and exit
                // code 1, instead of an unhandled crash during startup.
                ok = false;
                line = "FAIL " + ex.GetType().Name + ": " + ex.Message;
            }
            System.Console.WriteLine(line);
            if (!string.IsNullOrWhiteSpace(resultPath))
            {
                File.WriteAllText(resultPath, line + System.Environment.NewLine);
            }
            Shutdown(ok ? 0 : 1);
            return;
        }

        var selfTestPath = TryGetArgValue(e.Args, "--self-test");
        if (selfTestPath is not null)
        {
            // The self-test needs a result file path. With --trial the shell is put in trial state
            // before its startup state is recorded, and the exit code is 0 even when golden checks
            // fail, because the PASS or FAIL verdict lives only in the JSON file.
            RunSelfTest(_serviceProvider, selfTestPath, e.Args.Contains("--trial"));
            Shutdown(0);
            return;
        }

        // --kichihou-test [--birth][--from][--to][--direction][--out] : 祐気取り/吉方位カレンダーの命式・検索結果をHeadlessで検証する。
        if (TryGetArgValue(e.Args, "--kichihou-test") is not null || e.Args.Contains("--kichihou-test"))
        {
            // The test above accepts the flag bare or with a value; its value is never used. The
            // Contains test catches the bare flag, which TryGetArgValue reports as null, and every
            // search option is optional with defaults inside RunKichihouTest.
            RunKichihouTest(
                _serviceProvider,
                TryGetArgValue(e.Args, "--birth"),
                TryGetArgValue(e.Args, "--from"),
                TryGetArgValue(e.Args, "--to"),
                TryGetArgValue(e.Args, "--direction"),
                TryGetArgValue(e.Args, "--out"));
            Shutdown(0);
            return;
        }

        // --moving-test [--birth][--gender][--from-year][--to-year][--direction] : 引越しナビ(年月吉方検索)をHeadlessで検証する。
        if (TryGetArgValue(e.Args, "--moving-test") is not null || e.Args.Contains("--moving-test"))
        {
            // Entered the same way as the lucky-day test, with the flag bare or carrying an unused
            // value; the gender and year range defaults are chosen inside RunMovingTest.
            RunMovingTest(
                _serviceProvider,
                TryGetArgValue(e.Args, "--birth"),
                TryGetArgValue(e.Args, "--gender"),
                TryGetArgValue(e.Args, "--from-year"),
                TryGetArgValue(e.Args, "--to-year"),
                TryGetArgValue(e.Args, "--direction"),
                TryGetArgValue(e.Args, "--out"));
            Shutdown(0);
            return;
        }

        // --ai-test <file> : 組込みローカルAI整文を headless 検証する (結果はJSON 1件保存)。
        var aiTestPath = TryGetArgValue(e.Args, "--ai-test");
        if (aiTestPath is not null)
        {
            // The AI test needs a file path. The separate --ai-test-short flag, read inside
            // RunAiTest, switches the input from a computed reading to a fixed short sample.
            RunAiTest(_serviceProvider, aiTestPath);
            Shutdown(0);
            return;
        }

        // --chat-test <file> [--q <質問>] : ローカルAI サポートチャットを headless 検証する (結果はJSON 1件保存)。
        var chatTestPath = TryGetArgValue(e.Args, "--chat-test");
        if (chatTestPath is not null || e.Args.Contains("--chat-test"))
        {
            // Unlike the AI test, the chat test also runs on a bare flag: the result then goes to
            // a fixed JSON file in the temp folder, and the question defaults to a fixed sample
            // question about one of the directional terms.
            RunChatTest(_serviceProvider, chatTestPath ?? Path.Combine(Path.GetTempPath(), "kyusei-chat-test.json"),
                TryGetArgValue(e.Args, "--q") ?? "五黄殺って何ですか？");
            Shutdown(0);
            return;
        }

        // --seed-customers <n> : 検証用サンプル顧客 n 件を作成して終了する (headless検証用)。
        var seedCountArg = TryGetArgValue(e.Args, "--seed-customers");
        if (seedCountArg is not null)
        {
            // A non-numeric count falls back to 6, and RunSeedCustomers clamps it to between 1 and
            // 6, so --seed-customers 0 creates one customer and 50 creates six.
            RunSeedCustomers(_serviceProvider, int.TryParse(seedCountArg, out var seedCount) ? seedCount : 6);
            Shutdown(0);
            return;
        }

        // --social-test <file> : SNS共有投稿文生成 (ローカル整文) を headless 検証する (結果はJSON 1件保存)。
        var socialTestPath = TryGetArgValue(e.Args, "--social-test");
        if (socialTestPath is not null)
        {
            RunSocialPostTest(_serviceProvider, socialTestPath);
            Shutdown(0);
            return;
        }

        // --render-ui <file.png> [--screen chart|compatibility|details|hour|jiban|tools|kichihou|yukidori|takujitsu|moving|hikkoshi|movingnavi] :
        // 社内検証用のヘッドレスUI描画検証。指定画面の画面状態を既存導線で作ってから
        // MainWindowを描画し、PNG保存する。
        var renderUiPath = TryGetArgValue(e.Args, "--render-ui");
        if (renderUiPath is not null)
        {
            // The screen defaults to chart. The intake values, rule set, trial flag, life-map
            // range and drill-down year are all optional and override the shell only when present.
            RenderUi(
                _serviceProvider,
                renderUiPath,
                TryGetArgValue(e.Args, "--screen") ?? "chart",
                TryGetArgValue(e.Args, "--birth"),
                TryGetArgValue(e.Args, "--time"),
                TryGetArgValue(e.Args, "--name"),
                TryGetArgValue(e.Args, "--gender"),
                TryGetArgValue(e.Args, "--ruleset"),
                e.Args.Contains("--trial"),
                TryGetArgValue(e.Args, "--lifemap-range"),
                TryGetArgValue(e.Args, "--selected-year"));
            Shutdown(0);
            return;
        }

        // --export-sample-pdf <dir> : サンプル鑑定データからA4鑑定書を実際に出力する (版面の目視検証用)。
        // 任意引数 --pdf-kind summary|standard|lifetime|houi|compatibility で種類を切り替える。
        var samplePdfDir = TryGetArgValue(e.Args, "--export-sample-pdf");
        if (samplePdfDir is not null)
        {
            // The report kind, trial watermark flag and design theme are optional; an unknown or
            // missing kind gives the standard report.
            ExportSamplePdf(
                _serviceProvider,
                samplePdfDir,
                TryGetArgValue(e.Args, "--pdf-kind"),
                e.Args.Contains("--trial"),
                TryGetArgValue(e.Args, "--design-theme"));
            Shutdown(0);
            return;
        }

        // --export-calendar-pdf <dir> [--year <yyyy>] : 九星気学カレンダー(1年分PDF)を実際に出力する。
        var calendarPdfDir = TryGetArgValue(e.Args, "--export-calendar-pdf");
        if (calendarPdfDir is not null)
        {
            // The export helpers return true only when their exporter reports an output path, and
            // the exit code follows: 0 on success, 1 when nothing was written or the edition
            // blocks the feature.
            var ok = ExportKoyomiPdf(_serviceProvider, calendarPdfDir, TryGetArgValue(e.Args, "--year"));
            Shutdown(ok ? 0 : 1);
            return;
        }

        // --export-takujitsu-pdf <dir> [--birth][--from][--days][--direction] : 吉日選定レポートPDF。
        var takujitsuPdfDir = TryGetArgValue(e.Args, "--export-takujitsu-pdf");
        if (takujitsuPdfDir is not null)
        {
            // The helper starts from today and covers 90 days when --from or --days is missing; a
            // direction not among the eight Japanese direction words leaves the search unfiltered.
            var ok = ExportTakujitsuReportPdf(
                _serviceProvider,
                takujitsuPdfDir,
                TryGetArgValue(e.Args, "--birth"),
                TryGetArgValue(e.Args, "--from"),
                TryGetArgValue(e.Args, "--days"),
                TryGetArgValue(e.Args, "--direction"));
            Shutdown(ok ? 0 : 1);
            return;
        }

        // --export-techo-pdf <dir> [--birth][--year] : 開運手帳・年間版PDF。
        var techoPdfDir = TryGetArgValue(e.Args, "--export-techo-pdf");
        if (techoPdfDir is not null)
        {
            // The year defaults to the current year; a missing birth date falls back to the fixed
            // default inside ComputeCliChart.
            var ok = ExportKaiunTechoPdf(
                _serviceProvider,
                techoPdfDir,
                TryGetArgValue(e.Args, "--birth"),
                TryGetArgValue(e.Args, "--year"));
            Shutdown(ok ? 0 : 1);
            return;
        }

        // --export-diff-pdf <dir> [--birth][--from] : コックピット差分レポートPDF。
        var diffPdfDir = TryGetArgValue(e.Args, "--export-diff-pdf");
        if (diffPdfDir is not null)
        {
            // Without --from only the six-month forward timeline is produced; with it, changes
            // between that date and today are added as a second timeline.
            var ok = ExportDiffReportPdf(
                _serviceProvider,
                diffPdfDir,
                TryGetArgValue(e.Args, "--birth"),
                TryGetArgValue(e.Args, "--from"));
            Shutdown(ok ? 0 : 1);
            return;
        }

        // --export-ruleset-pdf <dir> [--birth][--gender] : 流派比較レポートPDF (プロ版機能)。
        var rulesetPdfDir = TryGetArgValue(e.Args, "--export-ruleset-pdf");
        if (rulesetPdfDir is not null)
        {
            // The edition check sits inside the helper, so on a non-premium edition this exits
            // with 1 after an error line and writes no result JSON.
            var ok = ExportRuleSetComparisonPdf(
                _serviceProvider,
                rulesetPdfDir,
                TryGetArgValue(e.Args, "--birth"),
                TryGetArgValue(e.Args, "--gender"));
            Shutdown(ok ? 0 : 1);
            return;
        }

        // --export-family-pdf <dir> [--family-count] : 家族相性マトリクスPDF (プロ版機能)。
        var familyPdfDir = TryGetArgValue(e.Args, "--export-family-pdf");
        if (familyPdfDir is not null)
        {
            // The helper clamps --family-count to 3 to 6 and needs at least three saved customers,
            // otherwise it exits with 1.
            var ok = ExportFamilyMatrixPdf(
                _serviceProvider,
                familyPdfDir,
                TryGetArgValue(e.Args, "--family-count"));
            Shutdown(ok ? 0 : 1);
            return;
        }

        // --export-mail-draft <dir> [--birth][--gender][--chars][--theme] : メール鑑定の下書き (プロ版機能)。
        var mailDraftDir = TryGetArgValue(e.Args, "--export-mail-draft");
        if (mailDraftDir is not null)
        {
            // The target length defaults to 1600 characters, and the category is resolved loosely
            // from --theme inside the helper.
            var ok = ExportMailDraftPdf(
                _serviceProvider,
                mailDraftDir,
                TryGetArgValue(e.Args, "--birth"),
                TryGetArgValue(e.Args, "--gender"),
                TryGetArgValue(e.Args, "--chars"),
                TryGetArgValue(e.Args, "--theme"));
            Shutdown(ok ? 0 : 1);
            return;
        }

        // --export-lecturer-kit <dir> [--birth][--gender][--level] : 講習会講師キットPDF (プロ版機能)。
        var lecturerKitDir = TryGetArgValue(e.Args, "--export-lecturer-kit");
        if (lecturerKitDir is not null)
        {
            // Any --level other than intermediate or its Japanese word gives the beginner kit.
            var ok = ExportLecturerKitPdf(
                _serviceProvider,
                lecturerKitDir,
                TryGetArgValue(e.Args, "--birth"),
                TryGetArgValue(e.Args, "--gender"),
                TryGetArgValue(e.Args, "--level"));
            Shutdown(ok ? 0 : 1);
            return;
        }

        // --export-followup <dir> [--months 1|2|3] : フォローセンター(ダッシュボード+対象者への
        // お便りPDF) を CLI から出力する (プロ版機能の動作確認用)。
        var followupDir = TryGetArgValue(e.Args, "--export-followup");
        if (followupDir is not null)
        {
            // The helper clamps --months to 1 to 3 and falls back to 1 when it is missing or not a
            // number.
            var ok = ExportFollowUpPdf(_serviceProvider, followupDir, TryGetArgValue(e.Args, "--months"));
            Shutdown(ok ? 0 : 1);
            return;
        }

        // --export-prepsheet <dir> [--date 2026-07-15] : 来客準備シートPDF (プロ版機能)。
        var prepSheetDir = TryGetArgValue(e.Args, "--export-prepsheet");
        if (prepSheetDir is not null)
        {
            // --date accepts slashes or hyphens and defaults to today when missing or unparsable.
            var ok = ExportPrepSheetPdf(
                _serviceProvider,
                prepSheetDir,
                TryGetArgValue(e.Args, "--date"));
            Shutdown(ok ? 0 : 1);
            return;
        }

        // --export-sns <dir> [--birth][--gender][--date][--template][--size][--color][--week] :
        // SNS投稿素材スタジオの画像書き出し (プロ版機能)。
        var snsDir = TryGetArgValue(e.Args, "--export-sns");
        if (snsDir is not null)
        {
            // --week is a bare flag tested with Contains, so it takes no value. The other options
            // fall back to the daily template, the square size and the white colour inside the
            // helper.
            var ok = ExportSnsImages(
                _serviceProvider,
                snsDir,
                TryGetArgValue(e.Args, "--birth"),
                TryGetArgValue(e.Args, "--gender"),
                TryGetArgValue(e.Args, "--date"),
                TryGetArgValue(e.Args, "--template"),
                TryGetArgValue(e.Args, "--size"),
                TryGetArgValue(e.Args, "--color"),
                e.Args.Contains("--week"));
            Shutdown(ok ? 0 : 1);
            return;
        }

        // --export-monthly-pdf <dir> [--birth][--gender][--year] : 1年12か月分の深い月運
        // 鑑定レポートPDF。
        var monthlyDir = TryGetArgValue(e.Args, "--export-monthly-pdf");
        if (monthlyDir is not null)
        {
            // The year defaults to the current year; birth and gender fall back as in
            // ComputeCliChart.
            var ok = ExportMonthlyDeepReportPdf(
                _serviceProvider,
                monthlyDir,
                TryGetArgValue(e.Args, "--birth"),
                TryGetArgValue(e.Args, "--gender"),
                TryGetArgValue(e.Args, "--year"));
            Shutdown(ok ? 0 : 1);
            return;
        }

        // --export-text <dir> [--birth][--gender][--format txt|rtf] : Word貼り付け用テキスト
        // レポート書き出し。
        var textDir = TryGetArgValue(e.Args, "--export-text");
        if (textDir is not null)
        {
            // Only rtf or word selects RTF; anything else, including a missing value, writes plain
            // text.
            var ok = ExportTextReport(
                _serviceProvider,
                textDir,
                TryGetArgValue(e.Args, "--birth"),
                TryGetArgValue(e.Args, "--gender"),
                TryGetArgValue(e.Args, "--format"));
            Shutdown(ok ? 0 : 1);
            return;
        }

        // --export-ics <dir> [--from][--days] : 予約を iCalendar に書き出す。
        var icsDir = TryGetArgValue(e.Args, "--export-ics");
        if (icsDir is not null)
        {
            // The window defaults to 30 days from today, and a day count below 1 is raised to 1.
            var ok = ExportIcsCalendar(
                _serviceProvider,
                icsDir,
                TryGetArgValue(e.Args, "--from"),
                TryGetArgValue(e.Args, "--days"));
            Shutdown(ok ? 0 : 1);
            return;
        }

        // --export-batch <dir> [--kinds techo,diff,monthly] [--year] : 顧客DB全件から
        // 開運手帳・差分報告書・月運レポートを一括生成する (プロ版機能)。
        var batchDir = TryGetArgValue(e.Args, "--export-batch");
        if (batchDir is not null)
        {
            // The comma-separated --ids list is handed with all loaded customers to
            // PremiumBatchPlanner.SelectTargets. This mode returns true whenever it runs on the
            // premium edition, even if individual reports failed.
            var ok = ExportPremiumBatch(
                _serviceProvider,
                batchDir,
                TryGetArgValue(e.Args, "--kinds"),
                TryGetArgValue(e.Args, "--year"),
                TryGetArgValue(e.Args, "--ids"));
            Shutdown(ok ? 0 : 1);
            return;
        }

        // --export-lifemap-pdf <dir> [--design-theme][--birth][--gender] : テーマ別ライフマップPDF。
        var lifemapDir = TryGetArgValue(e.Args, "--export-lifemap-pdf");
        if (lifemapDir is not null)
        {
            // Besides the listed options, --years, --time and --name are read; --years is
            // range-checked against MaxThemeLifeMapCliYears before any PDF work.
            var ok = ExportLifeMapPdf(
                _serviceProvider,
                lifemapDir,
                TryGetArgValue(e.Args, "--years"),
                TryGetArgValue(e.Args, "--birth"),
                TryGetArgValue(e.Args, "--time"),
                TryGetArgValue(e.Args, "--name"),
                TryGetArgValue(e.Args, "--gender"),
                TryGetArgValue(e.Args, "--design-theme"));
            Shutdown(ok ? 0 : 1);
            return;
        }

        // --export-theme-pdf <dir> [--theme][--design-theme][--birth][--gender] : テーマ別ライフマップ詳細ページPDF。
        var themePdfDir = TryGetArgValue(e.Args, "--export-theme-pdf");
        if (themePdfDir is not null)
        {
            // The theme must parse through ParseThemeKind and --years must lie in range; either
            // failure exits with 1 after an error line.
            var ok = ExportThemeDetailPdf(
                _serviceProvider,
                themePdfDir,
                TryGetArgValue(e.Args, "--theme"),
                TryGetArgValue(e.Args, "--years"),
                TryGetArgValue(e.Args, "--birth"),
                TryGetArgValue(e.Args, "--time"),
                TryGetArgValue(e.Args, "--name"),
                TryGetArgValue(e.Args, "--gender"),
                TryGetArgValue(e.Args, "--design-theme"));
            Shutdown(ok ? 0 : 1);
            return;
        }

        // 起動時にローカルAIモデルが未配置なら、ダイアログで入手（ダウンロード）を促す。GUI 起動時のみ。
        ModelDownloadDialog.EnsureModel(KyuseiAppPlatform.LocalAi);

        // The shell is resolved before MainWindow so that --open-screen can set its selected
        // screen first. It is a singleton, so the selection stays on the one instance this
        // container hands out.
        var shell = _serviceProvider.GetRequiredService<ShellViewModel>();
        var openScreenArg = TryGetArgValue(e.Args, "--open-screen");
        if (openScreenArg is not null)
        {
            // ApplyScreen maps unknown names to the chart workbench, so a mistyped --open-screen
            // still opens the window instead of failing.
            ApplyScreen(shell, openScreenArg);
        }

        var window = _serviceProvider.GetRequiredService<MainWindow>();
        window.Show();

        // 更新の有無をバックグラウンドで確認する。
        FortuneKit.Wpf.UpdatePrompt.StartBackgroundCheck(
            window,
            "kyusei-kigaku-pro",
            true);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Disposing the container also disposes every disposable singleton it created; the null
        // check covers a startup that failed before the container was built.
        _serviceProvider?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// Stores, exporters, engines and repositories are singletons, while use cases are transient,
    /// so each resolution gets a fresh use case on top of the same shared stores. Several stores
    /// take their file paths from KyuseiAppPlatform when first resolved.
    /// </summary>
    private static void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<FortuneKit.Diagnostics.IEnvironmentProbe>(_ =>
            new SystemEnvironmentProbe("KyuseiPro"));
        services.AddSingleton<FortuneKit.Diagnostics.IDiagnosticsService, DiagnosticsService>();

        services.AddSingleton<FortuneKit.Licensing.ILicenseService, LicenseService>();
        // LicenseManager is built by hand so it can receive the registered ILicenseService, the
        // embedded PEM key text and the licence token path; the last argument is passed as null.
        services.AddSingleton<FortuneKit.Licensing.ILicenseManager>(sp =>
            new LicenseManager(
                sp.GetRequiredService<FortuneKit.Licensing.ILicenseService>(),
                "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEZS0ESarpzaUQv5PHQO+XGeTJR86P\ndgizjQ8HmKbYgJj5+hAdC2DeuS/mcLdtBrEfcJLiwjlSGI7SILLzw2oF0A==\n-----END PUBLIC KEY-----\n",
                KyuseiAppPlatform.LicenseTokenPath,
                null));
        services.AddSingleton<KyuseiPro.Rulesets.IUserRuleSetStore>(_ => new KyuseiPro.Rulesets.JsonUserRuleSetStore());
        // The rule-set catalog is built over the JSON user store registered just above, so both
        // resolve to one shared store instance.
        services.AddSingleton<KyuseiPro.Rulesets.IRuleSetCatalog>(sp =>
            new KyuseiPro.Rulesets.DefaultRuleSetCatalog(sp.GetRequiredService<KyuseiPro.Rulesets.IUserRuleSetStore>()));
        // The calculation engine and text generator are singletons shared by every headless mode
        // and the GUI.
        services.AddSingleton<IKyuseiCalculationEngine, KyuseiCalculationEngine>();
        services.AddSingleton<IProfessionalReadingTextGenerator, KyuseiPro.Text.ProfessionalReadingTextGenerator>();
        // Stores that persist to JSON receive their file locations from KyuseiAppPlatform at first
        // resolution.
        services.AddSingleton<IReportLayoutStore>(_ => new JsonReportLayoutStore(KyuseiAppPlatform.ReportLayoutPath));
        services.AddSingleton<ICockpitNoteStore>(_ => new JsonCockpitNoteStore(KyuseiAppPlatform.CockpitNoteStorePath));
        services.AddSingleton<IKyuseiKoyomiPdfExporter, KyuseiKoyomiPdfExporter>();
        services.AddSingleton<ITakujitsuReportPdfExporter, TakujitsuReportPdfExporter>();
        services.AddSingleton<IKaiunTechoPdfExporter, KaiunTechoPdfExporter>();
        services.AddSingleton<IDiffReportPdfExporter, DiffReportPdfExporter>();
        services.AddSingleton<IRuleSetComparisonPdfExporter, RuleSetComparisonPdfExporter>();
        services.AddSingleton<IFamilyMatrixPdfExporter, FamilyMatrixPdfExporter>();
        services.AddSingleton<IMailTemplateStore>(_ => new JsonMailTemplateStore(KyuseiAppPlatform.MailTemplateStorePath));
        services.AddSingleton<IMailReadingPdfExporter, MailReadingPdfExporter>();
        services.AddSingleton<ILecturerKitPdfExporter, LecturerKitPdfExporter>();
        services.AddSingleton<IFollowUpLetterPdfExporter, FollowUpLetterPdfExporter>();
        services.AddSingleton<IPrepSheetPdfExporter, PrepSheetPdfExporter>();
        services.AddSingleton<ILifeMapPdfExporter, LifeMapPdfExporter>();
        services.AddSingleton<IThemeDetailPdfExporter, ThemeDetailPdfExporter>();
        services.AddSingleton<ISnsCardImageExporter, KyuseiPro.Desktop.Rendering.SnsCardImageExporter>();
        services.AddSingleton<IMonthlyDeepReportPdfExporter, MonthlyDeepReportPdfExporter>();
        services.AddSingleton<ITextReportExporter, TextReportExporter>();
        services.AddSingleton<IIcsExporter, IcsExporter>();
        services.AddSingleton<FortuneKit.Application.Operations.IReadingReportExporter, KyuseiPdfReportExporter>();
        // The previewer is not a separate object: resolving it fetches the exporter singleton and
        // casts it. KyuseiPdfReportExporter must therefore also implement IReadingReportPreviewer,
        // or resolving the previewer throws InvalidCastException.
        services.AddSingleton<FortuneKit.Application.Operations.IReadingReportPreviewer>(sp =>
            (FortuneKit.Application.Operations.IReadingReportPreviewer)sp.GetRequiredService<FortuneKit.Application.Operations.IReadingReportExporter>());
        services.AddSingleton<FortuneKit.Presentation.Services.IConfirmationDialog,
            FortuneKit.Wpf.Services.WpfConfirmationDialog>();
        // Customer deletion is transient like the other use cases; the shell asks before it runs.
        services.AddTransient<DeleteCustomerUseCase>();

        // 組込み軽量AI（整文・チャット）。モデルが使えないときはオフライン整文/定型回答へ戻る。
        services.AddSingleton<LlamaServerHost>(_ => new LlamaServerHost(KyuseiAppPlatform.LocalAi));
        // A single LlamaServerHost singleton is shared by the text polisher, the chat service and
        // the social post generator. The polisher gets a long editor instruction that forbids
        // changing divination terms, star names, section headings or meaning, plus an offline
        // polisher with a fixed closing note to fall back on.
        services.AddSingleton<FortuneKit.Application.Operations.ILocalTextPolisher>(sp =>
            new LlamaServerTextPolisher(
                sp.GetRequiredService<LlamaServerHost>(),
                "あなたは九星気学の鑑定文を整える日本語の編集者です。渡された鑑定文を、意味・事実・占いの判断を一切変えずに、より自然で読みやすい敬体の日本語へ整えてください。本命星・月命星・傾斜宮・同会・吉方位・最大吉方・祐気取り・五黄殺・暗剣殺・歳破・月破・日破・本命殺・本命的殺・月命殺・定位対冲・小児殺・陽遁・陰遁・後天定位などの占い専門用語は意味を解釈し直さず、そのままの表記で残すこと。一白水星〜九紫火星の星名と「一白（1）」のような番号併記も表記を変えないこと。新しい主張・断定・運勢の予言・誇張は決して追加しないこと。同じ内容を繰り返さないこと。セクション見出し【...】と文章の構成はそのまま保つこと。出力は整えた鑑定文の本文のみとし、説明や前置き・箇条書き化は行わないこと。",
                new OfflineTextPolisher("本鑑定は九星気学上の傾向整理としてお読みください。")));
        // The second argument is the fixed reply that tells the user AI answers are unavailable on
        // this PC and points to the guide and the glossary screen.
        services.AddSingleton<FortuneKit.Application.Operations.ILocalAiChat>(sp =>
            new LocalAiChatService(
                sp.GetRequiredService<LlamaServerHost>(),
                "このPCでは軽量AIが利用できないため、AIによる回答はできません。操作方法は「お読みください」ガイド、九星気学の用語（本命星・月命星・傾斜宮・同会・五黄殺・暗剣殺・歳破・最大吉方・祐気取り・陽遁陰遁など）は「流派・マスタ」→「用語辞典」をご覧ください。"));
        // 組込みローカルAI サポートチャット。
        services.AddTransient<FortuneKit.Application.Operations.AskAiAssistantUseCase>();
        services.AddSingleton<FortuneKit.LocalAi.OfflineSocialPostComposer>();
        // The offline composer is registered on its own and then passed into the model-backed
        // generator, which receives the same shared host.
        services.AddSingleton<FortuneKit.Application.Operations.ISocialPostGenerator>(sp =>
            new LlamaServerSocialPostGenerator(
                sp.GetRequiredService<LlamaServerHost>(),
                sp.GetRequiredService<FortuneKit.LocalAi.OfflineSocialPostComposer>()));
        // SNS 共有投稿文生成。
        services.AddTransient<FortuneKit.Application.Operations.GenerateSocialPostUseCase>();
        // The practitioner profile store is given KyuseiBranding.DefaultProfile at construction
        // along with its file path.
        services.AddSingleton<IPractitionerProfileStore>(_ => new JsonPractitionerProfileStore(KyuseiAppPlatform.PractitionerProfilePath, KyuseiBranding.DefaultProfile));
        services.AddSingleton<IAppStateStore>(_ => new JsonAppStateStore(KyuseiAppPlatform.AppStatePath));
        services.AddSingleton<FortuneKit.Presentation.Services.ISaveLocationPicker,
            FortuneKit.Wpf.Services.WpfSaveLocationPicker>();
        // The data options are created once, at registration time, and the backup service,
        // connection factory and both repositories all read this same instance.
        services.AddSingleton<FortuneKit.Data.Sqlite.SqliteDataOptions>(KyuseiAppPlatform.CreateDataOptions());
        // The backup service is pointed at the database path from those options, so backups cover
        // the same file the repositories use.
        services.AddSingleton<IApplicationBackupService>(provider =>
        {
            var data = provider.GetRequiredService<FortuneKit.Data.Sqlite.SqliteDataOptions>();
            return new EncryptedBackupService(
                data.DatabasePath,
                KyuseiAppPlatform.BackupFormat);
        });
        services.AddSingleton<FortuneKit.Data.Sqlite.ISqliteConnectionFactory, SqliteConnectionFactory>();
        services.AddSingleton<FortuneKit.Application.Customers.ICustomerRepository, SqliteCustomerRepository>();
        services.AddSingleton<FortuneKit.Application.Practice.IPracticeRepository, SqlitePracticeRepository>();

        // All use cases below are transient and resolved by type, either by the shell or directly
        // by the headless helpers.
        services.AddTransient<RunFirstDiagnosticsUseCase>();
        services.AddTransient<CreateManualActivationRequestUseCase>();
        services.AddTransient<GetLicenseStatusUseCase>();
        services.AddTransient<ActivateLicenseUseCase>();
        services.AddTransient<GetRuleSetsUseCase>();
        services.AddTransient<GetStartupRouteUseCase>();
        services.AddTransient<InitializeCustomerStoreUseCase>();
        services.AddTransient<SearchCustomersUseCase>();
        services.AddTransient<CreateCustomerUseCase>();
        services.AddTransient<UpdateCustomerUseCase>();
        services.AddTransient<CreateReadingSessionUseCase>();
        services.AddTransient<ListReadingSessionsUseCase>();
        services.AddTransient<ExecuteReadingUseCase>();
        services.AddTransient<ExportPdfReportUseCase>();
        services.AddTransient<CreateBackupUseCase>();
        services.AddTransient<RestoreBackupUseCase>();
        services.AddTransient<PolishReadingTextUseCase>();
        services.AddTransient<InitializePracticeStoreUseCase>();
        services.AddTransient<CreateAppointmentUseCase>();
        services.AddTransient<ListAppointmentsUseCase>();
        services.AddTransient<GetRevenueSummaryUseCase>();
        services.AddTransient<GetMonthlyRevenueUseCase>();

        // ShellViewModel and MainWindow are singletons, so whatever RenderUi, the self-test or the
        // export helpers write into the shell remains on the one instance any later resolution
        // returns.
        services.AddSingleton<ShellViewModel>();
        services.AddSingleton<MainWindow>();
    }

    /// <summary>
    /// Scans the arguments in order and returns the value of the first occurrence of the key,
    /// matched case-insensitively. Two forms are accepted: the key followed by a separate value,
    /// and key=value. A separate value that starts with -- counts as missing, so --out --days 3
    /// gives null for --out; the = form has surrounding double quotes trimmed, so --out="a b" gives
    /// a b. An absent key, or one with nothing after it, also gives null.
    /// </summary>
    private static string? TryGetArgValue(string[] args, string key)
    {
        for (var i = 0; i < args.Length; i++)
        {
            // The i + 1 bound stops the read at the end when the key is the last argument; that
            // case drops to the = test below and then to null.
            if (args[i].Equals(key, StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                var value = args[i + 1];
                // Returning here ends the scan, so a later repeat of the same key is never seen
                // even when this occurrence had no usable value.
                return value.StartsWith("--", StringComparison.Ordinal) ? null : value;
            }

            // --key=value 形式も受け付ける
            if (args[i].StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
            {
                // Substring skips the key and the equals sign: --years=12 gives 12.
                return args[i].Substring(key.Length + 1).Trim('"');
            }
        }

        return null;
    }

    /// <summary>
    /// Copies only the non-blank arguments into the shell's intake fields and leaves earlier values
    /// in place otherwise. It does not recompute the chart, so every caller runs RecomputeChart
    /// afterwards.
    /// </summary>
    private static void ApplyIntake(ShellViewModel shell, string? birth, string? time, string? nameArg, string? gender)
    {
        if (!string.IsNullOrWhiteSpace(nameArg))
        {
            shell.IntakeDisplayName = nameArg.Trim();
        }

        if (!string.IsNullOrWhiteSpace(birth))
        {
            // yyyy-MM-dd (ハイフン) も yyyy/MM/dd (スラッシュ) も受け取れるように正規化する
            shell.IntakeBirthDateText = birth.Trim().Replace('-', '/');
        }

        if (!string.IsNullOrWhiteSpace(time))
        {
            shell.IntakeBirthTimeText = time.Trim();
        }

        if (!string.IsNullOrWhiteSpace(gender))
        {
            // Gender words are lowercased before matching, so Male and MALE both work; anything
            // unrecognised, such as x, becomes the unknown value rather than being rejected.
            shell.IntakeGenderText = gender.Trim().ToLowerInvariant() switch
            {
                "male" or "男性" or "m" or "男" => "男",
                "female" or "女性" or "f" or "女" => "女",
                _ => "不明"
            };
        }
    }

    // 指定画面の画面状態を既存導線で作ってから、実際の MainWindow を描画して PNG 保存する。
    private static void RenderUi(System.IServiceProvider provider, string path, string screen, string? birth, string? time, string? nameArg, string? gender, string? ruleSetId, bool isTrial, string? lifeMapRangeText = null, string? selectedYearText = null)
    {
        // Steps run in a fixed order: trial or activated state, then intake and rule set, then RecomputeChart,
        // and only after that the range, compatibility, search and tab steps, so each of those
        // runs once the chart exists.
        var shell = provider.GetRequiredService<ShellViewModel>();
        if (isTrial)
        {
            shell.ApplyTrialStateForRender();
        }

        // 試用版指定が無い場合だけ認証済み状態にする。
        if (!isTrial)
        {
            // Without --trial the shell is marked activated here; with it, the state left by
            // ApplyTrialStateForRender stays.
            shell.IsActivated = true;
        }

        ApplyIntake(shell, birth, time, nameArg, gender);
        // The rule-set id is trimmed and set before RecomputeChart, so the chart is computed under
        // that rule set.
        if (!string.IsNullOrWhiteSpace(ruleSetId))
        {
            shell.SelectedRuleSetId = ruleSetId.Trim();
        }

        shell.RecomputeChart();

        // テーマ別ライフマップ系を開いた時は年数範囲を明示的に合わせる
        // (UI 側で SelectedRangeOption を切り替えるのと同じ挙動)
        if (!string.IsNullOrWhiteSpace(lifeMapRangeText))
        {
            // Unrecognised range text, such as 15, falls back to the ten-year range rather than
            // failing.
            ThemeLifeMapRangeMode mode = lifeMapRangeText.Trim().ToLowerInvariant() switch
            {
                "20" or "twenty" or "20y" => ThemeLifeMapRangeMode.TwentyYears,
                "lifetime" or "life" or "一生" => ThemeLifeMapRangeMode.Lifetime,
                _ => ThemeLifeMapRangeMode.TenYears
            };

            // First throws InvalidOperationException when a theme view model has no option with
            // the chosen mode, so every theme's RangeOptions must contain all three modes; all six
            // themes get the same mode.
            shell.ThemeLifeMap.SelectedRangeOption = shell.ThemeLifeMap.RangeOptions.First(o => o.Mode == mode);
            shell.ThemeWealth.SelectedRangeOption = shell.ThemeWealth.RangeOptions.First(o => o.Mode == mode);
            shell.ThemeHealth.SelectedRangeOption = shell.ThemeHealth.RangeOptions.First(o => o.Mode == mode);
            shell.ThemeRelationship.SelectedRangeOption = shell.ThemeRelationship.RangeOptions.First(o => o.Mode == mode);
            shell.ThemeCareer.SelectedRangeOption = shell.ThemeCareer.RangeOptions.First(o => o.Mode == mode);
            shell.ThemeMoving.SelectedRangeOption = shell.ThemeMoving.RangeOptions.First(o => o.Mode == mode);
        }

        // Several names share one flag: hour and jiban both select the hour plate, kichihou,
        // yukidori and takujitsu all select the practice search, and any name starting with theme-
        // counts as a theme life map.
        var group = screen.Equals("group", StringComparison.OrdinalIgnoreCase);
        var tools = screen.Equals("tools", StringComparison.OrdinalIgnoreCase);
        var compatibility = screen.Equals("compatibility", StringComparison.OrdinalIgnoreCase);
        var details = screen.Equals("details", StringComparison.OrdinalIgnoreCase);
        var hourPlate = screen.Equals("hour", StringComparison.OrdinalIgnoreCase) || screen.Equals("jiban", StringComparison.OrdinalIgnoreCase);
        var practice =
            screen.Equals("kichihou", StringComparison.OrdinalIgnoreCase) ||
            screen.Equals("yukidori", StringComparison.OrdinalIgnoreCase) ||
            screen.Equals("takujitsu", StringComparison.OrdinalIgnoreCase);
        var movingNavi =
            screen.Equals("moving", StringComparison.OrdinalIgnoreCase) ||
            screen.Equals("hikkoshi", StringComparison.OrdinalIgnoreCase) ||
            screen.Equals("movingnavi", StringComparison.OrdinalIgnoreCase);
        var themeLifeMap =
            screen.Equals("lifemap", StringComparison.OrdinalIgnoreCase) ||
            screen.Equals("theme-lifemap", StringComparison.OrdinalIgnoreCase) ||
            screen.Equals("themes", StringComparison.OrdinalIgnoreCase) ||
            screen.StartsWith("theme-", StringComparison.OrdinalIgnoreCase);

        // グループ相性画面は初期状態で未選択のため 3 名選択して計算する
        if (group)
        {
            // Take(3) selects at most three members; with fewer members only those are selected
            // before the group command runs.
            foreach (var m in shell.GroupMembers.Take(3))
            {
                m.IsSelected = true;
            }

            shell.ComputeGroupCompatibilityCommand.Execute(null);
        }

        // 二者相性の結果を使う画面では明示的に計算しておく。
        if (compatibility || themeLifeMap)
        {
            // The theme life-map screens also trigger the one-to-one compatibility computation,
            // not just the compatibility screen.
            shell.ComputeOneToOneCompatibility();
        }

        if (practice)
        {
            shell.SearchKichihouCommand.Execute(null);
        }

        if (movingNavi)
        {
            shell.SearchMovingWindowsCommand.Execute(null);
        }

        if (hourPlate)
        {
            shell.RefreshHourPlatesCommand.Execute(null);
        }

        // tools タブではメール文と一括鑑定を出しておく
        if (tools)
        {
            shell.GenerateMailDraftCommand.Execute(null);
            shell.RunBatchReadingCommand.Execute(null);
        }

        if (screen.Equals("presentation", StringComparison.OrdinalIgnoreCase))
        {
            // --present-theme / --present-tab で初期表示テーマとタブを切り替える
            var presentThemeArg = TryGetArgValue(Environment.GetCommandLineArgs(), "--present-theme");
            // The presentation options are read from the process arguments directly, since only
            // the parsed values are passed into this method. An unknown theme name falls back to
            // the chart-map theme.
            if (presentThemeArg is not null)
            {
                shell.Presentation.SelectedTheme = presentThemeArg.Trim().ToLowerInvariant() switch
                {
                    "year" or "this-year" or "thisyear" => PresentationTheme.ThisYearFortune,
                    "luck" or "luck-flow" or "luckflow" => PresentationTheme.LuckFlow,
                    "kippou" or "kippou-calendar" or "kippoucalendar" => PresentationTheme.KippouCalendar,
                    _ => PresentationTheme.ChartMap
                };
            }

            var presentTabArg = TryGetArgValue(Environment.GetCommandLineArgs(), "--present-tab");
            // Only the value script switches tabs; any other --present-tab value leaves the
            // default tab.
            if (presentTabArg is not null && presentTabArg.Equals("script", StringComparison.OrdinalIgnoreCase))
            {
                shell.Presentation.ShowScriptTabCommand.Execute(null);
            }
        }

        // テーマ別ライフマップ個別ページ: 指定した年にドリルダウンした状態を再現できるようにする（レイアウト検証用）
        if (!string.IsNullOrWhiteSpace(selectedYearText) && int.TryParse(selectedYearText, out var selectedYear))
        {
            // Drill-down applies only to the five individual theme screens, matched after trimming
            // and lowercasing. Any other screen gives null, so the year is ignored, and a
            // non-numeric --selected-year is already skipped by the TryParse above.
            var themeDetail = screen.Trim().ToLowerInvariant() switch
            {
                "theme-wealth" or "themewealth" => shell.ThemeWealth,
                "theme-health" or "themehealth" => shell.ThemeHealth,
                "theme-relationship" or "themerelationship" => shell.ThemeRelationship,
                "theme-career" or "themecareer" => shell.ThemeCareer,
                "theme-moving" or "thememoving" => shell.ThemeMoving,
                _ => null
            };
            themeDetail?.ApplySelectedYear(selectedYear);
        }

        // Headless names are folded into keys ApplyScreen knows: group becomes compatibility;
        // tools and the practice and moving names become practice; details and the hour plate
        // become chart; anything else passes through as typed. For example hikkoshi gives practice
        // with practice tab 2.
        var screenKey =
            group ? "compatibility" :
            tools || practice || movingNavi ? "practice" :
            details || hourPlate ? "chart" :
            screen;

        ApplyScreen(shell, screenKey);
        var window = provider.GetRequiredService<MainWindow>();
        // The chart tab is 1 for details and 2 for the hour plate, otherwise 0; the practice tab
        // is 1 for search, 2 for moving and 3 for tools; the compatibility tab is 1 for group.
        // These are requested before rendering so the PNG shows the chosen tab.
        window.RequestChartTab(details ? 1 : hourPlate ? 2 : 0);
        window.RequestPracticeTab(practice ? 1 : movingNavi ? 2 : tools ? 3 : 0);
        window.RequestCompatibilityTab(group ? 1 : 0);

        // 長い画面を丸ごと検証できるよう高さを可変にする。既定は 920。
        var renderHeightArg = TryGetArgValue(Environment.GetCommandLineArgs(), "--render-height");
        // The height falls back to 920 when --render-height is missing or not a number; the parse
        // uses the current culture.
        var renderHeight = double.TryParse(renderHeightArg, out var rh) ? rh : 920;
        window.RenderToPng(path, renderHeight);
    }

    /// <summary>
    /// 画面に出ている鑑定書一式と同じビューモデルの SVG を、公開PDFエクスポーターへ渡す。
    /// </summary>
    private static IReadOnlyList<string>? BuildPdfSvgs(ShellViewModel shell, IKyuseiCalculationEngine engine, ReportExportKind kind)
    {
        // Returns null when no chart has been computed, and for the compatibility kind also when
        // no compatibility result exists; callers pass that null on as the request's Svgs.
        var chart = shell.LastChart;
        if (chart is null)
        {
            return null;
        }

        // Only the compatibility kind takes the early branch; standard and lifetime add the life
        // cycle graph, the direction kind adds the calendar and day plate, and the summary kind
        // gets only the base images.
        var isCompatibilityPdf = kind == ReportExportKind.Compatibility;
        var withLifeCycle = kind == ReportExportKind.Standard || kind == ReportExportKind.Lifetime;
        var isHouiPdf = kind == ReportExportKind.Houi;

        if (isCompatibilityPdf)
        {
            if (shell.LastCompatibility is null)
            {
                return null;
            }

            return KyuseiSvgBuilder.BuildCompatibilitySvgs(shell.LastCompatibility);
        }

        var year = DateTime.Now.Year;
        // The annual rows are requested with a start four years before the current year and 9 as
        // the second argument; the same rows are reused below to find the current year's
        // directions for the day plate.
        var annual = engine.BuildAnnualRange(chart, year - 4, 9);
        // Every non-compatibility kind starts with the same four images in this order: year plate,
        // month plate, annual graph, then the monthly graph for the current year.
        var svgs = new List<string>
        {
            KyuseiSvgBuilder.BuildPlateSvg(chart.BirthYearPlate, null),
            KyuseiSvgBuilder.BuildPlateSvg(chart.BirthMonthPlate, null),
            KyuseiSvgBuilder.BuildAnnualGraphSvg(annual),
            KyuseiSvgBuilder.BuildMonthlyGraphSvg(engine.BuildMonthlyFortunes(chart, year))
        };

        if (withLifeCycle)
        {
            // Standard and lifetime reports add a life cycle graph built from rows that start at
            // the chart's setsu year, with 101 as the second argument.
            var lifetimeRows = engine.BuildAnnualRange(chart, chart.SetsuYear, 101);
            svgs.Add(KyuseiSvgBuilder.BuildLifeFortuneCycleSvg(chart, lifetimeRows));
        }

        if (isHouiPdf)
        {
            var today = DateOnly.FromDateTime(DateTime.Today);
            // The direction report adds a lucky-direction calendar searched from today to three
            // months ahead, then a day plate for the current moment.
            var kichi = engine.SearchKichihou(chart, today, today.AddMonths(3));
            svgs.Add(KyuseiSvgBuilder.BuildKichihouCalendarSvg(kichi));

            var now = DateTime.Now;
            var plate = engine.BuildPlates(now, false)
                .FirstOrDefault(p => p.Kind == PlateKind.Day);
            if (plate is not null)
            {
                // The day plate carries the current year's directions from the annual rows; if
                // that year is missing there, directions is null and the plate is drawn without
                // them.
                var directions = annual.FirstOrDefault(a => a.Year == now.Year)?.Directions;
                svgs.Add(KyuseiSvgBuilder.BuildPlateSvg(plate, directions));
            }
        }

        return svgs;
    }

    // サンプル鑑定データから鑑定書PDFを実際に出力する (版面の目視検証用)。
    private static void ExportSamplePdf(IServiceProvider provider, string outputDirectory, string? kindText, bool isTrial = false, string? designThemeId = null)
    {
        // The directory is made absolute and created first, so the exporter and the result JSON
        // write to the same existing place.
        var directory = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(directory);

        // Kind text is case-insensitive and accepts English or Japanese words; empty or unknown
        // text gives the standard report.
        var kind = (kindText ?? "").Trim().ToLowerInvariant() switch
        {
            "summary" or "digest" or "要約" or "要約版" => ReportExportKind.Summary,
            "houi" or "方位" or "方位鑑定書" => ReportExportKind.Houi,
            "compatibility" or "相性" => ReportExportKind.Compatibility,
            "lifetime" or "lifelong" or "一生" or "一生鑑定書" => ReportExportKind.Lifetime,
            _ => ReportExportKind.Standard
        };

        var shell = provider.GetRequiredService<ShellViewModel>();
        var engine = provider.GetRequiredService<IKyuseiCalculationEngine>();
        // The sample always runs with the shell activated; isTrial reaches only the exporter,
        // through the request.
        shell.IsActivated = true;
        shell.IntakeDisplayName = "サンプル 花子";
        shell.IntakeBirthDateText = "1985/08/01";
        shell.IntakeBirthTimeText = "10:30";
        shell.IntakeGenderText = "女";
        shell.RecomputeChart();

        // A null chart after RecomputeChart stops the run with an exception instead of writing an
        // empty report.
        var chart = shell.LastChart ?? throw new InvalidOperationException("Chart calculation failed for sample PDF.");

        var exporter = provider.GetRequiredService<IReadingReportExporter>();
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        var readingTextGenerator = provider.GetRequiredService<IProfessionalReadingTextGenerator>();
        // A general reading text is generated for every kind; for the compatibility kind it is
        // replaced below by the compatibility text.
        var readingText = readingTextGenerator.Generate(chart, "総合");

        if (kind == ReportExportKind.Compatibility)
        {
            // Compatibility uses the shell's one-to-one pair; a false return or a missing result
            // aborts the export with an exception.
            if (!shell.ComputeOneToOneCompatibility() || shell.LastCompatibility is null)
            {
                throw new InvalidOperationException("Compatibility calculation failed for sample PDF.");
            }

            readingText = readingTextGenerator.GenerateCompatibility(shell.LastCompatibility);
        }

        // The images are built after the compatibility step, so for that kind LastCompatibility is
        // already set.
        var svgs = BuildPdfSvgs(shell, engine, kind);
        IReadOnlyList<ReadingLineDto> lines;
        if (kind == ReportExportKind.Compatibility && shell.LastCompatibility is { } compatPair)
        {
            lines = ShellViewModel.BuildCompatibilityReportLines(compatPair);
        }
        else if (kind == ReportExportKind.Lifetime)
        {
            // The lifetime report concatenates three line sets in order: the regular report lines,
            // the lifetime lines, then the premium deep-dive lines.
            lines = ShellViewModel.BuildReportLines(chart)
                .Concat(ShellViewModel.BuildLifetimeReportLines(chart, engine))
                .Concat(ShellViewModel.BuildLifetimePremiumDeepDiveLines(chart, engine))
                .ToList();
        }
        else
        {
            lines = ShellViewModel.BuildReportLines(chart);
        }

        // For compatibility the report's customer name joins both profiles' display names with a
        // middle dot; every other kind uses the fixed sample name.
        var customerNameForReport = kind == ReportExportKind.Compatibility && shell.LastCompatibility is { } pair
            ? pair.A.Profile.DisplayName + "・" + pair.B.Profile.DisplayName
            : "サンプル 花子";

        // ExportAsync is waited on synchronously, and the whole result object is serialized into a
        // file named per kind, so runs of different kinds into one folder do not overwrite each
        // other's result.
        var result = exporter.ExportAsync(
            new ReportExportRequest(
                CustomerName: customerNameForReport,
                Theme: "総合",
                RuleSetName: shell.SelectedRuleSetName,
                ReadingText: readingText,
                SummaryLines: lines,
                OutputDirectory: directory,
                Kind: kind,
                Profile: profile,
                ChartSvgs: svgs,
                IsTrial: isTrial,
                BirthOldCalendar: chart.BoundaryBasis,
                DesignThemeId: designThemeId),
            CancellationToken.None).GetAwaiter().GetResult();

        var resultFile = kind switch
        {
            ReportExportKind.Summary => "sample-summary-pdf-result.json",
            ReportExportKind.Houi => "sample-houi-pdf-result.json",
            ReportExportKind.Compatibility => "sample-compatibility-pdf-result.json",
            ReportExportKind.Lifetime => "sample-lifetime-pdf-result.json",
            _ => "sample-standard-pdf-result.json"
        };
        File.WriteAllText(Path.Combine(directory, resultFile), JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
    }

    // CLI から命式を計算する小道具 (顧客未登録でも姓名・性別を任意に与えられるオーバーロード)。
    private static KyuseiChart ComputeCliChart(IServiceProvider provider, string? birthText, string? genderText, string? name = null)
    {
        // Missing or unparsable birth text falls back to a fixed default date, and slashes become
        // hyphens so both separators parse under the current culture. Unknown gender defaults to
        // male, unlike ApplyIntake, which maps it to the unknown value. The chart always uses the
        // KYUSEI_STANDARD rule set, the general theme and no birth time.
        var reading = provider.GetRequiredService<ExecuteReadingUseCase>();
        var date = DateOnly.TryParse((birthText ?? "").Replace('/', '-'), out var d) ? d : new DateOnly(1990, 6, 15);
        var gender = (genderText ?? "").Trim().ToLowerInvariant() switch
        {
            "male" or "男性" or "m" or "男" => Gender.Male,
            "female" or "女性" or "f" or "女" => Gender.Female,
            _ => Gender.Male
        };

        return reading.ComputeChart(new ReadingRequest(
            string.IsNullOrWhiteSpace(name) ? "検証 太郎" : name.Trim(),
            date, null, gender, "KYUSEI_STANDARD", "総合"));
    }

    // 九星気学カレンダー(1年分PDF)を指定年で出力する (実機検証用CLI)。
    private static bool ExportKoyomiPdf(IServiceProvider provider, string outputDirectory, string? yearText)
    {
        // Success is judged only by a non-empty OutputPath: the result JSON is written either way,
        // and on failure the exporter's message goes to standard error. The later export helpers
        // follow the same pattern.
        var year = int.TryParse(yearText, out var y) ? y : DateTime.Now.Year;
        var directory = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(directory);

        var exporter = provider.GetRequiredService<IKyuseiKoyomiPdfExporter>();
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        var result = exporter.Export(new KyuseiKoyomiPdfRequest(year, directory, profile));
        File.WriteAllText(Path.Combine(directory, "calendar-pdf-result.json"),
            JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
        if (!string.IsNullOrEmpty(result.OutputPath))
        {
            return true;
        }
        Console.Error.WriteLine(result.Message);
        return false;
    }

    // 吉日選定レポートPDFを実際に出力する (実機検証用CLI)。
    private static bool ExportTakujitsuReportPdf(IServiceProvider provider, string outputDirectory, string? birthArg, string? fromArg, string? daysArg, string? directionArg)
    {
        // The --from parse here uses the current culture, while the diff, prep-sheet, SNS and
        // calendar helpers parse with the invariant culture; the range defaults to 90 days from
        // today.
        var from = DateOnly.TryParse((fromArg ?? "").Replace('/', '-'), out var f) ? f : DateOnly.FromDateTime(DateTime.Now);
        var days = int.TryParse(daysArg, out var d) ? d : 90;
        // Only the eight Japanese direction words are recognised; anything else, including English
        // names, leaves the search unfiltered.
        Direction? direction = (directionArg ?? "").Trim() switch
        {
            "北" => Direction.North, "北東" => Direction.NorthEast, "東" => Direction.East, "南東" => Direction.SouthEast,
            "南" => Direction.South, "南西" => Direction.SouthWest, "西" => Direction.West, "北西" => Direction.NorthWest,
            _ => null
        };
        var directory = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(directory);
        // No gender is passed, so this report always uses the male default chart from
        // ComputeCliChart.
        var chart = ComputeCliChart(provider, birthArg, null);
        var exporter = provider.GetRequiredService<ITakujitsuReportPdfExporter>();
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        var result = exporter.Export(new TakujitsuReportPdfRequest(chart.Profile.DisplayName, chart, from, days, direction, directory, profile));
        File.WriteAllText(Path.Combine(directory, "takujitsu-pdf-result.json"),
            JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
        if (!string.IsNullOrEmpty(result.OutputPath))
        {
            return true;
        }
        Console.Error.WriteLine(result.Message);
        return false;
    }

    // 開運手帳・年間版PDFを実際に出力する (実機検証用CLI)。
    private static bool ExportKaiunTechoPdf(IServiceProvider provider, string outputDirectory, string? birthArg, string? yearText)
    {
        // The year defaults to the current year, and as in the lucky-day report the chart uses the
        // default male gender.
        var year = int.TryParse(yearText, out var y) ? y : DateTime.Now.Year;
        var directory = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(directory);
        var chart = ComputeCliChart(provider, birthArg, null);
        var exporter = provider.GetRequiredService<IKaiunTechoPdfExporter>();
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        var result = exporter.Export(new KaiunTechoPdfRequest(chart.Profile.DisplayName, year, chart, directory, profile));
        File.WriteAllText(Path.Combine(directory, "techo-pdf-result.json"),
            JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
        if (!string.IsNullOrEmpty(result.OutputPath))
        {
            return true;
        }
        Console.Error.WriteLine(result.Message);
        return false;
    }

    // コックピット差分レポートPDF (6か月差分タイムライン) を実機検証用に出力する。
    private static bool ExportDiffReportPdf(IServiceProvider provider, string outputDirectory, string? birthArg, string? fromArg)
    {
        var directory = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(directory);
        var chart = ComputeCliChart(provider, birthArg, null);
        var engine = provider.GetRequiredService<IKyuseiCalculationEngine>();
        var exporter = provider.GetRequiredService<IDiffReportPdfExporter>();
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        var today = DateOnly.FromDateTime(DateTime.Now);
        // hasFrom records whether --from parsed; it decides both where the comparison starts and
        // whether a past-to-today timeline is built.
        var hasFrom = DateOnly.TryParse((fromArg ?? "").Replace('/', '-'), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var f);
        var compareFrom = hasFrom ? f : today;
        // With --from given, changes from that date to today are collected; without it this list
        // is empty and compareFrom equals today.
        var sinceFrom = hasFrom
            ? KyuseiChangeTimelineBuilder.Build(engine, chart, compareFrom, today)
            : Array.Empty<ChangeEvent>();
        // upcoming holds the forward timeline from today to six months ahead and is
        // passed as the second timeline of the request.
        var upcoming = KyuseiChangeTimelineBuilder.Build(engine, chart, today, today.AddMonths(6));
        var snapshot = KyuseiCockpitSnapshotBuilder.Build(engine, chart, today);
        // The cockpit line gives the year with its doukai palace name, phase and symbol, and
        // appends the month's palace and phase only when a month snapshot exists.
        var cockpit = $"{snapshot.ThisYear.Year}年　同会 {KyuseiStarTables.PalaceName(snapshot.ThisYear.DoukaiPalace)}（{snapshot.ThisYear.PhaseName}{snapshot.ThisYear.Symbol}）" +
                      (snapshot.ThisMonth is null ? "" : $"・月運 {KyuseiStarTables.PalaceName(snapshot.ThisMonth.DoukaiPalace)}（{snapshot.ThisMonth.PhaseName}）");
        var result = exporter.Export(new DiffReportPdfRequest(chart.Profile.DisplayName, compareFrom, today, hasFrom, sinceFrom, upcoming, cockpit, directory, profile));
        File.WriteAllText(Path.Combine(directory, "diff-pdf-result.json"),
            JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
        if (!string.IsNullOrEmpty(result.OutputPath))
        {
            return true;
        }
        Console.Error.WriteLine(result.Message);
        return false;
    }

    // 流派比較レポートPDFを実機検証用に出力する (プロ版機能)。
    private static bool ExportRuleSetComparisonPdf(IServiceProvider provider, string outputDirectory, string? birthText, string? genderText)
    {
        // Premium-only helpers test the edition first and return false after an error line, before
        // the output folder is created, so no result JSON is written.
        if (!AppEdition.IsPremium)
        {
            Console.Error.WriteLine("流派比較レポートPDFはプロプレミアム版限定の機能です。");
            return false;
        }

        var directory = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(directory);
        var shell = provider.GetRequiredService<ShellViewModel>();
        // The comparison rows come from the shell, so the chart is computed through the shell with
        // a fixed name rather than ComputeCliChart. A blank birth date leaves whatever intake text
        // the shell already held.
        ApplyIntake(shell, birthText, null, "検証 太郎", genderText);
        shell.RecomputeChart();
        var chart = shell.LastChart ?? throw new InvalidOperationException("Chart calculation failed for ruleset comparison PDF.");
        var catalog = provider.GetRequiredService<IRuleSetCatalog>();
        // Descriptors are keyed by display name, keeping the first when two share a name, because
        // the comparison rows carry only display names.
        var descriptorsByName = catalog.GetAll()
            .GroupBy(d => d.DisplayName)
            .ToDictionary(g => g.Key, g => g.First());
        var entries = shell.RuleSetComparisonRows.Select(r =>
        {
            // A row with no matching descriptor keeps its display name as the id and gets an empty
            // category and description.
            descriptorsByName.TryGetValue(r.DisplayName, out var descriptor);
            return new RuleSetComparisonPdfEntry(
                RuleSetId: descriptor?.RuleSetId ?? r.DisplayName,
                DisplayName: r.DisplayName,
                Category: descriptor?.Category ?? "",
                Description: descriptor?.Description ?? "",
                Honmei: r.Honmei,
                Getsumei: r.Getsumei,
                Keisha: r.Keisha,
                MaxKichi: r.MaxKichi,
                TeiiTaichu: r.TeiiTaichu,
                DifferenceMemo: r.DifferenceMemo);
        }).ToList();
        var exporter = provider.GetRequiredService<IRuleSetComparisonPdfExporter>();
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        var result = exporter.Export(new RuleSetComparisonPdfRequest(chart.Profile.DisplayName, entries, directory, profile));
        File.WriteAllText(Path.Combine(directory, "ruleset-comparison-pdf-result.json"),
            JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
        if (!string.IsNullOrEmpty(result.OutputPath))
        {
            return true;
        }
        Console.Error.WriteLine(result.Message);
        return false;
    }

    // 家族相性マトリクスPDF (顧客DB先頭N名で相互相性) を実機検証用に出力する (プロ版機能)。
    private static bool ExportFamilyMatrixPdf(IServiceProvider provider, string outputDirectory, string? countText)
    {
        if (!AppEdition.IsPremium)
        {
            Console.Error.WriteLine("家族相性マトリクスPDFはプロプレミアム版限定の機能です。");
            return false;
        }

        var directory = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(directory);
        // The count is clamped to 3 to 6, default 6: --family-count 2 gives 3 and 9 gives 6.
        var count = int.TryParse(countText, out var c) ? Math.Clamp(c, 3, 6) : 6;
        var initializer = provider.GetRequiredService<InitializeCustomerStoreUseCase>();
        // The customer store is initialised before the search, so a first run on a fresh database
        // can still be queried.
        initializer.ExecuteAsync().GetAwaiter().GetResult();
        // Only the first 100 customers returned by an empty search are considered, and the first
        // count of those become matrix members.
        var customers = provider.GetRequiredService<SearchCustomersUseCase>()
            .ExecuteAsync(new CustomerSearchQuery("", 100, 0)).GetAwaiter().GetResult()
            .Take(count).ToList();
        // Fewer than three customers aborts with an error line that states the current count.
        if (customers.Count < 3)
        {
            Console.Error.WriteLine($"家族相性マトリクスPDFには顧客が最低{3}名必要です（顧客DBには現在{customers.Count}名しか登録されていません）。");
            return false;
        }

        var engine = provider.GetRequiredService<IKyuseiCalculationEngine>();
        var ruleSet = provider.GetRequiredService<IRuleSetCatalog>().GetRequired("KYUSEI_STANDARD");
        // Each member's chart is calculated from stored birth data with the standard rule set's
        // profile, bypassing the shell.
        var members = customers.Select(c => new FamilyMatrixMember(
                c.DisplayName,
                engine.Calculate(new BirthProfile(c.DisplayName, c.BirthDate, c.BirthTime, c.Gender), ruleSet.Profile)))
            .ToList();
        var exporter = provider.GetRequiredService<IFamilyMatrixPdfExporter>();
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        var result = exporter.Export(new FamilyMatrixPdfRequest("ご家族", members, directory, profile));
        File.WriteAllText(Path.Combine(directory, "family-matrix-pdf-result.json"),
            JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
        if (!string.IsNullOrEmpty(result.OutputPath))
        {
            return true;
        }
        Console.Error.WriteLine(result.Message);
        return false;
    }

    // テーマ別ライフマップPDFを今年から指定年数分出力する。
    private static bool ExportLifeMapPdf(IServiceProvider provider, string outputDirectory, string? yearsText, string? birthText, string? timeText, string? nameText, string? genderText, string? designThemeId)
    {
        if (!AppEdition.IsPremium)
        {
            Console.Error.WriteLine("テーマ別ライフマップPDFはプロプレミアム版限定の機能です。");
            return false;
        }

        // The span defaults to 10 years; anything outside 1 to 20 is rejected and the given value
        // is echoed in the error.
        var years = int.TryParse(yearsText, out var y) ? y : 10;
        if (years is < 1 or > MaxThemeLifeMapCliYears)
        {
            Console.Error.WriteLine($"--years は1〜{MaxThemeLifeMapCliYears}の範囲で指定してください（画面から選べる最大範囲と同じ上限です）。指定値: {years}");
            return false;
        }

        var directory = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(directory);

        var shell = provider.GetRequiredService<ShellViewModel>();
        // Name and gender fall back to fixed sample values when not given; birth and time keep the
        // shell's current text when blank.
        ApplyIntake(shell, birthText, timeText, nameText ?? "サンプル 花子", genderText ?? "女");
        shell.RecomputeChart();
        var chart = shell.LastChart ?? throw new InvalidOperationException("Chart calculation failed for lifemap PDF.");

        var exporter = provider.GetRequiredService<ILifeMapPdfExporter>();
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        // 今年を起点とする
        var thisYear = DateTime.Now.Year;
        // thisYear holds the current year here, so the list is that year and the years after it:
        // with 10 years starting in year Y it holds Y through Y+9.
        var reportYears = Enumerable.Range(thisYear, years).ToList();
        var result = exporter.Export(new LifeMapPdfRequest(chart.Profile.DisplayName, chart, reportYears, directory, profile, false, designThemeId));
        File.WriteAllText(Path.Combine(directory, "lifemap-pdf-result.json"),
            JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
        if (!string.IsNullOrEmpty(result.OutputPath))
        {
            return true;
        }

        Console.Error.WriteLine(result.Message);
        return false;
    }

    // テーマ別ライフマップ詳細ページPDF — 指定年数分を複数ページで出力する。
    private static bool ExportThemeDetailPdf(IServiceProvider provider, string outputDirectory, string? themeText, string? yearsText, string? birthText, string? timeText, string? nameText, string? genderText, string? designThemeId)
    {
        if (!AppEdition.IsPremium)
        {
            Console.Error.WriteLine("テーマ別ライフマップ（個別）PDFはプロプレミアム版限定の機能です。");
            return false;
        }

        // The theme is validated before the years, so a run with both wrong reports the theme
        // first.
        var themeKind = ParseThemeKind(themeText);
        if (themeKind is null)
        {
            Console.Error.WriteLine("--theme には wealth|health|relationship|career|moving のいずれかを指定してください。");
            return false;
        }

        var years = int.TryParse(yearsText, out var y) ? y : 10;
        if (years is < 1 or > MaxThemeLifeMapCliYears)
        {
            Console.Error.WriteLine($"--years は1〜{MaxThemeLifeMapCliYears}の範囲で指定してください（画面から選べる最大範囲と同じ上限です）。指定値: {years}");
            return false;
        }

        var directory = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(directory);

        var shell = provider.GetRequiredService<ShellViewModel>();
        ApplyIntake(shell, birthText, timeText, nameText ?? "サンプル 花子", genderText ?? "女");
        shell.RecomputeChart();
        var chart = shell.LastChart ?? throw new InvalidOperationException("Chart calculation failed for theme detail PDF.");

        var exporter = provider.GetRequiredService<IThemeDetailPdfExporter>();
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        var thisYear = DateTime.Now.Year;
        // The pages cover the current year and the following years, the same span rule as the
        // life-map export.
        var reportYears = Enumerable.Range(thisYear, years).ToList();
        var result = exporter.Export(new ThemeDetailPdfRequest(
            chart.Profile.DisplayName, chart, themeKind.Value, reportYears, directory, profile, false, designThemeId));
        File.WriteAllText(Path.Combine(directory, "theme-detail-pdf-result.json"),
            JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
        if (!string.IsNullOrEmpty(result.OutputPath))
        {
            return true;
        }

        Console.Error.WriteLine(result.Message);
        return false;
    }

    // --theme 引数の「wealth/金運」などを ThemeKind に写す。未対応なら null。
    private static ThemeKind? ParseThemeKind(string? text) => (text ?? "").Trim().ToLowerInvariant() switch
    {
        "wealth" or "money" or "金運" => ThemeKind.Wealth,
        "health" or "健康" => ThemeKind.Health,
        "恋愛" or "結婚" or "relationship" or "love" => ThemeKind.Relationship,
        "career" or "仕事" or "転職" or "work" => ThemeKind.Career,
        "moving" or "移動" or "move" or "住まい" => ThemeKind.Moving,
        _ => null
    };

    // メール鑑定の下書きテキストとPDFを CLI から出力する (プロ版機能)。
    private static bool ExportMailDraftPdf(IServiceProvider provider, string outputDirectory, string? birthText, string? genderText, string? charsText, string? themeText)
    {
        if (!AppEdition.IsPremium)
        {
            Console.Error.WriteLine("メール鑑定パックはプロプレミアム版限定の機能です。");
            return false;
        }

        var directory = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(directory);

        // The target length defaults to 1600 characters; MailDraftBuilder resolves the category
        // loosely from the --theme text.
        var chars = int.TryParse(charsText, out var c) ? c : 1600;
        var category = MailDraftBuilder.ResolveCategoryFromLoose(themeText);
        var chart = ComputeCliChart(provider, birthText, genderText);
        var reading = provider.GetRequiredService<ExecuteReadingUseCase>();
        // The chart above is used only for its profile; the reading is run again through Execute
        // with the category's reading theme to get the text the draft is cut from.
        var categoryReading = reading.Execute(new ReadingRequest(chart.Profile.DisplayName, chart.Profile.BirthDate, chart.Profile.BirthTime, chart.Profile.Gender, "KYUSEI_STANDARD", category.ReadingTheme));
        var draft = MailDraftBuilder.Build(categoryReading.ReadingText, category.Id, chars);
        var mailbook = provider.GetRequiredService<IMailTemplateStore>().Load();
        var name = chart.Profile.DisplayName;
        // Fill substitutes the customer name and category label into the mail-book templates; the
        // text file joins greeting, draft, closing and disclaimer with blank lines.
        string Fill(string t) => t.Replace("{customerName}", name).Replace("{category}", category.Label);
        var text = $"{Fill(mailbook.Greeting)}\n\n{draft.Text}\n\n{Fill(mailbook.Closing)}\n\n{Fill(mailbook.Disclaimer)}";
        File.WriteAllText(Path.Combine(directory, "mail-draft.txt"), text, Encoding.UTF8);

        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        var pdfResult = provider.GetRequiredService<IMailReadingPdfExporter>().Export(new MailReadingPdfRequest(name, category.Label, chars, draft.Text, Fill(mailbook.Greeting), Fill(mailbook.Closing), Fill(mailbook.Disclaimer), directory, profile));

        // WithinBounds is true when the draft's character count lies inside the builder's lower
        // and upper bounds inclusive: with bounds of 1400 and 1800, a count of 1580 passes and
        // 1850 does not.
        File.WriteAllText(Path.Combine(directory, "mail-draft-result.json"),
            JsonSerializer.Serialize(new { Category = category.Label, TargetChars = chars, draft.CharCount, draft.LowerBound, draft.UpperBound, WithinBounds = draft.CharCount >= draft.LowerBound && draft.CharCount <= draft.UpperBound, SectionCount = draft.UsedHeadings.Count, pdfResult.OutputPath, pdfResult.PageCount }, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
        if (!string.IsNullOrEmpty(pdfResult.OutputPath))
        {
            return true;
        }

        Console.Error.WriteLine(pdfResult.Message);
        return false;
    }

    // 講習会講師キットPDFを CLI から出力する (プロ版機能)。
    private static bool ExportLecturerKitPdf(IServiceProvider provider, string outputDirectory, string? birthText, string? genderText, string? levelText)
    {
        if (!AppEdition.IsPremium)
        {
            Console.Error.WriteLine("講師キットPDFはプロプレミアム版限定の機能です。");
            return false;
        }

        var directory = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(directory);

        // Any level text other than intermediate or its Japanese word gives the beginner kit.
        var level = (levelText ?? "").Trim().ToLowerInvariant() switch
        {
            "intermediate" or "中級" => LecturerKitLevel.Intermediate,
            _ => LecturerKitLevel.Beginner
        };

        // A fixed label names the teaching chart; the worksheet built from it counts masked cells
        // against the total, and both counts go into the result JSON.
        var chart = ComputeCliChart(provider, birthText, genderText, name: "教材用命式");
        var worksheet = LecturerKitContentBuilder.Build(chart, level);
        var request = LecturerKitContentBuilder.ToPdfRequest(worksheet, "教材用命式", chart, level, directory);
        var result = provider.GetRequiredService<ILecturerKitPdfExporter>().Export(request);

        File.WriteAllText(Path.Combine(directory, "lecturer-kit-result.json"),
            JsonSerializer.Serialize(new { Level = level.ToString(), worksheet.MaskedCellCount, worksheet.TotalCellCount, result.OutputPath, result.PageCount }, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
        if (!string.IsNullOrEmpty(result.OutputPath))
        {
            return true;
        }

        Console.Error.WriteLine(result.Message);
        return false;
    }

    // フォローセンター(来店後フォロー)を CLI から出力する (プロ版機能)。
    // ダッシュボード=登録顧客の転機を JSON に集約 / お便り=対象者1名への月運お便りを PDF。
    private static bool ExportFollowUpPdf(IServiceProvider provider, string outputDirectory, string? monthsText)
    {
        if (!AppEdition.IsPremium)
        {
            Console.Error.WriteLine("フォローセンターPDFはプロプレミアム版限定の機能です。");
            return false;
        }

        var directory = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(directory);

        // --months は 1..3 にクランプする。
        var months = int.TryParse(monthsText, out var m) ? Math.Clamp(m, 1, 3) : 1;
        var today = DateOnly.FromDateTime(DateTime.Now);

        // The customer store is initialised, then up to 500 customers are loaded and their birth
        // data handed to DetectAll with today and the month count.
        provider.GetRequiredService<InitializeCustomerStoreUseCase>().ExecuteAsync().GetAwaiter().GetResult();
        var customers = provider.GetRequiredService<SearchCustomersUseCase>()
            .ExecuteAsync(new CustomerSearchQuery("", 500, 0)).GetAwaiter().GetResult();
        var engine = provider.GetRequiredService<IKyuseiCalculationEngine>();
        var events = KyuseiFollowUpDetector.DetectAll(engine, customers.Select(c => (c.CustomerId, c.DisplayName, c.BirthDate, c.BirthTime, c.Gender)), today, months);

        // ① ダッシュボード (登録顧客全員の転機を集計する)。
        File.WriteAllText(Path.Combine(directory, "followup-dashboard-result.json"),
            JsonSerializer.Serialize(new
            {
                Today = today.ToString("yyyy-MM-dd"),
                Months = months,
                CustomerCount = customers.Count,
                EventCount = events.Count,
                ByKind = events.GroupBy(ev => ev.Kind).ToDictionary(g => g.Key, g => g.Count()),
                Events = events
            }, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);

        // The mail book supplies the greeting, closing and disclaimer for the letter.
        var mailbook = provider.GetRequiredService<IMailTemplateStore>().Load();
        var letter = provider.GetRequiredService<IFollowUpLetterPdfExporter>();

        // ② お便りPDF。転機のある顧客がいればその最初の1人、いなければ先頭の顧客を対象にする。
        var target = events.Count > 0
            ? customers.FirstOrDefault(c => c.CustomerId == events[0].CustomerId)
            : customers.FirstOrDefault();
        // A letter is exported on every path, so the run's success depends only on whether the
        // exporter wrote a file.
        FollowUpLetterPdfResult result;
        // The target is the customer of the first event, or the first customer when there are no
        // events. If that event's id is not among the loaded customers, target is null and the
        // placeholder letter is written.
        if (target is not null)
        {
            // The target's chart uses KyuseiFollowUpDetector.DefaultProfile, and the letter lists
            // only the events that belong to this customer.
            var chart = engine.Calculate(new BirthProfile(target.DisplayName, target.BirthDate, target.BirthTime, target.Gender), KyuseiFollowUpDetector.DefaultProfile);
            var snapshot = KyuseiCockpitSnapshotBuilder.Build(engine, chart, today);
            var targetEvents = events.Where(ev => ev.CustomerId == target.CustomerId).ToList();
            string Fill(string t) => t.Replace("{customerName}", target.DisplayName).Replace("{category}", "今月のお便り");
            // The month line is null when the snapshot has no month entry; the greeting and
            // closing are filled with the name, while the disclaimer is passed unfilled.
            result = letter.Export(new FollowUpLetterPdfRequest(
                target.CustomerId, target.DisplayName,
                KyuseiStarTables.PalaceName(snapshot.ThisYear.DoukaiPalace), snapshot.ThisYear.PhaseName, snapshot.ThisYear.Symbol,
                snapshot.ThisMonth is null ? null : KyuseiStarTables.PalaceName(snapshot.ThisMonth.DoukaiPalace) + "回座　" + snapshot.ThisMonth.PhaseName + snapshot.ThisMonth.Symbol,
                targetEvents, Fill(mailbook.Greeting), Fill(mailbook.Closing), mailbook.Disclaimer,
                directory, null, false, null));
        }
        else
        {
            // With no customers at all, a placeholder letter with fixed notice texts is still
            // exported.
            result = letter.Export(new FollowUpLetterPdfRequest(
                "", "（対象者なし）", "―", "―", "", null, Array.Empty<FollowUpEvent>(),
                "現在、登録されている顧客がいません。", "顧客をご登録いただくと、転機の検出とお便りの作成ができます。", mailbook.Disclaimer,
                directory, null, false, null));
        }
        File.WriteAllText(Path.Combine(directory, "followup-letter-result.json"),
            JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
        if (!string.IsNullOrEmpty(result.OutputPath))
        {
            return true;
        }

        Console.Error.WriteLine(result.Message);
        return false;
    }

    // 指定日の来客準備シートを CLI から出力する (プロ版機能)。
    // 予約の顧客名と表示名が一致する顧客1件を紐付ける。日付は --date で上書きできる。
    private static bool ExportPrepSheetPdf(IServiceProvider provider, string outputDirectory, string? dateText)
    {
        if (!AppEdition.IsPremium)
        {
            Console.Error.WriteLine("鑑定準備シートPDFはプロプレミアム版限定の機能です。");
            return false;
        }

        var directory = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(directory);

        // The date accepts slashes or hyphens under the invariant culture and defaults to today.
        var targetDate = DateOnly.TryParse((dateText ?? "").Replace('/', '-'), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d)
            ? d
            : DateOnly.FromDateTime(DateTime.Now);

        // Both stores are initialised before reading; up to 2000 appointments are loaded and kept
        // only when their scheduled local date equals the target date.
        provider.GetRequiredService<InitializePracticeStoreUseCase>().ExecuteAsync().GetAwaiter().GetResult();
        provider.GetRequiredService<InitializeCustomerStoreUseCase>().ExecuteAsync().GetAwaiter().GetResult();
        var appointments = provider.GetRequiredService<ListAppointmentsUseCase>()
            .ExecuteAsync(2000).GetAwaiter().GetResult()
            .Where(a => DateOnly.FromDateTime(a.ScheduledAt.LocalDateTime) == targetDate)
            .ToList();
        var customersList = provider.GetRequiredService<SearchCustomersUseCase>()
            .ExecuteAsync(new CustomerSearchQuery("", 500, 0)).GetAwaiter().GetResult();
        var listReadingSessions = provider.GetRequiredService<ListReadingSessionsUseCase>();
        var noteStore = provider.GetRequiredService<ICockpitNoteStore>();
        var engine = provider.GetRequiredService<IKyuseiCalculationEngine>();

        var inputs = appointments.Select(a =>
        {
            // Matching is by exact display name against the trimmed appointment name. Exactly one
            // match links that customer; two or more flag the entry as ambiguous and link none;
            // zero links none without the flag.
            var matches = customersList
                .Where(c => c.DisplayName == a.CustomerName.Trim())
                .ToList();
            var customer = matches.Count == 1 ? matches[0] : null;
            var isAmbiguous = matches.Count > 1;

            var lookup = customer is null
                ? null
                : new PrepSheetContentBuilder.CustomerLookup(customer.CustomerId, customer.DisplayName, customer.BirthDate, customer.BirthTime, customer.Gender);

            // For a linked customer the latest reading session, fetched with a limit of 1, and the
            // most recently saved cockpit note are attached; with no customer both stay null.
            var session = customer is null
                ? null
                : listReadingSessions
                    .ExecuteAsync(customer.CustomerId, 1).GetAwaiter().GetResult()
                    .FirstOrDefault();

            var noteEntry = customer is null
                ? null
                : noteStore.Load(customer.CustomerId)
                    .OrderByDescending(n => n.SavedAt)
                    .FirstOrDefault();

            return PrepSheetContentBuilder.Build(engine, a, lookup, targetDate, session, noteEntry, null, isAmbiguous);
        }).ToList();

        var exporter = provider.GetRequiredService<IPrepSheetPdfExporter>();
        var result = exporter.Export(new PrepSheetPdfRequest(targetDate, inputs, directory, null, false, null));
        File.WriteAllText(Path.Combine(directory, "prepsheet-result.json"),
            JsonSerializer.Serialize(new { TargetDate = targetDate.ToString("yyyy-MM-dd"), AppointmentCount = appointments.Count, result.OutputPath, result.PageCount, result.Message }, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
        if (!string.IsNullOrEmpty(result.OutputPath))
        {
            return true;
        }

        Console.Error.WriteLine(result.Message);
        return false;
    }

    // SNS共有画像カード (SNS投稿素材スタジオ) を CLI から出力する (プロ版機能)。
    // 単日は 1 枚、--week 指定時は 7 日分を出力する。
    private static bool ExportSnsImages(IServiceProvider provider, string outputDirectory, string? birthText, string? genderText, string? dateText, string? templateText, string? sizeText, string? colorText, bool exportWeek)
    {
        if (!AppEdition.IsPremium)
        {
            Console.Error.WriteLine("SNS投稿素材スタジオはプロプレミアム版限定の機能です。");
            return false;
        }

        var directory = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(directory);

        var baseDate = DateOnly.TryParse((dateText ?? "").Replace('/', '-'), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dt)
            ? dt
            : DateOnly.FromDateTime(DateTime.Now);

        // Template numbers map as 2 to the monthly lucky directions and 3 to the yearly star themes;
        // 1, a missing value or anything else gives the daily guidance.
        var template = (templateText ?? "1").Trim() switch
        {
            "2" => SnsCardTemplateKind.MonthlyKippou,
            "3" => SnsCardTemplateKind.YearlyStarThemes,
            _ => SnsCardTemplateKind.DailyNichiban
        };

        // Only portrait and its aliases select the portrait size; everything else is square.
        var size = (sizeText ?? "square").Trim().ToLowerInvariant() switch
        {
            "portrait" or "tate" or "縦長" => SnsCardSizeKind.Portrait,
            _ => SnsCardSizeKind.Square
        };

        // Navy and off-white have English and Japanese aliases; any other colour text gives white.
        var color = (colorText ?? "white").Trim().ToLowerInvariant() switch
        {
            "navy" or "紺" or "紺地" => SnsCardColorThemeKind.Navy,
            "kinari" or "生成り" => SnsCardColorThemeKind.Kinari,
            _ => SnsCardColorThemeKind.White
        };

        var chart = ComputeCliChart(provider, birthText, genderText);
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        var exporter = provider.GetRequiredService<ISnsCardImageExporter>();

        var request = new SnsCardExportRequest(template, chart, baseDate, size, color, profile, directory);

        // With --week the exporter's week method produces the set; otherwise the single card is
        // wrapped in an array so both paths report through the same list.
        IReadOnlyList<SnsCardExportResult> results = exportWeek
            ? exporter.ExportWeek(request)
            : new[] { exporter.Export(request) };

        File.WriteAllText(Path.Combine(directory, "sns-export-result.json"),
            JsonSerializer.Serialize(new
            {
                Template = template.ToString(),
                Size = size.ToString(),
                Color = color.ToString(),
                Week = exportWeek,
                Count = results.Count,
                Files = results
            }, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);

        // Success needs at least one result and a path on every one, so a week run with one
        // missing image returns false even though the JSON lists the other files.
        return results.Count > 0 && results.All(r => !string.IsNullOrEmpty(r.OutputPath));
    }

    // 1年12か月分の月運深掘りレポートPDFを CLI から出力する。
    private static bool ExportMonthlyDeepReportPdf(IServiceProvider provider, string outputDirectory, string? birthText, string? genderText, string? yearText)
    {
        var year = int.TryParse(yearText, out var y) ? y : DateTime.Now.Year;
        var directory = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(directory);

        var chart = ComputeCliChart(provider, birthText, genderText);
        // The content builder turns the chart and year into the per-month details and the keisha
        // narrative carried by the PDF request.
        var monthlyInputs = MonthlyDeepReportContentBuilder.Build(provider.GetRequiredService<IKyuseiCalculationEngine>(), chart, year);

        var exporter = provider.GetRequiredService<IMonthlyDeepReportPdfExporter>();
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        var result = exporter.Export(new MonthlyDeepReportPdfRequest(chart.Profile.DisplayName, year, chart, monthlyInputs.MonthlyDetails, monthlyInputs.KeishaNarrative, directory, profile, false));
        File.WriteAllText(Path.Combine(directory, "monthly-deep-report-pdf-result.json"),
            JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
        if (!string.IsNullOrEmpty(result.OutputPath))
        {
            return true;
        }

        Console.Error.WriteLine(result.Message);
        return false;
    }

    // Word貼り付け用テキストレポートを CLI から出力する (実機検証用)。
    private static bool ExportTextReport(IServiceProvider provider, string outputDirectory, string? birthText, string? genderText, string? formatText)
    {
        var directory = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(directory);

        // Only rtf or word selects RTF; anything else writes plain text.
        var format = (formatText ?? "").Trim().ToLowerInvariant() switch
        {
            "rtf" or "word" => TextReportFormat.Rtf,
            _ => TextReportFormat.PlainText
        };

        var chart = ComputeCliChart(provider, birthText, genderText);
        var readingText = provider.GetRequiredService<IProfessionalReadingTextGenerator>().Generate(chart, "総合");
        var lines = ShellViewModel.BuildReportLines(chart);
        // The rule-set descriptor is looked up by the chart's own id, which ComputeCliChart fixes
        // to the standard rule set, to print its display name.
        var descriptor = provider.GetRequiredService<IRuleSetCatalog>().GetRequired(chart.RuleSetId);
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();

        var result = provider.GetRequiredService<ITextReportExporter>().Export(new TextReportExportRequest(
            chart.Profile.DisplayName, "総合", descriptor.DisplayName, readingText, lines, directory, format,
            profile));

        File.WriteAllText(Path.Combine(directory, "text-export-result.json"),
            JsonSerializer.Serialize(new { Format = format.ToString(), result.OutputPath, result.BytesWritten, result.Message }, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
        if (!string.IsNullOrEmpty(result.OutputPath))
        {
            return true;
        }

        Console.Error.WriteLine(result.Message);
        return false;
    }

    // 予約を iCalendar (.ics) として CLI から出力する (実機検証用)。
    private static bool ExportIcsCalendar(IServiceProvider provider, string outputDirectory, string? fromText, string? daysText)
    {
        var directory = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(directory);

        // fromDate holds --from when it parses under the invariant culture,
        // otherwise today's date.
        var fromDate = DateOnly.TryParse((fromText ?? "").Replace('/', '-'), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d)
            ? d
            : DateOnly.FromDateTime(DateTime.Now);
        // The day count defaults to 30, and values below 1 are raised to 1: --days 0 gives 1.
        var days = int.TryParse(daysText, out var dd) ? Math.Max(dd, 1) : 30;

        provider.GetRequiredService<InitializePracticeStoreUseCase>().ExecuteAsync().GetAwaiter().GetResult();
        // Only the practice store is initialised; all loaded appointments, up to 5000, are passed
        // to the exporter with the window start and length.
        var appointments = provider.GetRequiredService<ListAppointmentsUseCase>()
            .ExecuteAsync(5000).GetAwaiter().GetResult();

        var result = provider.GetRequiredService<IIcsExporter>().Export(new IcsExportRequest(appointments, fromDate, days, directory));
        File.WriteAllText(Path.Combine(directory, "ics-export-result.json"),
            JsonSerializer.Serialize(new { FromDate = fromDate.ToString("yyyy-MM-dd"), Days = days, result.EventCount, result.OutputPath, result.Message }, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
        if (!string.IsNullOrEmpty(result.OutputPath))
        {
            return true;
        }

        Console.Error.WriteLine(result.Message);
        return false;
    }

    // 顧客DBから開運手帳/差分/月運PDFを顧客ごとに一括生成し、結果を batch-summary.json に書く (プロ版機能)。
    private static bool ExportPremiumBatch(IServiceProvider provider, string outputDirectory, string? kindsText, string? yearText, string? idsText)
    {
        // Unlike the other premium helpers, the denied path still creates the folder and writes
        // batch-summary.json with an empty OutputPath and a message, so a caller reading that file
        // sees why nothing was made.
        if (!AppEdition.IsPremium)
        {
            Console.Error.WriteLine("一括量産はプロプレミアム版限定の機能です。");
            var deniedDir = Path.GetFullPath(outputDirectory);
            Directory.CreateDirectory(deniedDir);
            File.WriteAllText(Path.Combine(deniedDir, "batch-summary.json"),
                JsonSerializer.Serialize(new { OutputPath = "", Message = "一括量産はプロプレミアム版限定の機能です。プロプレミアム版でご利用いただけます。" }, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
            return false;
        }

        var directory = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(directory);

        // PremiumBatchKinds.Parse turns the --kinds text into the list of report kinds run for
        // each customer, in that order.
        var kinds = PremiumBatchKinds.Parse(kindsText);
        var now = DateTime.Now;
        var year = int.TryParse(yearText, out var yy) ? yy : now.Year;
        var today = DateOnly.FromDateTime(now);
        // --ids is split on commas with empty entries dropped and the rest trimmed: "a, b,,c"
        // gives a, b and c. A missing or blank --ids gives null.
        var explicitIds = string.IsNullOrWhiteSpace(idsText)
            ? null
            : idsText.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

        provider.GetRequiredService<InitializeCustomerStoreUseCase>().ExecuteAsync().GetAwaiter().GetResult();
        var customers = provider.GetRequiredService<SearchCustomersUseCase>()
            .ExecuteAsync(new CustomerSearchQuery("", 500, 0)).GetAwaiter().GetResult();
        // SelectTargets returns both the customers to process and the names it skipped; the
        // skipped names go into the summary.
        var selection = PremiumBatchPlanner.SelectTargets(
            customers.Select(c => (c.CustomerId, c.DisplayName, c.BirthDate, c.BirthTime, c.Gender)), explicitIds);

        var engine = provider.GetRequiredService<IKyuseiCalculationEngine>();
        var ruleSet = provider.GetRequiredService<IRuleSetCatalog>().GetRequired("KYUSEI_STANDARD");
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        var techo = provider.GetRequiredService<IKaiunTechoPdfExporter>();
        var diff = provider.GetRequiredService<IDiffReportPdfExporter>();
        var monthly = provider.GetRequiredService<IMonthlyDeepReportPdfExporter>();

        var written = new List<object>();
        var failures = new List<object>();
        foreach (var target in selection.Targets)
        {
            // Each target gets its own folder named from display name and id through
            // MakeSafeFileName, so two customers with the same name still land in separate
            // folders.
            var folder = Path.Combine(directory, global::FortuneKit.Pdf.PdfReportComponents.MakeSafeFileName(target.DisplayName + "_" + target.CustomerId));
            Directory.CreateDirectory(folder);
            KyuseiChart chart;
            try
            {
                // A chart failure is recorded once under a chart-calculation kind and that
                // customer's reports are skipped; the loop continues with the next customer.
                chart = engine.Calculate(new BirthProfile(target.DisplayName, target.BirthDate, target.BirthTime, target.Gender), ruleSet.Profile);
            }
            catch (Exception ex)
            {
                failures.Add(new { target.CustomerId, target.DisplayName, Kind = "(命式計算)", Error = ex.Message });
                continue;
            }

            foreach (var kind in kinds)
            {
                // Each report kind has its own try, so one failing export is recorded and the
                // remaining kinds for the same customer still run.
                try
                {
                    switch (kind)
                    {
                        case PremiumBatchKind.Techo:
                            {
                                var techoResult = techo.Export(new KaiunTechoPdfRequest(target.DisplayName, year, chart, folder, profile));
                                written.Add(new { target.CustomerId, target.DisplayName, Kind = "techo", techoResult.OutputPath, techoResult.PageCount });
                                break;
                            }
                        case PremiumBatchKind.Diff:
                            {
                                // The diff report's forward timeline covers today to six months
                                // ahead, the same window the single diff export uses.
                                var fwd = KyuseiChangeTimelineBuilder.Build(engine, chart, today, today.AddMonths(6));
                                var snap = KyuseiCockpitSnapshotBuilder.Build(engine, chart, today);
                                var cockpit = $"{snap.ThisYear.Year}年　同会 {KyuseiStarTables.PalaceName(snap.ThisYear.DoukaiPalace)}（{snap.ThisYear.PhaseName}{snap.ThisYear.Symbol}）" +
                                              (snap.ThisMonth is null ? "" : $"・月運 {KyuseiStarTables.PalaceName(snap.ThisMonth.DoukaiPalace)}（{snap.ThisMonth.PhaseName}）");
                                // Batch diff reports have no past comparison: start and end are
                                // both today, the flag is false and the past list is empty.
                                var diffResult = diff.Export(new DiffReportPdfRequest(target.DisplayName, today, today, false, Array.Empty<ChangeEvent>(), fwd, cockpit, folder, profile));
                                written.Add(new { target.CustomerId, target.DisplayName, Kind = "diff", diffResult.OutputPath, diffResult.PageCount });
                                break;
                            }
                        case PremiumBatchKind.Monthly:
                            {
                                var monthlyInputs = MonthlyDeepReportContentBuilder.Build(engine, chart, year);
                                var monthlyResult = monthly.Export(new MonthlyDeepReportPdfRequest(target.DisplayName, year, chart, monthlyInputs.MonthlyDetails, monthlyInputs.KeishaNarrative, folder, profile, false));
                                written.Add(new { target.CustomerId, target.DisplayName, Kind = "monthly", monthlyResult.OutputPath, monthlyResult.PageCount });
                                break;
                            }
                    }
                }
                catch (Exception ex)
                {
                    failures.Add(new { target.CustomerId, target.DisplayName, Kind = kind.ToString(), Error = ex.Message });
                }
            }
        }

        // The summary records year, kinds, customer and target counts, skipped names, and every
        // written file and error, so partial results can be traced per customer and kind.
        File.WriteAllText(Path.Combine(directory, "batch-summary.json"),
            JsonSerializer.Serialize(new { Year = year, Kinds = kinds.Select(k => k.ToString()).ToList(), CustomerCount = customers.Count, TargetCount = selection.Targets.Count, SkippedCount = selection.SkippedNames.Count, selection.SkippedNames, GeneratedCount = written.Count, ErrorCount = failures.Count, Generated = written, Errors = failures }, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
        // Zero targets only prints a warning after the summary is written.
        if (selection.Targets.Count == 0)
        {
            Console.Error.WriteLine("一括量産の対象0件です（有効な生年月日を持つ顧客が見つかりませんでした）。");
        }

        // The method returns true whenever it gets this far, so exit code 0 does not mean every
        // report was written; the error count is in the summary.
        return true;
    }

    // 画面指定の文字列を起動時の表示画面に写す。
    private static void ApplyScreen(ShellViewModel shell, string screen)
    {
        // Names are lowercased first, so they are case-insensitive; several aliases map to each
        // screen, and anything unknown opens the chart workbench.
        shell.SelectedScreen = screen.ToLowerInvariant() switch
        {
            "diagnostics" or "first-run" or "firstrundiagnostics" => AppScreen.FirstRunDiagnostics,
            "activation" or "manual-activation" or "manualactivation" => AppScreen.ManualActivation,
            "dashboard" => AppScreen.Dashboard,
            "customers" or "customer" or "customermanagement" => AppScreen.CustomerManagement,
            "intake" or "intakeexecution" => AppScreen.IntakeExecution,
            "workbench" or "chart" or "houiban" or "chartworkbench" => AppScreen.ChartWorkbench,
            "learning" or "study" or "gakushu" => AppScreen.LearningWorkbench,
            "details" or "chartdetails" => AppScreen.ChartDetails,
            "cycles" or "fortune" or "fortunecycles" => AppScreen.FortuneCycles,
            "comparison" or "rulesetcomparison" or "ruleset" => AppScreen.RuleSetComparison,
            "compatibility" => AppScreen.Compatibility,
            "readingtexteditor" or "editor" or "reading-editor" => AppScreen.ReadingTextEditor,
            "pdfreport" or "pdf" => AppScreen.PdfReport,
            "studio" or "reportstudio" or "report-studio" => AppScreen.ReportStudio,
            "bunko" or "library" or "library-viewer" or "libraryviewer" => AppScreen.BunkoViewer,
            "livecockpit" or "cockpit" or "live-cockpit" or "live" => AppScreen.LiveCockpit,
            "mail-pack" or "mail-reading-pack" or "mailreadingpack" or "mail" => AppScreen.MailReadingPack,
            "presentation-mode" or "presentationmode" or "present" or "presentation" => AppScreen.Presentation,
            "themes" or "lifemap" or "themelifemap" or "theme-lifemap" => AppScreen.ThemeLifeMap,
            "themewealth" or "theme-wealth" => AppScreen.ThemeWealth,
            "themehealth" or "theme-health" => AppScreen.ThemeHealth,
            "themerelationship" or "theme-relationship" => AppScreen.ThemeRelationship,
            "themecareer" or "theme-career" => AppScreen.ThemeCareer,
            "thememoving" or "theme-moving" => AppScreen.ThemeMoving,
            "ruleset-settings" or "rulesetsettings" => AppScreen.RuleSetSettings,
            "master-data" or "master" or "masterdatamanagement" => AppScreen.MasterDataManagement,
            "practice" or "kichihou" or "yukidori" or "appointments" => AppScreen.PracticeWorkspace,
            "aiassistant" or "assistant" or "ai-assistant" or "chat" or "ai" => AppScreen.AiAssistant,
            "social-post" or "socialpost" or "social" or "sns" => AppScreen.SocialPost,
            "settings" => AppScreen.Settings,
            _ => AppScreen.ChartWorkbench,
        };
    }

    // --ai-test <ファイル> : ローカルAI整文を実行し、入力・出力・所要時間を JSON に保存する。
    private static void RunAiTest(IServiceProvider provider, string path)
    {
        // The result file's folder is created first, so the final JSON write does not fail on a
        // missing directory.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var polisher = provider.GetRequiredService<FortuneKit.Application.Operations.ILocalTextPolisher>();
        string sample;
        // The short-sample flag is read from the process arguments because only the result path is
        // passed in.
        if (Environment.GetCommandLineArgs().Any(a => a.Equals("--ai-test-short", StringComparison.OrdinalIgnoreCase)))
        {
            sample = "【本命星の性質】\n本命星は一白水星（1）で、柔らかな適応力と粘り強さが持ち味です。\n傾斜は乾宮傾斜で、内面には責任感と統率力を秘めています。";
        }
        else
        {
            // Otherwise the input is the shell's preview text for the fixed sample customer, or an
            // empty string if no preview was produced.
            var shell = provider.GetRequiredService<ShellViewModel>();
            shell.IntakeDisplayName = "サンプル 花子";
            shell.IntakeBirthDateText = "1985/08/01";
            shell.IntakeGenderText = "女";
            shell.RecomputeChart();
            sample = shell.PreviewText ?? "";
        }
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Polishing runs on the thread pool and is waited on synchronously, for the same UI-thread
        // reason as the model download, and the stopwatch covers only this call.
        var result = System.Threading.Tasks.Task.Run(() => polisher.PolishAsync(sample)).GetAwaiter().GetResult();
        sw.Stop();
        var host = provider.GetRequiredService<FortuneKit.LocalAi.LlamaServerHost>();
        // The payload records the host's model path, whether the result reports using the local
        // model and in which mode, and both texts with their lengths.
        var payload = new
        {
            ModelDetected = host.ModelPath,
            result.UsedLocalModel,
            result.Mode,
            ElapsedMs = sw.ElapsedMilliseconds,
            InputLength = sample.Length,
            OutputLength = result.Text.Length,
            Input = sample,
            Output = result.Text,
            result.Notes,
        };
        File.WriteAllText(path, JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
    }

    // --chat-test <ファイル> [--q <質問>] : ローカルAI サポートチャットを headless 検証し、
    // 質問と組込みAI回答を JSON に保存する。
    private static void RunChatTest(IServiceProvider provider, string path, string question)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var host = provider.GetRequiredService<LlamaServerHost>();
        // If the host reports the model unavailable, a SKIPPED JSON is written and printed and no
        // chart is computed.
        if (!host.IsAvailable())
        {
            // モデルが無い環境ではスキップした旨を書いて終わる。
            var skip = JsonSerializer.Serialize(new { Result = "SKIPPED", Reason = "モデル未配置のためスキップ（初回起動時にダウンロードされる方式。--download-model で事前取得可）", host.ModelPath, Question = question }, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(path, skip, Encoding.UTF8);
            Console.WriteLine(skip);
            return;
        }

        var shell = provider.GetRequiredService<ShellViewModel>();
        shell.IsActivated = true;
        shell.IntakeDisplayName = "サンプル 花子";
        shell.IntakeBirthDateText = "1985/08/01";
        shell.IntakeGenderText = "女";
        shell.RecomputeChart();
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // The question is set and the async send command awaited on the thread pool, then waited
        // on synchronously; the elapsed time covers the whole exchange.
        System.Threading.Tasks.Task.Run(async () =>
        {
            shell.ChatInput = question;
            await shell.SendChatCommand.ExecuteAsync(null);
        }).GetAwaiter().GetResult();
        sw.Stop();
        // The answer is the last message that is neither from the user nor the welcome message;
        // with none, a fixed no-answer marker is stored.
        var lastBot = shell.ChatMessages.LastOrDefault(m => !m.IsUser && !m.IsWelcome)?.Text ?? "(回答なし)";
        var payload = new
        {
            Result = "DONE",
            Question = question,
            Answer = lastBot,
            ElapsedMs = sw.ElapsedMilliseconds,
            ChartLoaded = shell.LastChart is not null,
            AiAvailable = host.IsAvailable(),
        };
        File.WriteAllText(path, JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
    }

    // --social-test <ファイル> : SNS共有投稿文生成を headless 検証し、
    // 投稿文と状態メッセージを JSON に保存する。
    private static void RunSocialPostTest(IServiceProvider provider, string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var shell = provider.GetRequiredService<ShellViewModel>();
        shell.IsActivated = true;
        shell.IntakeDisplayName = "サンプル 花子";
        shell.IntakeBirthDateText = "1985/08/01";
        shell.IntakeGenderText = "女";
        // A fixed sample customer is computed first, so the social post has a chart to draw from.
        shell.RecomputeChart();
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // The async generate command runs on the thread pool and is waited on synchronously; the
        // stopwatch times only that step.
        System.Threading.Tasks.Task.Run(async () =>
        {
            await shell.GenerateSocialPostCommand.ExecuteAsync(null);
        }).GetAwaiter().GetResult();
        sw.Stop();
        // A null draft is stored as an empty string, so the length and contains checks below
        // always have a value.
        var draft = shell.SocialPostDraftText ?? "";
        var payload = new
        {
            ChartLoaded = shell.LastChart is not null,
            ElapsedMs = sw.ElapsedMilliseconds,
            AiAvailable = provider.GetRequiredService<LlamaServerHost>().IsAvailable(),
            shell.SocialPostStatus,
            SocialPostDraftText = draft,
            DraftLength = draft.Length,
            // 投稿文に顧客名が含まれていないかを確認するための項目。
            DraftContainsSampleGivenName = draft.Contains("花子", StringComparison.Ordinal),
            DraftContainsSampleSurname = draft.Contains("サンプル", StringComparison.Ordinal),
        };
        File.WriteAllText(path, JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
    }

    // --kichihou-test : 祐気取り/吉方位カレンダーの命式(本命/月命/傾斜宮)と検索結果(推奨日)を
    // コンソールへ出し、可能なら -out のテキストファイルにも保存する。
    // FortuneKit.Pdf / Skia / システムフォントに依存しない。
    private static void RunKichihouTest(IServiceProvider provider, string? birth, string? fromText, string? toText, string? directionText, string? outPath)
    {
        var engine = provider.GetRequiredService<IKyuseiCalculationEngine>();
        var reading = provider.GetRequiredService<ExecuteReadingUseCase>();
        // Missing or unparsable dates fall back: birth to a fixed default, the start to today, and
        // the end to one month after the start.
        var birthDate = DateOnly.TryParse((birth ?? "").Replace('/', '-'), out var bd) ? bd : new DateOnly(1990, 6, 15);
        var from = DateOnly.TryParse((fromText ?? "").Replace('/', '-'), out var f) ? f : DateOnly.FromDateTime(DateTime.Today);
        var to = DateOnly.TryParse((toText ?? "").Replace('/', '-'), out var t) ? t : from.AddMonths(1);
        // Only the eight Japanese direction words set a filter; anything else searches every
        // direction.
        Direction? direction = (directionText ?? "").Trim() switch
        {
            "北" => Direction.North,
            "北東" => Direction.NorthEast,
            "東" => Direction.East,
            "南東" => Direction.SouthEast,
            "南" => Direction.South,
            "南西" => Direction.SouthWest,
            "西" => Direction.West,
            "北西" => Direction.NorthWest,
            _ => null
        };

        // The chart is always male, with the standard rule set and no birth time, whatever birth
        // date is given.
        var chart = reading.ComputeChart(new ReadingRequest("検証 太郎", birthDate, null, Gender.Male, "KYUSEI_STANDARD", "総合"));
        var result = engine.SearchKichihou(chart, from, to, direction);
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"祐気取りナビ（吉方位カレンダー）検証 — 生年月日 {birthDate:yyyy-MM-dd}");
        sb.AppendLine($"本命星: {chart.Honmei.Name}（{chart.Honmei.No}）／月命星: {chart.Getsumei.Name}（{chart.Getsumei.No}）／{chart.KeishaName}");
        sb.AppendLine($"吉方に取れる星: {(chart.KichiStars.Count == 0 ? "なし" : string.Join("・", chart.KichiStars))}／最大吉方: {(chart.MaxKichiStars.Count == 0 ? "なし" : string.Join("・", chart.MaxKichiStars))}");
        // The day count is inclusive, the DayNumber difference plus one: equal start and end give
        // 1 day, and a 30-day gap gives 31.
        sb.AppendLine($"検索期間: {from:yyyy-MM-dd} 〜 {to:yyyy-MM-dd}（{to.DayNumber - from.DayNumber + 1}日間）／方位フィルタ: {(direction.HasValue ? KyuseiStarTables.DirectionName(direction.Value) : "指定なし")}");
        sb.AppendLine($"推奨日（年盤・月盤・日盤の3盤とも凶が無く吉星が回る日）: {result.RecommendedDays.Count} 日");
        sb.AppendLine("----------------------------------------------------------------");
        foreach (var day in result.RecommendedDays)
        {
            var bestDirs = string.Join("・", day.BestDirections.Select(KyuseiStarTables.DirectionName));
            sb.AppendLine($"{day.Date:yyyy-MM-dd}（{day.DayKanshi}・日家{KyuseiStarTables.Get(day.DayStarNo).ShortName}） 吉方位: {bestDirs}");
        }

        // An empty result still produces a full report, ending with a hint line instead of day
        // rows.
        if (result.RecommendedDays.Count == 0)
        {
            sb.AppendLine("（該当日なし。期間を広げるか方位指定を外してください）");
        }

        var report = sb.ToString();
        Console.WriteLine(report);
        if (!string.IsNullOrWhiteSpace(outPath))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outPath))!);
            // The report file gets its folder created first and is written with an explicit UTF-8
            // byte order mark.
            File.WriteAllText(outPath, report, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
        }
    }

    // --moving-test : 引越しナビ（年月吉方検索）を Headless で検証し、結果をコンソール
    //（-out 指定時はテキストファイルにも）出力する。FortuneKit.Pdf/Skia/システムフォントに依存しない。
    private static void RunMovingTest(IServiceProvider provider, string? birth, string? genderText, string? fromYearText, string? toYearText, string? directionText, string? outPath)
    {
        var engine = provider.GetRequiredService<IKyuseiCalculationEngine>();
        var reading = provider.GetRequiredService<ExecuteReadingUseCase>();
        var birthDate = DateOnly.TryParse((birth ?? "").Replace('/', '-'), out var bd) ? bd : new DateOnly(1990, 6, 15);
        // Unknown or missing gender defaults to male, as in ComputeCliChart.
        var gender = (genderText ?? "").Trim().ToLowerInvariant() switch
        {
            "male" or "男性" or "m" or "男" => Gender.Male,
            "female" or "女性" or "f" or "女" => Gender.Female,
            _ => Gender.Male
        };
        var fromYear = int.TryParse(fromYearText, out var fy) ? fy : DateTime.Today.Year;
        // The end year defaults to three years after the start year, and the start to the current
        // year.
        var toYear = int.TryParse(toYearText, out var ty) ? ty : fromYear + 3;
        Direction? direction = (directionText ?? "").Trim() switch
        {
            "北" => Direction.North,
            "北東" => Direction.NorthEast,
            "東" => Direction.East,
            "南東" => Direction.SouthEast,
            "南" => Direction.South,
            "南西" => Direction.SouthWest,
            "西" => Direction.West,
            "北西" => Direction.NorthWest,
            _ => null
        };

        var chart = reading.ComputeChart(new ReadingRequest("検証 太郎", birthDate, null, gender, "KYUSEI_STANDARD", "総合"));
        var result = engine.SearchMovingWindows(chart, fromYear, toYear, direction);
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"引越しナビ（年月吉方検索）検証 — 生年月日 {birthDate:yyyy-MM-dd}");
        sb.AppendLine($"本命星: {chart.Honmei.Name}（{chart.Honmei.No}）／月命星: {chart.Getsumei.Name}（{chart.Getsumei.No}）／{chart.KeishaName}");
        // The year count is inclusive: a start year Y and end year Y+3 give 4 years.
        sb.AppendLine($"検索期間: {fromYear}年 〜 {toYear}年（{toYear - fromYear + 1}年間）／方位フィルタ: {(direction.HasValue ? KyuseiStarTables.DirectionName(direction.Value) : "指定なし")}");
        sb.AppendLine($"推奨月（年盤・月盤とも凶が無く吉星が回る年月×方位）: {result.Recommended.Count} 件");
        sb.AppendLine("----------------------------------------------------------------");
        foreach (var row in result.Recommended)
        {
            sb.AppendLine($"{row.Year}年{row.MonthNo}月節（節入り {row.SetsuStart:yyyy-MM-dd}） 方位: {row.DirectionName}（{row.Note}）");
        }

        if (result.Recommended.Count == 0)
        {
            sb.AppendLine("（該当月なし。期間を広げるか方位指定を外してください）");
        }

        var report = sb.ToString();
        Console.WriteLine(report);
        if (!string.IsNullOrWhiteSpace(outPath))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outPath))!);
            // Like the lucky-day report, the file is written with a UTF-8 byte order mark after
            // its folder is created.
            File.WriteAllText(outPath, report, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
        }
    }

    // 検証用サンプル顧客を最大 6 件作成する (--seed-customers 用)。重複の確認はしない。
    private static void RunSeedCustomers(IServiceProvider provider, int count)
    {
        // The customer store is initialised before any insert, so seeding works on a fresh
        // database.
        provider.GetRequiredService<InitializeCustomerStoreUseCase>().ExecuteAsync().GetAwaiter().GetResult();
        var create = provider.GetRequiredService<CreateCustomerUseCase>();
        var samples = new[]
        {
            ("検証家族 父", 1968, 3, 12, Gender.Male),
            ("検証家族 母", 1971, 9, 4, Gender.Female),
            ("検証家族 長男", 1996, 1, 20, Gender.Male),
            ("検証家族 長女", 1999, 11, 2, Gender.Female),
            ("検証家族 祖父", 1943, 5, 30, Gender.Male),
            ("検証家族 祖母", 1946, 8, 18, Gender.Female),
        };

        var made = 0;
        // The count is clamped to between 1 and the six samples, taken in list order: 0 gives one
        // customer, 4 gives the first four, 10 gives all six.
        foreach (var s in samples.Take(Math.Clamp(count, 1, samples.Length)))
        {
            // Each create is awaited before the next; nothing checks for an existing customer, so
            // running the seed twice stores every sample twice.
            create.ExecuteAsync(new CreateCustomerRequest(
                s.Item1, "", new DateOnly(s.Item2, s.Item3, s.Item4), null, s.Item5, "",
                "検証用サンプル顧客（--seed-customers）")).GetAwaiter().GetResult();
            made++;
        }

        Console.WriteLine($"{made}件のサンプル顧客を作成しました。");
    }

    // --self-test : 既知の計算結果との照合と起動時の画面状態を確認し、PASS/FAIL と結果を JSON に保存する。
    private static void RunSelfTest(IServiceProvider provider, string path, bool isTrial)
    {
        // The result file's folder is created first so the JSON write at the end cannot fail on a
        // missing directory.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        const string defaultRuleSetId = "KYUSEI_STANDARD";
        var engine = provider.GetRequiredService<IKyuseiCalculationEngine>();
        var reading = provider.GetRequiredService<ExecuteReadingUseCase>();
        var checks = new List<SelfTestCheck>();

        // Golden charts are computed through the reading use case with the standard rule set;
        // gender defaults to female and time to none.
        KyuseiChart Chart(int y, int m, int d, TimeOnly? time = null, Gender g = Gender.Female) =>
            reading.ComputeChart(new ReadingRequest("検証", new DateOnly(y, m, d), time, g, defaultRuleSetId, "総合"));

        // Expected and actual are compared as exact strings, so formatting such as the
        // parenthesised star number must match too.
        void Check(string name, string expected, string actual)
        {
            checks.Add(new SelfTestCheck(name, expected, actual, expected == actual));
        }

        static string Fmt(KyuseiStarInfo star) => $"{star.Name}({star.No})";

        var c1985 = Chart(1985, 8, 1);
        Check("本命星 1985-08-01", "六白金星(6)", Fmt(c1985.Honmei));

        var c2007 = Chart(2007, 2, 15);
        Check("月命星 2007-02-15", "二黒土星(2)", Fmt(c2007.Getsumei));

        var c2026a = Chart(2026, 7, 2);
        Check("月命星 2026-07-02", "四緑木星(4)", Fmt(c2026a.Getsumei));

        var c2026b = Chart(2026, 7, 15);
        Check("月命星 2026-07-15", "三碧木星(3)", Fmt(c2026b.Getsumei));

        // Two times minutes apart on one day straddle the start of the setsu year: the earlier
        // expects the previous year and the later the new one.
        Check("節年 2026-02-04 04:59", "2025", Chart(2026, 2, 4, new TimeOnly(4, 59)).SetsuYear.ToString());
        Check("節年 2026-02-04 05:02", "2026", Chart(2026, 2, 4, new TimeOnly(5, 2)).SetsuYear.ToString());

        Check("日干支 2007-01-01", "乙未", Chart(2007, 1, 1).DayKanshi);
        Check("日干支 2026-07-02", "丁丑", Chart(2026, 7, 2).DayKanshi);

        // The year plate is taken from a noon timestamp and checked on its centre star and three
        // direction fields; a null direction is printed as null so it fails against the expected
        // name.
        var plate = engine.BuildPlates(new DateTime(2026, 7, 1, 12, 0, 0), false).First(p => p.Kind == PlateKind.Year);
        Check("2026年盤 中宮", "1", plate.CenterStarNo.ToString());
        Check("2026年盤 五黄殺", "South", plate.GoousatsuDirection?.ToString() ?? "null");
        Check("2026年盤 暗剣殺", "North", plate.AnkensatsuDirection?.ToString() ?? "null");
        Check("2026年盤 歳破", "North", plate.HaDirection?.ToString() ?? "null");

        // FindChart looks for a birth with the given star numbers; if none exists in its scan, the
        // actual becomes a marker text and the check fails.
        var keisha = FindChart(reading, 1, 3);
        Check("傾斜 本命一白×月命三碧", "震宮傾斜", keisha?.KeishaName ?? "(該当誕生月なし)");

        var kichi = FindChart(reading, 1, 6);
        // The maximum lucky stars are joined with hyphens, so a single star gives its number alone
        // and two give numbers like 7-8.
        Check("最大吉方 本命一白×月命六白", "7",
            kichi == null ? "(該当誕生月なし)" : string.Join("-", kichi.MaxKichiStars));

        var sampleReading = reading.Execute(new ReadingRequest("サンプル 花子", new DateOnly(1985, 8, 1), new TimeOnly(10, 30), Gender.Female, defaultRuleSetId, "総合"));
        // The reading check passes when the text is non-blank and contains an opening section
        // bracket; the section count is the number of those brackets.
        var readingOk = !string.IsNullOrWhiteSpace(sampleReading.ReadingText) && sampleReading.ReadingText.Contains('【');
        checks.Add(new SelfTestCheck("鑑定文生成（ExecuteReading）", "非空・見出しあり",
            $"length={sampleReading.ReadingText!.Length}, sections={sampleReading.ReadingText.Split('【').Length - 1}", readingOk));

        var shell = provider.GetRequiredService<ShellViewModel>();
        if (isTrial)
        {
            shell.ApplyTrialStateForRender();
        }

        // The startup state is captured before activation and intake, so the JSON shows the shell
        // as it was right after construction.
        var chartBeforeIntake = shell.LastChart;
        var titleBeforeIntake = shell.CurrentScreenTitle;
        var lockedBeforeIntake = shell.IsLocked;
        var navBeforeIntake = shell.IsNavigationEnabled;

        if (!isTrial)
        {
            shell.IsActivated = true;
        }

        // StartWorkCommand runs before the intake fields are set, so the screen title afterwards
        // reflects the normal work flow.
        shell.StartWorkCommand.Execute(null);
        shell.IntakeDisplayName = "サンプル 花子";
        shell.IntakeBirthDateText = "1985/08/01";
        shell.IntakeBirthTimeText = "10:30";
        shell.IntakeGenderText = "女";
        shell.RecomputeChart();

        var chart = shell.LastChart;

        // The result is PASS only when every golden check passed; the shell fields reported after
        // it do not affect the verdict.
        var result = new
        {
            Result = checks.All(c => c.Pass) ? "PASS" : "FAIL",
            GoldenChecks = checks,
            GoldenPassCount = checks.Count(c => c.Pass),
            GoldenTotalCount = checks.Count,
            shell.ProductName,
            shell.CurrentScreenTitle,
            shell.RecommendedAiMode,
            shell.LicenseState,
            shell.IsTrial,
            NavCount = shell.NavItems.Count,
            RuleSetCount = shell.RuleSets.Count,
            CustomerCount = shell.Customers.Count,
            DiagnosticsCount = shell.DiagnosticsLines.Count,
            ProductNameHasOnlyPublicTitle = shell.ProductName == "九星気学プロ鑑定ソフト",
            StartupChartComputed = chartBeforeIntake is not null,
            StartupScreen = titleBeforeIntake,
            StartupIsLocked = lockedBeforeIntake,
            StartupNavEnabled = navBeforeIntake,
            ScreenAfterReading = shell.CurrentScreenTitle,
            ReadingExecuted = chart is not null && !string.IsNullOrEmpty(shell.PreviewText),
            Honmei = chart is null ? "" : Fmt(chart.Honmei),
            Getsumei = chart is null ? "" : Fmt(chart.Getsumei),
            Nichimei = chart is null ? "" : Fmt(chart.Nichimei),
            Keisha = chart?.KeishaName,
            YearKanshi = chart?.YearKanshi,
            DayKanshi = chart?.DayKanshi,
            KichiStars = chart is null ? "" : string.Join("-", chart.KichiStars),
            MaxKichiStars = chart is null ? "" : string.Join("-", chart.MaxKichiStars),
            BoundaryBasis = chart?.BoundaryBasis,
            EngineVersion = chart?.EngineVersion,
            ReadingLength = (shell.PreviewText ?? string.Empty).Length,
            ReadingSectionCount = (shell.PreviewText ?? string.Empty).Split('【').Length - 1,
            ReadingPreviewHead = (shell.PreviewText ?? string.Empty).Length > 40 ? shell.PreviewText![..40] : shell.PreviewText,
        };

        // The self-test JSON is written with an explicit UTF-8 byte order mark.
        File.WriteAllText(path, JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
    }

    // 1950〜2030年の各月15日生まれから、指定の本命星・月命星の組み合わせになる命式を探す。見つからなければ null。
    private static KyuseiChart? FindChart(ExecuteReadingUseCase reading, int honmei, int getsumei)
    {
        // Scans 81 years times 12 months, up to 972 chart computations, on the 15th of each month,
        // and returns the first hit in year-then-month order.
        for (var y = 1950; y <= 2030; y++)
        {
            for (var m = 1; m <= 12; m++)
            {
                var chart = reading.ComputeChart(new ReadingRequest("検証", new DateOnly(y, m, 15), null, Gender.Male, "KYUSEI_STANDARD", "総合"));
                if (chart.Honmei.No == honmei && chart.Getsumei.No == getsumei)
                {
                    return chart;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// One golden comparison; Pass is supplied by the caller rather than computed by the record.
    /// </summary>
    private sealed record SelfTestCheck(string Name, string Expected, string Actual, bool Pass);
}
