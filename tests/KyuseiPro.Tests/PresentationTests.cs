/*
 * The desktop shell (KyuseiPro.Presentation) driven as the GUI drives it, job by job: the
 * ShellViewModel is resolved from the container of PresentationTestHost and set activated, as the
 * headless modes of App.xaml.cs do (a fresh shell without a licence token is the trial edition).
 */
using FortuneKit.Application.Operations;
using KyuseiPro.Application.Operations;
using KyuseiPro.Core.Domain;
using KyuseiPro.Core.Services;
using KyuseiPro.Presentation.Navigation;
using KyuseiPro.Presentation.ViewModels;

namespace KyuseiPro.Tests;

/// <summary>
/// Drives the desktop shell's view models the way the GUI does, one job per test. Each test gets
/// its own PresentationTestHost, and Dispose deletes the host's container and folder. Activated
/// marks the container's singleton shell as activated and fills the intake fields, after which the
/// tests set properties and run commands and then read the resulting rows, status messages, stores
/// and written PDFs. WrittenPdf takes the output path from the last line of a status message and
/// returns that file's text with whitespace removed. G1 alone leaves the shell unactivated to check
/// the trial gating.
/// </summary>
public sealed class PresentationTests : IDisposable
{
    private readonly PresentationTestHost _host = new();

    public void Dispose() => _host.Cleanup();

    /// <summary>
    /// Returns the singleton shell marked as activated, with the name, the birth date (yyyy/MM/dd)
    /// and the gender text written into the intake. Repeated calls return the same object.
    /// </summary>
    private ShellViewModel Activated(string name = "山田 花子", string birth = "1990/06/15", string gender = "女")
    {
        var shell = _host.Shell;
        shell.IsActivated = true;
        shell.IntakeDisplayName = name;
        shell.IntakeBirthDateText = birth;
        shell.IntakeGenderText = gender;
        return shell;
    }

    /// <summary>The PDF named on the second line of a status message, in the picked folder, and its text without whitespace.</summary>
    private (string Path, string Text) WrittenPdf(string statusMessage)
    {
        // The path is the last line after splitting on '\n', and it must sit directly in the
        // host's pdf folder, the folder the tests set as PickedFolder.
        var path = statusMessage.Split('\n')[^1];
        Assert.Equal(_host.Path("pdf"), System.IO.Path.GetDirectoryName(path));
        using var doc = UglyToad.PdfPig.PdfDocument.Open(path);
        return (path, System.Text.RegularExpressions.Regex.Replace(string.Concat(doc.GetPages().Select(p => p.Text)), @"\s", ""));
    }

    [Fact]
    public void G5_G6_G7_IntakeRecomputesChartPlatesDirectionsAndFortunes()
    {
        var shell = Activated();
        // A freshly activated shell uses KYUSEI_STANDARD, shown with the name 標準（正時刻切替）.
        Assert.Equal("KYUSEI_STANDARD", shell.SelectedRuleSetId);
        Assert.Equal("標準（正時刻切替）", shell.SelectedRuleSetName);
        var chart = shell.LastChart!;
        Assert.Equal(("山田 花子", new DateOnly(1990, 6, 15)), (chart.Profile.DisplayName, chart.Profile.BirthDate));
        // The honmei label has the form "name（number）".
        Assert.Equal($"{chart.Honmei.Name}（{chart.Honmei.No}）", shell.Presenter!.HonmeiLabel);
        Assert.Contains(shell.Presenter.FactRows, r => r.Label == "最大吉方" && r.Value == shell.Presenter.MaxKichiStarsText);
        // The birth-year plate has nine cells, and its single centre cell carries the plate's
        // centre star.
        Assert.Equal(9, shell.Presenter.BirthYearPlateCells.Count);
        Assert.Equal(chart.BirthYearPlate.CenterStarNo, shell.Presenter.BirthYearPlateCells.Single(c => c.IsCenter).StarNo);
        Assert.Contains("【", shell.PreviewText);

        Assert.Equal(9, shell.SelectedPlateCells.Count);
        // The eight direction rows match the nine plate cells minus the centre.
        Assert.Equal(8, shell.SelectedDirectionRows.Count);
        // The single annual row for the current year is also the selected row, and its plate again
        // has nine cells.
        Assert.Equal(9, shell.AnnualRows.Count);
        Assert.Equal(DateTime.Now.Year, shell.AnnualRows.Single(r => r.IsCurrent).Year);
        Assert.Equal(shell.SelectedAnnualRow, shell.AnnualRows.Single(r => r.IsCurrent));
        Assert.Equal(9, shell.SelectedAnnualPlateCells.Count);
        Assert.Equal(12, shell.MonthlyRows.Count);
        // There is one daily row per day of the fortune month. The next line moves to the
        // following month with wrap-around: 12 % 12 + 1 = 1, and 6 becomes 7.
        Assert.Equal(DateTime.DaysInMonth(shell.FortuneYear, shell.FortuneMonth), shell.DailyRows.Count);
        Assert.Equal(101, shell.LifeCycleRows.Count);
        shell.FortuneMonth = shell.FortuneMonth % 12 + 1;
        Assert.Equal(DateTime.DaysInMonth(shell.FortuneYear, shell.FortuneMonth), shell.DailyRows.Count);

        var yearLabel = shell.SelectedPlateLabel;
        shell.SelectedPlateKind = "月盤";
        Assert.NotEqual(yearLabel, shell.SelectedPlateLabel);
        // Option index 1 is the traditional 30/60-degree mode. Unknown text such as "?" falls back
        // to EqualFortyFive.
        shell.SectorModeText = shell.SectorModeOptions[1];
        Assert.Equal((CompassSectorMode.TraditionalThirtySixty, "伝統方式(30/60度)"), (shell.SectorMode, shell.SectorModeText));
        shell.SectorModeText = "?";
        Assert.Equal(CompassSectorMode.EqualFortyFive, shell.SectorMode);

        // 時盤（十二刻）と日付の誤り。
        shell.HourPlateDateText = "2025-03-01";
        shell.RefreshHourPlatesCommand.Execute(null);
        // A valid date yields twelve hour rows, and the selected hour plate has nine cells.
        Assert.Equal(12, shell.HourRows.Count);
        Assert.Equal(9, shell.SelectedHourPlateCells.Count);
        // A date in MM/dd/yyyy order is rejected: the hour rows are cleared and the status asks
        // for yyyy/MM/dd.
        shell.HourPlateDateText = "03/01/2025";
        shell.RefreshHourPlatesCommand.Execute(null);
        Assert.Empty(shell.HourRows);
        Assert.Equal("日付は yyyy/MM/dd 形式で入力してください。", shell.StatusMessage);

        // 入力の誤りは直前の命式を残す。
        shell.IntakeBirthDateText = "1990.06.15";
        Assert.Same(chart, shell.LastChart);
    }

    [Fact]
    public async Task G4_G5_G9_CustomersReadingHistoryAndRuleSetComparison()
    {
        var shell = Activated("鈴木 一郎", "1975/11/03", "男");
        // The intake's name, birth date and gender become the new customer, who is listed first
        // and becomes the selected customer.
        shell.CreateCustomerCommand.Execute(null);
        Assert.Equal("顧客「鈴木 一郎」を登録しました。", shell.StatusMessage);
        var customer = shell.Customers[0];
        Assert.Equal((customer, "男"), (shell.SelectedCustomer, customer.GenderLabel));
        Assert.DoesNotMatch(@"^C-\d{9}$", customer.CustomerId);
        // The new customer also heads the group-compatibility member list.
        Assert.Equal(customer, shell.GroupMembers[0].Customer);

        shell.IntakeThemeText = "仕事・転職";
        // Running the reading switches to the chart workbench and copies the preview text into the
        // editor.
        await shell.ExecuteReadingCommand.ExecuteAsync(null);
        Assert.Equal((AppScreen.ChartWorkbench, "鑑定を実行しました。"), (shell.SelectedScreen, shell.StatusMessage));
        Assert.Equal(shell.PreviewText, shell.ReadingEditorText);
        // There are five comparison rows. One is marked as the standard condition, and another
        // memo notes that lucky directions are taken from the honmei only.
        Assert.Equal(5, shell.RuleSetComparisonRows.Count);
        Assert.Contains(shell.RuleSetComparisonRows, r => r.DifferenceMemo == "標準条件");
        Assert.Contains(shell.RuleSetComparisonRows, r => r.DifferenceMemo.Contains("吉方=本命のみ"));

        // 顧客を選び直すと、保存された鑑定履歴が表示される。
        shell.SelectedCustomer = null;
        shell.SelectedCustomer = customer;
        var row = Assert.Single(shell.ReadingHistory);
        // Exactly one history row is shown, holding the theme and rule-set name saved by the
        // reading above.
        Assert.Equal(("仕事・転職", "標準（正時刻切替）"), (row.Theme, row.RuleSetName));

        // Changing the rule set recomputes the chart, which then carries the new id.
        shell.SelectedRuleSetId = "KYUSEI_DATE_BOUNDARY";
        Assert.Equal(("日単位切替", "KYUSEI_DATE_BOUNDARY"), (shell.SelectedRuleSetName, shell.LastChart!.RuleSetId));

        // 削除は確認ダイアログ（一度だけ）で取り消せ、グループ相性のメンバーからも外れる。
        _host.ConfirmAnswer = false;
        // A declined dialog leaves the customer in the list.
        shell.DeleteSelectedCustomerCommand.Execute(null);
        Assert.Contains(customer, shell.Customers);
        _host.ConfirmAnswer = true;
        var asked = _host.Confirmations;
        shell.DeleteSelectedCustomerCommand.Execute(null);
        // An accepted delete asks exactly once more.
        Assert.Equal(asked + 1, _host.Confirmations);
        Assert.DoesNotContain(customer, shell.Customers);
        Assert.DoesNotContain(shell.GroupMembers, m => m.Customer == customer);
        Assert.Equal("顧客「鈴木 一郎」を削除しました。", shell.StatusMessage);
    }

    [Fact]
    public void G3_G8_CompatibilityOneToOneGroupAndBirthdayAlerts()
    {
        var shell = Activated();
        // The shell must already hold at least three customers, as the failure message puts it,
        // sample customers of a diagnostic launch.
        Assert.True(shell.Customers.Count >= 3, "sample customers of a diagnostic launch");
        // The second customer becomes person B. The result shows up both in the compatibility
        // screen and as a row of the theme life map.
        shell.SelectedCompatibilityCustomerB = shell.Customers[1];
        shell.ExecuteCompatibilityCommand.Execute(null);
        Assert.Equal(AppScreen.Compatibility, shell.SelectedScreen);
        Assert.Equal(shell.Customers[1].DisplayName, shell.LastCompatibility!.B.Profile.DisplayName);
        Assert.True(shell.ThemeLifeMap.HasCompatibilityRow);

        shell.GroupMembers[0].IsSelected = true;
        shell.ComputeGroupCompatibilityCommand.Execute(null);
        // A single selected member is refused with a message asking for two or more.
        Assert.Equal("メンバーを2名以上選んでください。", shell.GroupSummary);
        // Take(4) includes the member already selected, so four members give 4 × 3 / 2 = 6 pairs.
        foreach (var m in shell.GroupMembers.Take(4)) m.IsSelected = true;
        shell.ComputeGroupCompatibilityCommand.Execute(null);
        Assert.Equal(6, shell.GroupPairs.Count);
        Assert.StartsWith("4 名-6 組の相性を計算しました", shell.GroupSummary);

        shell.RefreshCustomerAlertsCommand.Execute(null);
        // The alert summary reports the count of BirthdayAlerts for the coming 30 days.
        Assert.Equal($"今後30日の誕生日 {shell.BirthdayAlerts.Count} 件", shell.AlertSummary);
    }

    [Fact]
    public void G14_G15_G16_G17_AppointmentsSearchesAndPractitionerTools()
    {
        var shell = Activated();
        shell.NewAppointmentName = "相談 A";
        shell.NewAppointmentDate = "2030/01/10 10:00";
        shell.NewAppointmentFee = "5000";
        shell.AddAppointmentCommand.Execute(null);
        Assert.Equal("予約「相談 A（2030/01/10 10:00）」を登録しました。", shell.StatusMessage);
        Assert.Single(shell.Appointments);
        // The revenue summary formats the fee with a thousands separator and counts the
        // appointment as upcoming.
        Assert.Contains("通算 1 件 / 5,000 円", shell.RevenueSummaryText);
        Assert.Contains("今後の予約 1 件", shell.RevenueSummaryText);

        shell.KichihouFromText = "2025/01/01";
        shell.KichihouToText = "2025/06/01";
        shell.SearchKichihouCommand.Execute(null);
        // The first range spans 151 days, over the 120-day limit. The shortened range spans 89
        // days and returns lucky days, whose selected plate has nine cells.
        Assert.Equal("検索期間は120日以内で指定してください。", shell.KichihouStatus);
        shell.KichihouToText = "2025/03/31";
        shell.SearchKichihouCommand.Execute(null);
        Assert.NotEmpty(shell.KichihouDays);
        Assert.Equal(9, shell.SelectedKichihouPlateCells.Count);

        shell.MovingFromYearText = "2026";
        shell.MovingToYearText = "2027";
        shell.SearchMovingWindowsCommand.Execute(null);
        Assert.EndsWith("の引越し吉方候補が見つかりました。", shell.MovingStatusText);
        // The selected moving candidate's year plate and month plate each have nine cells.
        Assert.Equal((9, 9), (shell.SelectedMovingYearPlateCells.Count, shell.SelectedMovingMonthPlateCells.Count));

        shell.GenerateMailDraftCommand.Execute(null);
        // The mail draft opens with the customer name and 様, and it quotes the presenter's maximum
        // lucky directions.
        Assert.StartsWith("山田 花子 様", shell.MailDraftText);
        Assert.Contains($"最大吉方: {shell.Presenter!.MaxKichiStarsText}", shell.MailDraftText);

        var csv = _host.Path("batch.csv");
        // The CSV has a header and two rows, and the second row's date cannot be parsed. One of
        // the two rows is therefore computed, and the result at index 1 carries the format error.
        File.WriteAllLines(csv, ["氏名,生年月日,性別", "甲,1980-01-01,男", "乙,not-a-date,女"]);
        // The path is wrapped in double quotes, and the batch must still open the file.
        shell.BatchCsvPath = $"\"{csv}\"";
        shell.RunBatchReadingCommand.Execute(null);
        Assert.Equal("2 件中 1 件を計算しました（失敗 1 件）。", shell.BatchStatus);
        Assert.Equal("生年月日の形式エラー", shell.BatchResults[1].Error);
    }

    [Fact]
    public void G10_UserRuleSetSavedAndReloadedByTheNextShell()
    {
        var shell = Activated();
        // These are the defaults of the user rule-set editor before any change is made.
        Assert.Equal(("立春の正確な時刻（分単位）", "定位対冲は参考表示"), (shell.UserYearBoundary, shell.UserTeiiTaichu));
        Assert.Equal(2, shell.UserFortuneCurveOptions.Count);
        Assert.Equal(shell.MasterRows.Count, KyuseiStarTables.All.Count + 13);
        // Option index 1 is saved as YearBoundaryMode.RisshunDate, as the assertion on the stored
        // set shows.
        shell.UserYearBoundary = shell.UserYearBoundaryOptions[1];
        shell.UserTeiiTaichu = "定位対冲を凶方位に採用";
        shell.UserFortuneCurve = "中宮ピークモデル";
        shell.SaveUserRuleSetCommand.Execute(null);
        Assert.Equal("ユーザー定義流派を保存しました。", shell.StatusMessage);

        // The second shell, built over the same stores, shows the saved choices, and the store's
        // Load returns the same values.
        var next = _host.NewShell();
        var saved = _host.Get<KyuseiPro.Rulesets.IUserRuleSetStore>().Load()!;
        Assert.Equal((YearBoundaryMode.RisshunDate, true, FortuneCurveModel.ChuguuPeak), (saved.YearBoundary, saved.UseTeiiTaichu, saved.FortuneCurve));
        Assert.Equal((shell.UserYearBoundaryOptions[1], "中宮ピークモデル"), (next.UserYearBoundary, next.UserFortuneCurve));
    }

    [Fact]
    public async Task G11_PolishReplacesTheEditorTextAndAFailureIsShownAsStatus()
    {
        var shell = Activated();
        // With no local model present, polishing falls back to the offline polisher: the status
        // shows its ModeText and the editor gains the fallback closing sentence.
        await shell.PolishReadingTextCommand.ExecuteAsync(null);
        Assert.Equal(FortuneKit.LocalAi.OfflineTextPolisher.ModeText, shell.StatusMessage);
        Assert.Contains("本鑑定は九星気学上の傾向整理としてお読みください。", shell.ReadingEditorText);

        // The replaced use case polishes through FailingPolisher, and the exception's message has
        // to surface in the status.
        var failing = _host.NewShell(new PolishReadingTextUseCase(new FailingPolisher()));
        failing.IsActivated = true;
        failing.IntakeBirthDateText = "1990/06/15";
        await failing.PolishReadingTextCommand.ExecuteAsync(null);
        Assert.Contains("ローカルAIに接続できません", failing.StatusMessage);
    }

    private sealed class FailingPolisher : ILocalTextPolisher
    {
        /// <summary>
        /// The method throws synchronously rather than returning a faulted task, so the shell must
        /// catch the exception at the call itself.
        /// </summary>
        public Task<LocalTextPolishResult> PolishAsync(string text, CancellationToken cancellationToken = default) =>
            throw new HttpRequestException("ローカルAIに接続できません");
    }

    [Fact]
    public async Task G12_G13_PdfPreviewExportAndReportStudioLayout()
    {
        var shell = Activated();
        // The argument "houi" selects the direction report. The page count appears at the start of
        // the preview status as 全Nページ.
        await shell.RefreshPreviewCommand.ExecuteAsync("houi");
        Assert.True(shell.PreviewPages.Count >= 4, shell.PreviewStatus);
        Assert.StartsWith($"全{shell.PreviewPages.Count}ページ", shell.PreviewStatus);

        _host.PickedFolder = _host.Path("pdf");
        // With AskPdfLocationEachTime set, the export asks the picker and so writes into the
        // host's pdf folder.
        shell.AskPdfLocationEachTime = true;
        await shell.ExportPdfReportCommand.ExecuteAsync("lifetime");
        var (export, text) = WrittenPdf(shell.PdfStatusMessage);
        Assert.EndsWith("_一生鑑定書.pdf", export);
        Assert.Contains("年齢期ブロック", text);
        // An activated shell writes no trial marking into the PDF.
        Assert.DoesNotContain("体験版", text);
        Assert.Equal("一生鑑定書（PDF）を作成しました。", shell.StatusMessage);
        // Before any compatibility has been computed, the compatibility export writes nothing and
        // only explains why.
        await shell.ExportPdfReportCommand.ExecuteAsync("compatibility");
        Assert.Equal("相性鑑定書は「相性鑑定」画面で相性を計算してから作成できます。", shell.PdfStatusMessage);

        var studio = shell.ReportStudio;
        Assert.Equal(ReportLayoutCatalog.StandardChapters.Count, studio.StandardChapters.Count);
        // The narrative chapter is disabled and a custom chapter is added. After saving, a fresh
        // JsonReportLayoutStore reads the same file back.
        studio.StandardChapters.Single(c => c.Key == "narrative").IsEnabled = false;
        studio.CustomChapterTitle = "所見";
        studio.CustomChapterBody = "本文";
        studio.SaveCommand.Execute(null);
        var layout = new JsonReportLayoutStore(_host.Path("report-layout.json")).Load()!;
        Assert.False(layout.StandardChapters.Single(c => c.Key == "narrative").Enabled);
        Assert.Equal(("所見", 16), (layout.CustomChapterTitle, layout.LifetimeChapters.Count));
        // A new view model over the same store loads the disabled chapter. Reset re-enables every
        // chapter in that view model only, without saving.
        var reopened = new ReportStudioViewModel(_host.Get<IReportLayoutStore>());
        Assert.False(reopened.StandardChapters.Single(c => c.Key == "narrative").IsEnabled);
        reopened.ResetToDefaultCommand.Execute(null);
        Assert.All(reopened.StandardChapters, c => Assert.True(c.IsEnabled));
    }

    [Fact]
    public void G20_LiveCockpitNotesSavedEditedAndDeleted()
    {
        var shell = Activated();
        var customerId = shell.SelectedCustomer!.CustomerId;
        var cockpit = shell.LiveCockpit;
        // The cockpit follows the intake name and builds its sections from the current chart.
        Assert.Equal("山田 花子", cockpit.CustomerName);
        Assert.NotEmpty(cockpit.Sections);
        cockpit.SelectThemeCommand.Execute("健康");
        Assert.All(cockpit.Sections, s => Assert.NotNull(s.Heading));

        cockpit.NoteText = "初回メモ";
        cockpit.SaveNoteToHistoryCommand.Execute(null);
        var note = Assert.Single(cockpit.NoteHistory);
        // The saved note records the theme selected at the moment of saving.
        Assert.Equal(("初回メモ", "健康"), (note.Text, note.Theme));
        cockpit.SelectedNote = note;
        // Editing goes select, begin edit, change text, update, and the store for this customer
        // then holds a single note with the new text.
        cockpit.BeginEditSelectedNoteCommand.Execute(null);
        cockpit.NoteText = "直したメモ";
        cockpit.UpdateSelectedNoteCommand.Execute(null);
        Assert.Equal("直したメモ", _host.Get<ICockpitNoteStore>().Load(customerId).Single().Text);
        cockpit.SelectedNote = cockpit.NoteHistory[0];
        cockpit.DeleteSelectedNoteCommand.Execute(null);
        Assert.Empty(cockpit.NoteHistory);
    }

    [Fact]
    public void G22_PresentationScriptChaptersFollowTheCourse()
    {
        var shell = Activated();
        var present = shell.Presentation;
        Assert.True(present.HasChart);
        Assert.Equal(PresentationTheme.ChartMap, present.SelectedTheme);
        // The default course script fills 60 minutes. After choosing 30, the last chapter ends
        // exactly at minute 30.
        Assert.Equal(60, present.ScriptChapters.Sum(c => c.Minutes));
        present.SetCourseMinutesCommand.Execute(30);
        Assert.Equal(30, present.ScriptChapters.Max(c => c.StartMinute + c.Minutes));
        present.SelectThemeCommand.Execute(PresentationTheme.KippouCalendar);
        Assert.Equal(PresentationTheme.KippouCalendar, present.SelectedTheme);
        shell.SelectedScreen = AppScreen.Presentation;
        // Leaving presentation mode returns to the live cockpit.
        shell.ExitPresentationModeCommand.Execute(null);
        Assert.Equal(AppScreen.LiveCockpit, shell.SelectedScreen);
    }

    [Fact]
    public void G23_G24_ThemeLifeMapOpensThemeDetailAndExportsPdfs()
    {
        var shell = Activated();
        var map = shell.ThemeLifeMap;
        // The map shows ten years by default and twenty in the lifetime range. RangeOptions[0]
        // restores the ten-year view used below.
        Assert.Equal(10, map.YearHeaders.Count);
        Assert.Equal(ThemeScoreCalculator.AllThemes.Count, map.Rows.Count);
        map.SelectedRangeOption = map.RangeOptions.Single(o => o.Mode == ThemeLifeMapRangeMode.Lifetime);
        Assert.Equal(20, map.YearHeaders.Count);
        map.SelectedRangeOption = map.RangeOptions[0];

        // This picks the fourth cell, index 3, of the career row. Opening its detail moves to the
        // career screen at that cell's year and highlights that screen in the navigation.
        var cell = map.Rows.Single(r => r.Theme == ThemeKind.Career).Cells[3];
        map.SelectCellCommand.Execute(cell);
        Assert.EndsWith(cell.ReasonText, map.SelectedReasonDisplay);
        map.OpenSelectedThemeDetailCommand.Execute(null);
        Assert.Equal((AppScreen.ThemeCareer, cell.Year), (shell.SelectedScreen, shell.ThemeCareer.SelectedYear));
        Assert.Equal(AppScreen.ThemeCareer, shell.SelectedNavItem!.Screen);
        Assert.Equal(10, shell.ThemeCareer.Bars.Count);
        // The moving theme is flagged as such, and the relationship theme carries the extra
        // disclaimer text.
        Assert.True(shell.ThemeMoving.IsMovingTheme);
        Assert.Equal(ThemeDetailViewModel.RelationshipDisclaimerText, shell.ThemeRelationship.ExtraDisclaimer);

        map.ExportPdfCommand.Execute(null);
        // PickedFolder is still null here, so the export is reported as cancelled.
        Assert.Equal("PDF作成をキャンセルしました（保存先が選択されていません）。", map.PdfStatusMessage);
        _host.PickedFolder = _host.Path("pdf");
        map.ExportPdfCommand.Execute(null);
        // The header spans ten years, from the current year to nine years later, followed by the
        // customer name and 様.
        Assert.Contains($"{DateTime.Now.Year}〜{DateTime.Now.Year + 9}年山田花子様", WrittenPdf(map.PdfStatusMessage).Text);
        shell.ThemeWealth.ExportPdfCommand.Execute(null);
        Assert.EndsWith("_金運.pdf", WrittenPdf(shell.ThemeWealth.PdfStatusMessage).Path);
    }

    [Fact]
    public void G18_G19_LibraryViewerAndLearningQuiz()
    {
        var shell = Activated();
        var library = shell.Library;
        Assert.True(library.HasChart);
        Assert.True(library.TotalCount > 0);
        library.RelatedOnly = true;
        // RelatedOnly narrows the hits to the entries related to the chart. A search with no match
        // leaves no hits and no selected entry.
        Assert.Equal(library.RelatedCount, library.HitCount);
        library.SearchText = "＃該当なし＃";
        Assert.Equal((0, null), (library.HitCount, library.SelectedEntry));

        var learning = shell.Learning;
        Assert.Equal(6, learning.Steps.Count);
        Assert.Equal(5, learning.Questions.Count);
        // Every question is answered correctly first. The later wrong pick on the first question
        // does not change the score, so the first answer is the one that counts.
        foreach (var q in learning.Questions) q.Choices.First(c => c.IsCorrect).PickCommand.Execute(null);
        learning.Questions[0].Choices.First(c => !c.IsCorrect).PickCommand.Execute(null);
        Assert.Equal((true, 5), (learning.IsCompleted, learning.CorrectCount));
        Assert.Equal("全5問中 5 問正解でした。", learning.ScoreText);
        var firstOrder = learning.Questions[0].Choices.Select(c => c.Text).ToList();
        learning.NewQuizCommand.Execute(null);
        // A new quiz resets the answers and changes the choice order of the first question.
        Assert.Equal((0, false), (learning.AnsweredCount, learning.IsCompleted));
        Assert.NotEqual(firstOrder, learning.Questions[0].Choices.Select(c => c.Text));

        var sheet = LecturerKitContentBuilder.Build(shell.LastChart!, LecturerKitLevel.Intermediate);
        // The intermediate lecturer sheet masks 3 of 7 cells and has 5 quiz items, while the
        // beginner sheet has 3 quiz items.
        Assert.Equal((3, 7, 5), (sheet.MaskedCellCount, sheet.TotalCellCount, sheet.Quiz.Count));
        Assert.Equal(3, LecturerKitContentBuilder.Build(shell.LastChart!, LecturerKitLevel.Beginner).Quiz.Count);
    }

    [Fact]
    public void G21_MailReadingPackDraftTemplatesAndPdf()
    {
        var shell = Activated();
        var pack = shell.MailReadingPack;
        Assert.Equal("山田 花子", pack.CustomerName);
        pack.ExportPdfCommand.Execute(null);
        // Exporting before any draft exists only asks for a draft first.
        Assert.Equal("先に下書きを作成してください。", pack.PdfStatusMessage);

        pack.SelectedCategory = pack.CategoryOptions.Single(c => c.Id == "work");
        // With a target of 800 characters, the generated draft must stay within the pack's length
        // bounds.
        pack.TargetChars = 800;
        pack.GenerateDraftCommand.Execute(null);
        Assert.True(pack.IsWithinBounds, pack.CharCountText);
        Assert.StartsWith($"{pack.CustomerName} 様", pack.FullText);
        Assert.Contains("仕事・転職のご依頼", pack.FullText);

        pack.Closing = "またのご相談をお待ちしております。";
        pack.SaveTemplatesCommand.Execute(null);
        // The closing is saved to the template store, and the exported PDF then carries it.
        Assert.Equal(pack.Closing, _host.Get<IMailTemplateStore>().Load().Closing);
        _host.PickedFolder = _host.Path("pdf");
        pack.ExportPdfCommand.Execute(null);
        var (_, mail) = WrittenPdf(pack.PdfStatusMessage);
        Assert.Contains("仕事・転職山田花子様", mail);
        Assert.Contains("またのご相談をお待ちしております。", mail);
        // The first twelve characters of the draft's second line, whitespace removed, must appear
        // in the PDF.
        Assert.Contains(System.Text.RegularExpressions.Regex.Replace(pack.DraftText.Split('\n')[1], @"\s", "")[..12], mail);
        Assert.DoesNotContain("体験版", mail);

        shell.SelectedRuleSetId = "KYUSEI_HONMEI_ONLY";
        // Changing the rule set clears the draft.
        Assert.Equal("", pack.DraftText);
    }

    [Fact]
    public void G1_G2_TrialShellIsBlockedAndNavigationFollowsThePolicy()
    {
        var shell = _host.Shell;
        // A shell without a licence token is in trial mode, not activated, and shows the banner.
        // It opens on the Welcome screen with a default intake and chart already computed.
        Assert.Equal((true, false, true), (shell.IsTrial, shell.IsActivated, shell.IsTrialBannerVisible));
        Assert.Equal(AppScreen.Welcome, shell.SelectedScreen);
        Assert.Equal(("佐藤 太郎", "佐藤 太郎"), (shell.IntakeDisplayName, shell.LastChart!.Profile.DisplayName));

        (System.Windows.Input.ICommand Command, string Feature)[] gated =
        [
            (shell.ExecuteReadingCommand, "ご自身の鑑定実行"), (shell.ExecuteCompatibilityCommand, "相性鑑定"),
            (shell.ComputeGroupCompatibilityCommand, "グループ相性"), (shell.SearchKichihouCommand, "祐気取りナビ"),
            (shell.SearchMovingWindowsCommand, "引越しナビ"), (shell.PolishReadingTextCommand, "AI文章仕上げ"),
            (shell.CreateCustomerCommand, "顧客の登録"), (shell.AddAppointmentCommand, "予約-売上の登録"),
            (shell.GenerateMailDraftCommand, "AI下書き生成"), (shell.ExportChartJsonCommand, "鑑定結果のエクスポート"),
            (shell.RunBatchReadingCommand, "CSV一括鑑定"),
        ];
        var customers = shell.Customers.Count;
        // Each gated command only sets a status message naming its feature, so afterwards the
        // customer count, the screen and the lucky days are all unchanged.
        foreach (var (command, feature) in gated)
        {
            command.Execute(null);
            Assert.Equal($"体験版では{feature}はご利用いただけません。製品版（設定→ライセンス）でご利用ください。", shell.StatusMessage);
        }
        Assert.Equal((customers, AppScreen.Welcome, 0), (shell.Customers.Count, shell.SelectedScreen, shell.KichihouDays.Count));

        shell.UpgradeToProCommand.Execute(null);
        // The upgrade opens manual activation while the navigation highlights Dashboard. Opening
        // ChartDetails highlights ChartWorkbench.
        Assert.Equal((AppScreen.ManualActivation, "手動認証（オフライン認証）"), (shell.SelectedScreen, shell.CurrentScreenTitle));
        Assert.Equal(AppScreen.Dashboard, shell.SelectedNavItem!.Screen);
        shell.NavigateCommand.Execute(AppScreen.ChartDetails);
        Assert.Equal(AppScreen.ChartWorkbench, shell.SelectedNavItem!.Screen);
        shell.SelectedNavItem = shell.NavItems.Single(n => n.Screen == AppScreen.BunkoViewer);
        Assert.Equal((AppScreen.BunkoViewer, "解説文庫"), (shell.SelectedScreen, shell.CurrentScreenTitle));

        // Setting the activated flag switches to the product edition, makes the input editable and
        // announces the switch.
        shell.IsActivated = true;
        Assert.Equal((false, true), (shell.IsTrial, shell.CanEditInput));
        Assert.Equal("製品版へ切り替わりました。全機能・ご自身の鑑定をご利用いただけます。", shell.StatusMessage);
    }
}
