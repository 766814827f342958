/*
 * Drives the consulting tool's main screen. It builds a reading request from the intake form, runs
 * it through the reading executor, and spreads the resulting chart across the fortune tables, the
 * direction plates, the lifetime rows and a per-school comparison table. The refresh methods form
 * a chain: RefreshPresenter calls RefreshFortuneFlows, which calls RefreshMonthlyAndDaily, which
 * calls RefreshDailyFortunes; it then refreshes the plate and the lifetime rows. Every step reads
 * the shared _lastChart and leaves its table empty when that is null. Compatibility computes two
 * charts under the current school and hands both to the engine, keeping the result for export.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using FortuneKit.Application.Customers;
using FortuneKit.Domain;
using FortuneKit.Presentation.ViewModels;
using KyuseiPro.Application.Operations;
using KyuseiPro.Application.Readings;
using KyuseiPro.Core.Domain;
using KyuseiPro.Core.Services;
using KyuseiPro.Presentation.Models;
using KyuseiPro.Presentation.Navigation;

namespace KyuseiPro.Presentation.ViewModels;

/// <summary>
/// 九星気学アプリのシェルViewModel。
/// フォーチュンキットの共通基底（FortuneShellViewModelBase）から継承し、
/// 鑑定エンジン・プレゼンター・ナビゲーション機能を加えます。
/// </summary>
public partial class ShellViewModel : FortuneShellViewModelBase
{
    /// <summary>
    /// Each known screen gets a fixed Japanese title, and any screen not listed falls back to
    /// ProductName.
    /// </summary>
    public string CurrentScreenTitle => SelectedScreen switch
    {
        AppScreen.FirstRunDiagnostics => "初回起動-自動診断",
        AppScreen.ManualActivation => "手動認証（オフライン認証）",
        AppScreen.Dashboard => "ダッシュボード",
        AppScreen.CustomerManagement => "顧客管理",
        AppScreen.IntakeExecution => "鑑定入力-鑑定実行",
        AppScreen.ChartWorkbench => "方位盤ワークベンチ",
        AppScreen.ChartDetails => "本命-月命-傾斜の詳細",
        AppScreen.FortuneCycles => "運勢（年運-月運-日運）",
        AppScreen.RuleSetComparison => "流派比較鑑定",
        AppScreen.Compatibility => "相性鑑定",
        AppScreen.ReadingTextEditor => "鑑定文エディタ",
        AppScreen.PdfReport => "PDF鑑定書作成",
        AppScreen.RuleSetSettings => "流派ルール設定",
        AppScreen.MasterDataManagement => "マスタ管理",
        AppScreen.PracticeWorkspace => "予約-売上-祐気取りナビ",
        AppScreen.ReportStudio => "鑑定書スタジオ",
        AppScreen.BunkoViewer => "解説文庫",
        AppScreen.LiveCockpit => "ライブ鑑定コックピット",
        AppScreen.MailReadingPack => "メール鑑定パック",
        AppScreen.Presentation => "プレゼンモード",
        AppScreen.ThemeLifeMap => "テーマ別ライフマップ",
        AppScreen.ThemeWealth => "金運（テーマ別ライフマップ）",
        AppScreen.ThemeHealth => "健康・体調（テーマ別ライフマップ）",
        AppScreen.ThemeRelationship => "恋愛・結婚（テーマ別ライフマップ）",
        AppScreen.ThemeCareer => "仕事・転職（テーマ別ライフマップ）",
        AppScreen.ThemeMoving => "住まい・移動（テーマ別ライフマップ）",
        AppScreen.AiAssistant => "AIアシスタント（使い方-用語の案内）",
        AppScreen.SocialPost => "SNS投稿下書き",
        AppScreen.Settings => "設定-バックアップ-ライセンス",
        _ => ProductName,
    };

    /// <summary>
    /// Child screens have no navigation entry of their own, so they highlight their parent instead;
    /// for example, ChartDetails selects the ChartWorkbench item and ManualActivation selects
    /// Dashboard.
    /// </summary>
    private void SyncNavSelection()
    {
        // 子画面はナビゲーション上の親項目を選択状態にする。
        var target = SelectedScreen switch
        {
            AppScreen.FirstRunDiagnostics or AppScreen.ManualActivation => AppScreen.Dashboard,
            AppScreen.ChartDetails => AppScreen.ChartWorkbench,
            AppScreen.MasterDataManagement => AppScreen.RuleSetSettings,
            _ => SelectedScreen,
        };
        // The flag stays raised while SelectedNavItem is assigned here, so code that reads it can
        // tell this programmatic selection from a user's click. The finally block clears it even
        // if a change handler throws.
        _isSyncingNav = true;
        try
        {
            // FirstOrDefault gives null when no navigation item exists for the target screen,
            // which leaves nothing highlighted.
            SelectedNavItem = NavItems.FirstOrDefault(n => n.Screen == target);
        }
        finally
        {
            _isSyncingNav = false;
        }
    }

    private void RefreshPresenter()
    {
        // A new presenter wraps the latest chart on every call, or there is none when no chart is
        // loaded.
        Presenter = _lastChart is null ? null : new ChartPresenter(_lastChart);
        // The fortune flows must be rebuilt before the plate, because RefreshSelectedPlate reads
        // this year's directions from AnnualFortunes, which RefreshFortuneFlows fills.
        RefreshFortuneFlows();
        RefreshSelectedPlate();
        RefreshLifeCycleRows();
    }

    private void RefreshLifeCycleRows()
    {
        // The table is cleared before the guard, so with no chart or without the premium edition
        // it ends up empty rather than stale.
        LifeCycleRows.Clear();
        if (_lastChart is null || !AppEdition.IsPremium)
            return;
        var currentYear = DateTime.Now.Year;
        // This asks for 101 years starting at the chart's setsu year, so the first column runs
        // from age 0 to 100. For a setsu year of 1980, the row for 2025 gets age 45. The
        // current-year highlight uses the calendar year, and the last flag marks years whose
        // palace is the center.
        foreach (var row in _engine.BuildAnnualRange(_lastChart, _lastChart.SetsuYear, 101))
        {
            LifeCycleRows.Add(new LifeCycleRow(
                row.Year - _lastChart.SetsuYear, row.Year,
                KyuseiStarTables.PalaceName(row.DoukaiPalace), row.PhaseName, row.Symbol,
                row.Score, row.Year == currentYear, row.DoukaiPalace == Palace.Chu));
        }
    }

    private void RefreshSelectedPlate()
    {
        if (_lastChart is null)
        {
            SelectedPlateCells = Array.Empty<PlateCell>();
            SelectedDirectionRows = Array.Empty<DirectionRow>();
            SelectedPlateLabel = "";
            return;
        }
        // Plates are always built for the present moment. Hour plates are included only when the
        // chart's calculation profile enables them.
        var now = DateTime.Now;
        var plates = _engine.BuildPlates(now, _lastChart.Calculation.UseHourPlates);
        // The label text from the plate selector maps to a plate kind; any unrecognised text,
        // including the year label, falls back to the year plate.
        var kind = SelectedPlateKind switch
        {
            "月盤" => PlateKind.Month,
            "日盤" => PlateKind.Day,
            "時盤" => PlateKind.Hour,
            _ => PlateKind.Year,
        };
        // When the requested kind was not built (for example the hour plate with hour plates
        // disabled), the first plate is shown instead. First throws if the engine returns no
        // plates at all.
        var plate = plates.FirstOrDefault(p => p.Kind == kind) ?? plates.First();
        SelectedPlateLabel = plate.Label;
        // The directions come from the annual row whose year equals the setsu year of now, which
        // is this year, or last year before 4 February. Both lie inside the nine-year window built
        // by RefreshFortuneFlows. If no row matches, the cells are built without directions and
        // the direction list stays empty.
        var directions = AnnualFortunes.FirstOrDefault(a => a.Year == GetSetsuYear(now))?.Directions;
        SelectedPlateCells = ChartPresenter.BuildPlateCells(plate, directions);
        SelectedDirectionRows = directions is not null
            ? ChartPresenter.BuildDirectionRows(directions)
            : Array.Empty<DirectionRow>();
    }

    /// <summary>立春（2/4）を年の区切りとした節年を返します。</summary>
    private static int GetSetsuYear(DateTime moment)
        => moment.Month == 1 || (moment.Month == 2 && moment.Day < 4) ? moment.Year - 1 : moment.Year;

    public ObservableCollection<AnnualRow> AnnualRows { get; }
    public ObservableCollection<MonthlyRow> MonthlyRows { get; }
    public ObservableCollection<DailyRow> DailyRows { get; }
    /// <summary>
    /// These are the raw domain rows from the last fortune refresh. They are kept so the plate
    /// refresh can reuse their directions without calling the engine again, and they are an empty
    /// array when no chart is loaded.
    /// </summary>
    private IReadOnlyList<KyuseiPro.Core.Domain.AnnualFortuneRow> AnnualFortunes { get; set; }

    // 一生の運勢マップ（101年＝0〜100歳）。
    public ObservableCollection<LifeCycleRow> LifeCycleRows { get; }

    public IReadOnlyList<int> FortuneYearOptions { get; }
    public IReadOnlyList<int> FortuneMonthOptions { get; }
    public string FortuneFlowTitle => $"{FortuneYear}年 の運勢";

    private void RefreshFortuneFlows()
    {
        AnnualRows.Clear();
        MonthlyRows.Clear();
        DailyRows.Clear();
        // Resetting AnnualFortunes here keeps the plate refresh from reading directions that
        // belong to a previous chart.
        if (_lastChart is null) { AnnualFortunes = Array.Empty<KyuseiPro.Core.Domain.AnnualFortuneRow>(); return; }
        var currentYear = DateTime.Now.Year;
        // 年運9年分（今年を中心に前後4年）。
        AnnualFortunes = _engine.BuildAnnualRange(_lastChart, currentYear - 4, 9);
        foreach (var row in AnnualFortunes)
        {
            AnnualRows.Add(new AnnualRow(
                row.Year, row.YearStarNo, KyuseiStarTables.Get(row.YearStarNo).ShortName,
                KyuseiStarTables.PalaceName(row.DoukaiPalace), row.PhaseName, row.Symbol,
                row.Score, row.Year == currentYear));
        }
        // The current year is preselected, falling back to the first row. The monthly and daily
        // tables are then rebuilt explicitly for FortuneYear.
        SelectedAnnualRow = AnnualRows.FirstOrDefault(a => a.IsCurrent) ?? AnnualRows.FirstOrDefault();
        RefreshMonthlyAndDaily();
    }

    private void RefreshMonthlyAndDaily()
    {
        MonthlyRows.Clear();
        if (_lastChart is null) { DailyRows.Clear(); return; }
        // A month is marked current only when FortuneYear is this calendar year and its MonthNo
        // equals the calendar month number.
        var isTargetYear = FortuneYear == DateTime.Now.Year;
        var currentMonth = DateTime.Now.Month;
        foreach (var row in _engine.BuildMonthlyFortunes(_lastChart, FortuneYear))
        {
            MonthlyRows.Add(new MonthlyRow(
                row.MonthNo, row.SetsuStart.ToString("MM/dd"),
                row.MonthStarNo, KyuseiStarTables.Get(row.MonthStarNo).ShortName,
                KyuseiStarTables.PalaceName(row.DoukaiPalace), row.PhaseName, row.Symbol,
                row.Score, isTargetYear && row.MonthNo == currentMonth));
        }
        RefreshDailyFortunes();
    }

    private void RefreshDailyFortunes()
    {
        DailyRows.Clear();
        if (_lastChart is null) return;
        var today = DateOnly.FromDateTime(DateTime.Today);
        // Daily rows follow the selected FortuneYear and FortuneMonth, not today's date; today is
        // only highlighted when it falls inside them.
        foreach (var row in _engine.BuildDailyFortunes(_lastChart, FortuneYear, FortuneMonth))
        {
            DailyRows.Add(new DailyRow(
                row.Date.ToString("MM/dd"), row.DayStarNo,
                KyuseiStarTables.Get(row.DayStarNo).ShortName, row.DayKanshi,
                row.TonType, KyuseiStarTables.PalaceName(row.DoukaiPalace),
                row.Score, row.Date == today));
        }
    }

    public ObservableCollection<HourRow> HourRows { get; }

    [RelayCommand]
    private void RefreshHourPlates()
    {
        // The table, the lookup and the selection are reset before parsing, so an invalid date
        // leaves an empty table with nothing selected.
        HourRows.Clear();
        _hourRowsByLabel = new Dictionary<string, KyuseiPro.Core.Domain.HourPlateRow>();
        SelectedHourRow = null;
        // After trimming, both slash and dash separators are accepted in the invariant culture;
        // any other shape only sets the format message.
        if (!DateOnly.TryParseExact(HourPlateDateText.Trim(), new[] { "yyyy/MM/dd", "yyyy-MM-dd" },
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var date))
        {
            StatusMessage = "日付は yyyy/MM/dd 形式で入力してください。";
            return;
        }
        foreach (var row in _engine.BuildHourPlates(date))
        {
            // The lookup is keyed by hour label. A repeated label would replace the earlier entry
            // here while HourRows still kept both rows.
            _hourRowsByLabel[row.HourLabel] = row;
            HourRows.Add(new HourRow(row.HourLabel, row.HourStarNo, KyuseiStarTables.Get(row.HourStarNo).ShortName));
        }
        SelectedHourRow = HourRows.FirstOrDefault();
        StatusMessage = $"{date:yyyy/MM/dd} の時盤（十二刻）を表示しました。";
    }

    public bool CanDeleteSelectedCustomer => SelectedCustomer is not null;

    [RelayCommand(CanExecute = nameof(CanDeleteSelectedCustomer))]
    private void DeleteSelectedCustomer()
    {
        // The selection is captured once so the dialog, the deletion and the removal all act on
        // the same customer, even if the selection changes meanwhile.
        var target = SelectedCustomer;
        if (target is null)
            return;

        var ok = _confirmationDialog.Confirm(
            "顧客の削除",
            $"顧客「{target.DisplayName}」を削除します。\nこの顧客の鑑定履歴もすべて削除され、元に戻せません。\n\n削除してよろしいですか？");
        // Cancelling the confirmation returns before anything is deleted.
        if (!ok)
            return;

        try
        {
            _deleteCustomer.ExecuteAsync(target.CustomerId).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            // On failure the list and selection stay as they are, so the screen still shows the
            // customer that was not removed.
            StatusMessage = $"顧客の削除に失敗しました: {ex.Message}";
            return;
        }

        // The item leaves the list only after the deletion succeeded. The selection then moves to
        // the first remaining customer, or null when the list is empty.
        Customers.Remove(target);
        var member = GroupMembers.FirstOrDefault(m => m.Customer == target);
        if (member is not null)
            GroupMembers.Remove(member);
        SelectedCustomer = Customers.FirstOrDefault();
        StatusMessage = $"顧客「{target.DisplayName}」を削除しました。";
    }

    [RelayCommand]
    private void Navigate(AppScreen screen)
        => SelectedScreen = screen;

    /// <summary>
    /// Only the five theme kinds have a detail view model; any other kind gives null.
    /// </summary>
    private ThemeDetailViewModel? ThemeDetailViewModelFor(ThemeKind theme) => theme switch
    {
        ThemeKind.Wealth => ThemeWealth,
        ThemeKind.Health => ThemeHealth,
        ThemeKind.Relationship => ThemeRelationship,
        ThemeKind.Career => ThemeCareer,
        ThemeKind.Moving => ThemeMoving,
        _ => null,
    };

    /// <summary>
    /// Any theme without its own screen opens the general life map.
    /// </summary>
    private static AppScreen ScreenFor(ThemeKind theme) => theme switch
    {
        ThemeKind.Wealth => AppScreen.ThemeWealth,
        ThemeKind.Health => AppScreen.ThemeHealth,
        ThemeKind.Relationship => AppScreen.ThemeRelationship,
        ThemeKind.Career => AppScreen.ThemeCareer,
        ThemeKind.Moving => AppScreen.ThemeMoving,
        _ => AppScreen.ThemeLifeMap,
    };

    [RelayCommand]
    private async Task ExecuteReadingAsync()
    {
        if (TrialBlocked("ご自身の鑑定実行"))
            return;

        // A null request means the intake form failed validation, and the out parameter then
        // carries the message shown to the user.
        var request = BuildReadingRequestFromIntake(out var validationError);
        if (request is null)
        {
            StatusMessage = validationError!;
            return;
        }

        try
        {
            // The reading is computed on a thread-pool thread to keep the screen responsive; the
            // results are assigned after the await.
            var output = await Task.Run(() => _executeReading.Execute(request));
            LastChart = output.Chart;
            PreviewText = output.ReadingText;
            // 鑑定文エディタにも鑑定結果を表示する。
            ReadingEditorText = output.ReadingText;
            // Recording the subject key lets RecomputeChart tell whether the editor text still
            // belongs to this input.
            _readingSubjectKey = MakeReadingSubjectKey(request);
            UpdateBirthBoundaryWarning(request);
            // 流派タブも「鑑定を実行」した時点で最新化する。
            RebuildRuleSetComparison(request);
            // A reading session is stored only when a customer is selected; the intake fields
            // passed as empty strings are saved blank.
            var status = "鑑定を実行しました。";
            if (SelectedCustomer is not null)
            {
                // 鑑定履歴に入力情報（流派/テーマ/補足）も保存する。
                try
                {
                    await _createReadingSession.ExecuteAsync(new CreateReadingSessionRequest(
                        SelectedCustomer.CustomerId,
                        SelectedRuleSetId,
                        IntakeThemeText,
                        OptionalNoteText: "",
                        GenderDisplayName: "",
                        IntakeDateText: "",
                        IntakeTimeText: "",
                        IntakeGenderInput: ""));
                }
                catch (Exception saveError)
                {
                    status = "鑑定を実行しましたが、鑑定履歴の保存に失敗しました: " + saveError.Message;
                }
            }

            StatusMessage = status;
            // The screen switches to the chart workbench only when the whole reading succeeded.
            SelectedScreen = AppScreen.ChartWorkbench;
        }
        catch (Exception ex)
        {
            StatusMessage = $"鑑定実行でエラーが発生しました: {ex.Message}";
        }
    }

    /// <summary>リクエスト（入力内容）の同一性。鑑定文エディタの手入力を守る判定に使います。</summary>
    private static string MakeReadingSubjectKey(ReadingRequest request)
        => $"{request.DisplayName}|{request.BirthDate:yyyyMMdd}|{request.BirthTime}|{request.Gender}|{request.RuleSetId}|{request.Theme}";

    /// <summary>鑑定結果を入力内容から最新化します（鑑定文は手入力を守る）。</summary>
    public void RecomputeChart()
    {
        // Invalid intake leaves the current chart and texts untouched; the validation message is
        // discarded.
        var request = BuildReadingRequestFromIntake(out _);
        if (request is null)
            return;
        try
        {
            var output = _executeReading.Execute(request);
            LastChart = output.Chart;
            PreviewText = output.ReadingText;
            // The key joins name, birth date as yyyyMMdd, birth time, gender, school and theme
            // with "|". Recomputing with identical input keeps the user's edits in the editor,
            // while a different birth date changes the key and replaces the text.
            var subjectKey = MakeReadingSubjectKey(request);
            if (string.IsNullOrEmpty(ReadingEditorText) || subjectKey != _readingSubjectKey)
            {
                ReadingEditorText = output.ReadingText;
            }

            _readingSubjectKey = subjectKey;
            UpdateBirthBoundaryWarning(request);
            // 流派比較は未計算の時だけ再計算（全流派分の計算を毎回走らせない）。
            if (RuleSetComparisonRows.Count == 0)
                RebuildRuleSetComparison(request);
            // コックピット／プレゼンモードを現在の対象顧客に同期する。
            // 顧客が切り替わると、入力欄（文字列）が変わらなくても表示対象が
            // 確実に切り替わるよう、顧客IDも渡します。
            var cockpitCustomerId = SelectedCustomer?.CustomerId ?? "";
            // The editor text is passed when set, otherwise the preview text. An empty editor
            // string is passed as is, because only null falls back.
            LiveCockpit.SetChart(LastChart, cockpitCustomerId, ReadingEditorText ?? PreviewText);
            // メール鑑定パックも同期する（キャッシュが同じ
            // 理由で古くならないよう、顧客IDと流派を渡します）。
            MailReadingPack.SetChart(LastChart, SelectedRuleSetId, cockpitCustomerId);
            Presentation.SetChart(LastChart, ReadingEditorText ?? PreviewText, cockpitCustomerId);
        }
        catch
        {
            // 計算できない入力（不正な日付など）は表示を保留する。
        }
    }

    /// <summary>プレゼンモードを終了してライブ鑑定コックピットへ戻ります。</summary>
    [RelayCommand]
    private void ExitPresentationMode()
        => SelectedScreen = AppScreen.LiveCockpit;

    private void UpdateBirthBoundaryWarning(ReadingRequest request)
    {
        try
        {
            // Any failure, including the school lookup, clears the warning instead of leaving the
            // one from an earlier request.
            var descriptor = _ruleSetCatalog.GetRequired(request.RuleSetId);
            var profile = new KyuseiPro.Core.Domain.BirthProfile(
                request.DisplayName, request.BirthDate, request.BirthTime, request.Gender);
            BirthBoundaryWarning = _engine.CheckBirthBoundaryWarning(profile, descriptor.Profile);
        }
        catch
        {
            BirthBoundaryWarning = null;
        }
    }

    private void RebuildRuleSetComparison(ReadingRequest baseRequest)
    {
        RuleSetComparisonRows.Clear();
        // One row is added per catalog school. Each chart reuses the request via a with-copy that
        // changes only RuleSetId, and a school whose chart throws is left out of the table.
        foreach (var rs in _ruleSetCatalog.GetAll())
        {
            try
            {
                var chart = _executeReading.ComputeChart(baseRequest with { RuleSetId = rs.RuleSetId });
                RuleSetComparisonRows.Add(new RuleSetComparisonRow(
                    rs.DisplayName,
                    $"{chart.Honmei.ShortName}({chart.Honmei.No})",
                    $"{chart.Getsumei.ShortName}({chart.Getsumei.No})",
                    chart.KeishaName,
                    chart.MaxKichiStars.Count == 0 ? "-" : string.Join("-", chart.MaxKichiStars),
                    chart.Calculation.UseTeiiTaichu ? "採用" : "不採用",
                    DiffMemo(chart.Calculation)));
            }
            catch
            {
                // 個別の流派で計算できない場合はスキップ。
            }
        }
    }

    /// <summary>
    /// Only settings that differ from the standard are listed. For example, date-based year
    /// boundaries with hour plates off give "立春=日単位-時盤なし", and no differences give "標準条件".
    /// </summary>
    private static string DiffMemo(CalculationProfile p)
    {
        var notes = new List<string>();
        if (p.YearBoundary == YearBoundaryMode.RisshunDate) notes.Add("立春=日単位");
        if (p.MonthBoundary == MonthBoundaryMode.SetsuDate) notes.Add("節入り=日単位");
        if (p.KippouSelection == KippouSelectionMode.HonmeiOnly) notes.Add("吉方=本命のみ");
        if (!p.UseGetsumeiSatsu) notes.Add("月命殺なし");
        if (p.UseTeiiTaichu) notes.Add("定位対冲を採用");
        if (!p.UseShonisatsu) notes.Add("小児殺なし");
        if (!p.UseHourPlates) notes.Add("時盤なし");
        return notes.Count == 0 ? "標準条件" : string.Join("-", notes);
    }

    // ── 相性鑑定（1対1） ──

    [RelayCommand]
    private void ExecuteCompatibility()
    {
        if (TrialBlocked("相性鑑定"))
            return;
        // The screen changes only when the computation returned true; on failure the status
        // message already explains why.
        if (ComputeOneToOneCompatibility())
            SelectedScreen = AppScreen.Compatibility;
    }

    /// <summary>
    /// 1対1の相性を計算して <see cref="LastCompatibility"/> に格納します（画面遷移はしません）。
    /// </summary>
    public bool ComputeOneToOneCompatibility()
    {
        var requestA = BuildReadingRequestFromIntake(out var validationError);
        if (requestA is null)
        {
            StatusMessage = validationError!;
            return false;
        }
        // Without an explicit partner, the first customer other than the selected one is used,
        // then any first customer, which can be the selected customer itself. The result is null
        // only when the list is empty.
        var partner = ResolveCompatibilityPartner();
        if (partner is null)
        {
            StatusMessage = "相性鑑定の相手が選択されていません。";
            return false;
        }
        try
        {
            // The partner is computed under the same school as person A, so both charts follow one
            // rule set.
            LastCompatibility = ComputePair(requestA, PartnerToRequest(partner));
            StatusMessage = $"{requestA.DisplayName} × {partner.DisplayName} の相性を計算しました。";
            return true;
        }
        catch (Exception ex)
        {
            StatusMessage = $"相性鑑定でエラーが発生しました: {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// 相性鑑定の相手を解決します。
    /// 選択された相手がいなければ、対象顧客以外の最初の顧客を使います。
    /// </summary>
    private CustomerListItem? ResolveCompatibilityPartner()
        => SelectedCompatibilityCustomerB
           ?? Customers.FirstOrDefault(c => c.CustomerId != SelectedCustomer?.CustomerId)
           ?? Customers.FirstOrDefault();

    private KyuseiCompatibilityResult ComputePair(ReadingRequest a, ReadingRequest b)
    {
        // Both charts come from ComputeChart, so no reading text is generated for either person.
        var chartA = _executeReading.ComputeChart(a);
        var chartB = _executeReading.ComputeChart(b);
        return _engine.Analyze(chartA, chartB);
    }

    private ReadingRequest PartnerToRequest(CustomerListItem partner)
        => new(
            partner.DisplayName,
            partner.BirthDate,
            partner.BirthTime,
            partner.GenderLabel == "男" ? Gender.Male
                : partner.GenderLabel == "女" ? Gender.Female : Gender.Unknown,
            SelectedRuleSetId,
            "相性鑑定");

    // ── 相性鑑定の文書化 ──

    private (string Title, string Body, IReadOnlyList<FortuneKit.Application.Operations.ReadingLineDto> Lines)?
        BuildCompatibilityExportContent()
    {
        // Nothing can be exported until a compatibility result has been computed.
        var compatibility = LastCompatibility;
        if (compatibility is null)
            return null;
        // Blank names are replaced with generic labels, so the title never starts or ends with a
        // bare separator.
        var nameA = string.IsNullOrWhiteSpace(compatibility.A.Profile.DisplayName)
            ? "お一人目" : compatibility.A.Profile.DisplayName;
        var nameB = string.IsNullOrWhiteSpace(compatibility.B.Profile.DisplayName)
            ? "お二人目" : compatibility.B.Profile.DisplayName;
        var title = $"{nameA}・{nameB}";
        var body = _textGenerator.GenerateCompatibility(compatibility);
        var lines = BuildCompatibilityReportLines(compatibility);
        return (title, body, lines);
    }
}
