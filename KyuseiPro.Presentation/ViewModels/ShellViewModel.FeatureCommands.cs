/*
 * Drives the consultant's feature screens from one shell view model: each command checks the trial
 * gate, validates the text bound to the view, calls the engine or an application use case, then
 * fills observable collections and a status string. Most searches and all report figures depend on
 * a chart computed earlier by a reading run, held in _lastChart and LastChart, and stop with a
 * status message when it is absent. Preview and export build their requests from the same content
 * rules, so preview pages show the data a saved PDF would use. Failures from the engine or use
 * cases are caught and shown as status text rather than rethrown.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FortuneKit.Application.Customers;
using FortuneKit.Application.Operations;
using FortuneKit.Application.Practice;
using FortuneKit.Domain;
using FortuneKit.Presentation.ViewModels;
using KyuseiPro.Application.Readings;
using KyuseiPro.Core.Domain;
using KyuseiPro.Core.Services;
using KyuseiPro.Presentation.Models;

namespace KyuseiPro.Presentation.ViewModels;

public partial class ShellViewModel : FortuneShellViewModelBase
{
    /// <summary>
    /// Scores every unordered pair of the selected members: n members give n(n-1)/2 rows, so 4
    /// members produce 6 pairs. Each member's chart is computed once up front and reused for all of
    /// that member's pairs.
    /// </summary>
    [RelayCommand]
    private void ComputeGroupCompatibility()
    {
        if (TrialBlocked("グループ相性")) return;

        var selected = GroupMembers.Where(m => m.IsSelected).Select(m => m.Customer).ToList();
        if (selected.Count < 2)
        {
            GroupSummary = "メンバーを2名以上選んでください。";
            return;
        }

        try
        {
            // 各メンバーの命式を計算
            var computed = selected
                .Select(c => (name: c.DisplayName, chart: _executeReading.ComputeChart(PartnerToRequest(c))))
                .ToList();

            // The old table is cleared only after every chart has computed, so a chart that throws
            // leaves the previous pairs on screen.
            GroupPairs.Clear();
            var scores = new List<int>();
            for (var i = 0; i < computed.Count; i++)
            {
                for (var j = i + 1; j < computed.Count; j++)
                {
                    var result = _engine.Analyze(computed[i].chart, computed[j].chart);
                    scores.Add(result.TotalScore);
                    GroupPairs.Add(new GroupPairRow(computed[i].name, computed[j].name, result.TotalScore, GradeOf(result.TotalScore)));
                }
            }

            // Math.Round uses its default to-even rule here, so an average of 72.5 becomes 72.
            var avg = scores.Count == 0 ? 0 : (int)Math.Round(scores.Average());
            GroupSummary = $"{selected.Count} 名-{GroupPairs.Count} 組の相性を計算しました（平均スコア {avg}）。";
            StatusMessage = $"{selected.Count} 名のグループ相性を計算しました。";
        }
        catch (Exception exception)
        {
            GroupSummary = "計算でエラーが発生しました: " + exception.Message;
        }
    }

    /// <summary>
    /// Picks a label by descending thresholds of 80, 65, 50 and 35; for example 64 gets the third
    /// label and 34 the last.
    /// </summary>
    private static string GradeOf(int score) =>
        score >= 80 ? "非常に良い" : score >= 65 ? "良い" : score >= 50 ? "普通" : score >= 35 ? "やや注意" : "要配慮";

    /// <summary>
    /// Lists the engine's recommended days between two dates for the last chart, optionally limited
    /// to one direction.
    /// </summary>
    [RelayCommand]
    private void SearchKichihou()
    {
        if (TrialBlocked("祐気取りナビ")) return;

        // Rows, the date lookup and the selection are reset before any validation, so a rejected
        // search never leaves stale results.
        KichihouDays.Clear();
        _kichihouDaysByDate = new Dictionary<string, KichihouDay>();
        SelectedKichihouDay = null;
        if (_lastChart is null)
        {
            KichihouStatus = "鑑定実行後に検索できます。";
            return;
        }

        if (!TryParseDate(KichihouFromText, out var from) || !TryParseDate(KichihouToText, out var to) || to < from)
        {
            KichihouStatus = "期間は yyyy/MM/dd 形式で、開始日 <= 終了日 になるよう入力してください。";
            return;
        }
        // The span is a day-number difference: 2025/01/01 to 2025/05/01 gives 120 and passes,
        // while one more day is rejected.
        if (to.DayNumber - from.DayNumber > 120)
        {
            KichihouStatus = "検索期間は120日以内で指定してください。";
            return;
        }

        // Filter text outside the eight direction names, such as empty or an all-directions
        // choice, becomes null and is passed to the engine as such.
        Direction? direction = KichihouDirectionFilter switch
        {
            "北" => Direction.North, "北東" => Direction.NorthEast, "東" => Direction.East, "南東" => Direction.SouthEast,
            "南" => Direction.South, "南西" => Direction.SouthWest, "西" => Direction.West, "北西" => Direction.NorthWest,
            _ => null
        };

        try
        {
            var result = _engine.SearchKichihou(_lastChart, from, to, direction);
            foreach (var day in result.RecommendedDays)
            {
                var key = day.Date.ToString("yyyy/MM/dd");
                // Each full day is keyed by the same yyyy/MM/dd text shown in its row.
                _kichihouDaysByDate[key] = day;
                KichihouDays.Add(new KichihouDayRow(
                    key, day.DayKanshi,
                    string.Join("-", day.BestDirections.Select(KyuseiStarTables.DirectionName)),
                    ""));
            }
            // The first result is preselected; with no results the selection stays null.
            SelectedKichihouDay = KichihouDays.FirstOrDefault();
            KichihouStatus = KichihouDays.Count == 0
                ? $"{from:yyyy/MM/dd} から {to:yyyy/MM/dd} の期間に該当日は見つかりませんでした。期間を広げるか方位指定を外してお試しください。"
                : $"{from:yyyy/MM/dd} から {to:yyyy/MM/dd} の期間で {KichihouDays.Count} 日の祐気取り候補が見つかりました。";
            StatusMessage = $"祐気取り日を {KichihouDays.Count} 件検索しました。";
        }
        catch (Exception exception)
        {
            KichihouStatus = "検索でエラーが発生しました: " + exception.Message;
        }
    }

    /// <summary>
    /// Same flow as the day search, but over whole years, producing recommended moving months with
    /// their period start date.
    /// </summary>
    [RelayCommand]
    private void SearchMovingWindows()
    {
        if (TrialBlocked("引越しナビ")) return;

        MovingResultRows.Clear();
        SelectedMovingRow = null;
        if (_lastChart is null)
        {
            MovingStatusText = "鑑定実行後に検索できます。";
            return;
        }

        // Years are trimmed and parsed as plain integers; the four-digit wording in the message is
        // not enforced here.
        if (!int.TryParse(MovingFromYearText.Trim(), out var fromYear) || !int.TryParse(MovingToYearText.Trim(), out var toYear) || toYear < fromYear)
        {
            MovingStatusText = "開始年・終了年は西暦4桁の数値で、開始年 <= 終了年 になるよう入力してください。";
            return;
        }
        // Years are counted inclusively: 2025 to 2034 is 10 and allowed, 2025 to 2035 is 11 and
        // rejected.
        if (toYear - fromYear + 1 > 10)
        {
            MovingStatusText = "検索期間は10年以内で指定してください。";
            return;
        }

        Direction? direction = MovingDirectionFilter switch
        {
            "北" => Direction.North, "北東" => Direction.NorthEast, "東" => Direction.East, "南東" => Direction.SouthEast,
            "南" => Direction.South, "南西" => Direction.SouthWest, "西" => Direction.West, "北西" => Direction.NorthWest,
            _ => null,
        };

        try
        {
            var result = _engine.SearchMovingWindows(_lastChart, fromYear, toYear, direction);
            foreach (var row in result.Recommended)
            {
                MovingResultRows.Add(new MovingResultRow(
                    row.Year, row.MonthNo, row.SetsuStart.ToString("yyyy/MM/dd"), row.DirectionName, row.Note));
            }
            SelectedMovingRow = MovingResultRows.FirstOrDefault();
            MovingStatusText = MovingResultRows.Count == 0
                ? $"{fromYear}年から{toYear}年の期間に該当月は見つかりませんでした。期間を広げるか方位指定を外してお試しください。"
                : $"{fromYear}年から{toYear}年の期間で {MovingResultRows.Count} 件の引越し吉方候補が見つかりました。";
            StatusMessage = $"引越しナビを {MovingResultRows.Count} 件検索しました。";
        }
        catch (Exception exception)
        {
            MovingStatusText = "検索でエラーが発生しました: " + exception.Message;
        }
    }

    /// <summary>
    /// Each entry is one rendered page as raw bytes; the whole set is replaced on every successful
    /// render.
    /// </summary>
    public ObservableCollection<byte[]> PreviewPages { get; } = [];

    [RelayCommand]
    private async Task RefreshPreviewAsync(string? kind = null)
    {
        // The busy flag makes the command non-reentrant, so a call arriving while a render runs
        // returns at once.
        if (IsPreviewBusy) return;
        // A blank kind keeps the last used kind, which is how theme-triggered refreshes reuse the
        // current report type.
        if (!string.IsNullOrWhiteSpace(kind)) _previewKind = kind;

        var request = BuildPreviewRequest(_previewKind);
        if (request is null)
        {
            PreviewStatus = "プレビューは鑑定実行後に表示できます。";
            return;
        }

        IsPreviewBusy = true;
        PreviewStatus = "プレビューを生成中…";
        try
        {
            // Rendering runs on a thread-pool task; pages are cleared and refilled only after it
            // succeeds, so a failed render keeps the old pages.
            var pages = await Task.Run(() => _previewer.RenderPagesAsync(request));
            PreviewPages.Clear();
            foreach (var page in pages) PreviewPages.Add(page);
            // Falls back to the default label when the selected theme id matches no option.
            var themeName = PdfDesignThemeOptions.FirstOrDefault(t => t.Id == SelectedDesignThemeId)?.DisplayName ?? "既定";
            PreviewStatus = $"全{pages.Count}ページ ／ デザイン: {themeName}（出力と同じ実ページ）";
        }
        catch (Exception exception)
        {
            PreviewStatus = "プレビュー生成でエラー: " + exception.Message;
        }
        finally
        {
            // Reset in finally so an exception cannot leave the preview locked.
            IsPreviewBusy = false;
        }

        // A theme chosen while this render ran found the preview busy, so it is rendered now.
        if (request.DesignThemeId != SelectedDesignThemeId) await RefreshPreviewAsync();
    }

    protected override void OnDesignThemeChanged()
    {
        // Re-renders only when a preview already exists or is being made.
        if (PreviewPages.Count > 0 || IsPreviewBusy) _ = RefreshPreviewAsync(_previewKind);
    }

    /// <summary>
    /// Input is lowercased before matching, so "Lifelong" and "LIFETIME" both map to Lifetime;
    /// null, empty or unknown keys give Standard.
    /// </summary>
    private static ReportExportKind MapPreviewKind(string? kind) => (kind ?? "").ToLowerInvariant() switch
    {
        "summary" => ReportExportKind.Summary,
        "houi" => ReportExportKind.Houi,
        "compatibility" => ReportExportKind.Compatibility,
        "lifetime" or "lifelong" or "一生" or "一生鑑定書" => ReportExportKind.Lifetime,
        _ => ReportExportKind.Standard
    };

    /// <summary>
    /// Returns null when the data the chosen kind needs is missing. Preview requests point at the
    /// temp folder because nothing is saved for the user.
    /// </summary>
    private ReportExportRequest? BuildPreviewRequest(string? kind)
    {
        var exportKind = MapPreviewKind(kind);
        if (exportKind == ReportExportKind.Compatibility)
        {
            var content = BuildCompatibilityExportContent();
            if (content is null) return null;
            return new ReportExportRequest(content.Value.Title, "相性鑑定", SelectedRuleSetName, content.Value.Body, content.Value.Lines, Path.GetTempPath(), exportKind, CurrentProfile(), BuildPdfSvgs(exportKind), IsTrial, DesignThemeId: SelectedDesignThemeId);
        }
        if (LastChart is null || string.IsNullOrWhiteSpace(PreviewText)) return null;
        // Lifetime reports append the lifetime and premium deep-dive lines after the standard
        // lines; every other kind uses the standard lines alone.
        IReadOnlyList<ReadingLineDto> lines = exportKind == ReportExportKind.Lifetime
            ? [.. BuildReportLines(LastChart), .. BuildLifetimeReportLines(LastChart, _engine), .. BuildLifetimePremiumDeepDiveLines(LastChart, _engine)]
            : BuildReportLines(LastChart);
        // Edited text takes precedence over the generated preview text.
        return new ReportExportRequest(LastChart.Profile.DisplayName, IntakeThemeText, SelectedRuleSetName, ReadingEditorText ?? PreviewText ?? "", lines, Path.GetTempPath(), exportKind, CurrentProfile(), BuildPdfSvgs(exportKind), IsTrial, DesignThemeId: SelectedDesignThemeId);
    }

    [RelayCommand]
    private async Task ExportPdfReportAsync(string? kind = null)
    {
        // Uses the same kind mapping and content checks as the preview, but resolves a real output
        // folder.
        var exportKind = MapPreviewKind(kind);
        (string subject, string sourceText, IReadOnlyList<ReadingLineDto> lines)? compat = null;
        if (exportKind == ReportExportKind.Compatibility)
        {
            compat = BuildCompatibilityExportContent();
            if (compat is null) { PdfStatusMessage = "相性鑑定書は「相性鑑定」画面で相性を計算してから作成できます。"; return; }
        }
        else if (LastChart is null || string.IsNullOrWhiteSpace(PreviewText))
        {
            PdfStatusMessage = "PDFは鑑定実行後に作成できます。";
            return;
        }

        var folder = PdfSaveFolderDisplay;
        // Cancelling the picker exports nothing and leaves the stored folder unchanged.
        if (AskPdfLocationEachTime)
        {
            var dialogResult = SaveLocationPicker.PickFolder("PDF鑑定書の保存先を選択", folder);
            if (dialogResult is null)
            {
                PdfStatusMessage = "PDF作成をキャンセルしました（保存先が選択されていません）。";
                return;
            }
            folder = dialogResult;
        }
        // The folder is stored and remembered before the export runs, so it persists even if
        // writing the PDF fails.
        PdfSaveFolder = folder;
        AppState.SetLastPdfFolder(folder);

        try
        {
            // Compatibility content was captured above; for other kinds the earlier LastChart
            // check is what the null-forgiving uses rely on.
            var request = compat is { } c
                ? new ReportExportRequest(c.subject, "相性鑑定", SelectedRuleSetName, c.sourceText, c.lines, folder, exportKind, CurrentProfile(), BuildPdfSvgs(exportKind), IsTrial, DesignThemeId: SelectedDesignThemeId)
                : new ReportExportRequest(LastChart!.Profile.DisplayName, IntakeThemeText, SelectedRuleSetName,
                    ReadingEditorText ?? PreviewText ?? "",
                    exportKind == ReportExportKind.Lifetime
                        ? [.. BuildReportLines(LastChart!), .. BuildLifetimeReportLines(LastChart!, _engine), .. BuildLifetimePremiumDeepDiveLines(LastChart!, _engine)]
                        : BuildReportLines(LastChart!),
                    folder, exportKind, CurrentProfile(), BuildPdfSvgs(exportKind), IsTrial, DesignThemeId: SelectedDesignThemeId);
            var result = await _exportPdf.ExecuteAsync(request);
            // Message and output path are shown on separate lines.
            PdfStatusMessage = result.Message + "\n" + result.OutputPath;
            StatusMessage = result.Message;
        }
        catch (Exception exception)
        {
            PdfStatusMessage = "PDF作成でエラーが発生しました: " + exception.Message;
        }
    }

    /// <summary>
    /// Builds the SVG figures embedded in a report; null means no figures. Non-compatibility
    /// reports get four: the birth year plate, the birth month plate, the annual graph and a
    /// monthly graph for the current calendar year.
    /// </summary>
    private IReadOnlyList<string>? BuildPdfSvgs(ReportExportKind kind)
    {
        if (kind == ReportExportKind.Compatibility)
            return LastCompatibility is null ? null : KyuseiSvgBuilder.BuildCompatibilitySvgs(LastCompatibility);

        if (LastChart is null) return null;
        var yearPlate = _lastChart.BirthYearPlate;
        var monthPlate = _lastChart.BirthMonthPlate;
        var svgs = new List<string>
        {
            KyuseiSvgBuilder.BuildPlateSvg(yearPlate, null, mode: SectorMode),
            KyuseiSvgBuilder.BuildPlateSvg(monthPlate, null, mode: SectorMode),
            KyuseiSvgBuilder.BuildAnnualGraphSvg(AnnualFortunes),
            KyuseiSvgBuilder.BuildMonthlyGraphSvg(_engine.BuildMonthlyFortunes(_lastChart, DateTime.Now.Year)),
        };
        // The direction (houi) report adds a day calendar covering today through three months
        // ahead, plus today's day plate.
        if (kind == ReportExportKind.Houi)
        {
            var calendar = _engine.SearchKichihou(_lastChart, DateOnly.FromDateTime(DateTime.Today), DateOnly.FromDateTime(DateTime.Today).AddMonths(3));
            svgs.Add(KyuseiSvgBuilder.BuildKichihouCalendarSvg(calendar));
            var today = DateTime.Now;
            var todayPlate = _engine.BuildPlates(today, false).FirstOrDefault(p => p.Kind == PlateKind.Day);
            if (todayPlate is not null)
            {
                // Direction judgements come from the annual entry whose year matches today's setsu
                // year; if none matches, the plate is drawn without them.
                IReadOnlyList<DirectionJudgement>? judges = AnnualFortunes.FirstOrDefault(a => a.Year == GetSetsuYear(today))?.Directions;
                svgs.Add(KyuseiSvgBuilder.BuildPlateSvg(todayPlate, judges, mode: SectorMode));
            }
        }
        return svgs;
    }

    [RelayCommand]
    private async Task PolishReadingTextAsync()
    {
        // Replaces the editor text with the use case's result and shows the returned mode string
        // as status.
        if (TrialBlocked("AI文章仕上げ")) return;

        // Edited text is polished when present, otherwise the generated preview text.
        var text = ReadingEditorText ?? PreviewText;
        if (string.IsNullOrWhiteSpace(text))
        {
            StatusMessage = "仕上げ対象の鑑定文がありません。";
            return;
        }

        try
        {
            var result = await _polishText.ExecuteAsync(text);
            ReadingEditorText = result.Text;
            StatusMessage = result.Mode;
        }
        catch (Exception exception)
        {
            StatusMessage = "AI文章仕上げでエラーが発生しました: " + exception.Message;
        }
    }

    [RelayCommand]
    private void CreateCustomer()
    {
        // Registers the intake person as a customer; intake validation runs before the trial cap
        // of 5, so invalid input is reported first.
        if (TrialBlocked("顧客の登録")) return;

        var request = BuildReadingRequestFromIntake(out var error);
        if (request is null)
        {
            StatusMessage = error;
            return;
        }

        if (IsTrial && Customers.Count >= 5)
        {
            StatusMessage = $"体験版では顧客登録は{5}件までです。ライセンス認証で無制限になります（設定→ライセンス）。";
            return;
        }

        var gender = request.Gender;
        // The draft gets a time-based id, so a registration at 14:30:05.123 becomes C-143005123;
        // it is swapped for the stored id only when saving succeeds.
        var draft = new CustomerListItem(
            $"C-{DateTime.Now:HHmmssfff}",
            request.DisplayName,
            "",
            request.BirthDate,
            request.BirthTime,
            GenderLabel(gender),
            "未実行");
        // Set only on the failure path, where it keeps the failure message from being overwritten
        // by the success message below.
        var saveFailed = false;
        try
        {
            // Waits synchronously on the save use case.
            var detail = _createCustomer.ExecuteAsync(new CreateCustomerRequest(
                request.DisplayName, "", request.BirthDate, request.BirthTime,
                gender, "", "")).GetAwaiter().GetResult();
            draft = draft with { CustomerId = detail.CustomerId };
        }
        catch (Exception exception)
        {
            saveFailed = true;
            StatusMessage = "DB保存に失敗したため一覧のみへ追加しました: " + exception.Message;
        }

        // Added at the top of both the customer list and the group picker even when saving failed,
        // so the person is usable for the rest of the session.
        Customers.Insert(0, draft);
        GroupMembers.Insert(0, new SelectableMember(draft));
        SelectedCustomer = draft;
        if (!saveFailed) StatusMessage = $"顧客「{request.DisplayName}」を登録しました。";
    }

    /// <summary>
    /// Loads up to 50 reading sessions for the selected customer, waiting synchronously.
    /// </summary>
    private void RefreshReadingHistory()
    {
        ReadingHistory.Clear();
        if (SelectedCustomer is null)
        {
            ReadingHistoryStatus = "顧客を選ぶと、その方の鑑定履歴を表示します。";
            return;
        }
        try
        {
            var sessions = _listReadingSessions.ExecuteAsync(SelectedCustomer.CustomerId, 50)
                .GetAwaiter().GetResult();
            foreach (var session in sessions)
            {
                // Times are shown in local time; the rule-set column uses the matching display
                // name, or the raw id when no loaded rule set matches.
                ReadingHistory.Add(new ReadingHistoryRow(
                    session.CreatedAt.ToLocalTime().ToString("yyyy/MM/dd HH:mm"),
                    session.Theme,
                    RuleSets.FirstOrDefault(r => r.RuleSetId == session.RuleSetId)?.DisplayName ?? session.RuleSetId));
            }
            ReadingHistoryStatus = sessions.Count == 0
                ? $"{SelectedCustomer.DisplayName} 様の鑑定履歴はまだありません。"
                : $"{SelectedCustomer.DisplayName} 様の鑑定履歴 {sessions.Count} 件";
        }
        catch
        {
            // Any exception lands here and leaves the history list empty.
            ReadingHistoryStatus = "鑑定履歴を読み込めませんでした（DB未接続）。";
        }
    }

    [RelayCommand]
    private void RefreshCustomerAlerts()
    {
        // Lists customers whose next birthday falls within 30 days of today, inclusive.
        BirthdayAlerts.Clear();
        var today = DateOnly.FromDateTime(DateTime.Today);
        foreach (var customer in Customers)
        {
            // The day is clamped to the month length, so a 29 February birthday falls on 28
            // February in non-leap years.
            var thisYear = new DateOnly(today.Year, customer.BirthDate.Month, Math.Min(customer.BirthDate.Day, DateTime.DaysInMonth(today.Year, customer.BirthDate.Month)));
            // A birthday already past this year moves to next year; today itself stays and counts
            // as 0 days.
            if (thisYear < today)
                thisYear = new DateOnly(today.Year + 1, customer.BirthDate.Month, Math.Min(customer.BirthDate.Day, DateTime.DaysInMonth(today.Year + 1, customer.BirthDate.Month)));
            var daysUntil = thisYear.DayNumber - today.DayNumber;
            if (daysUntil is >= 0 and <= 30)
            {
                // Age is the upcoming birthday's year minus the birth year, so someone born in
                // 1990 with a birthday on 2026-01-05 shows 36.
                var age = thisYear.Year - customer.BirthDate.Year;
                BirthdayAlerts.Add(new CustomerAlert(customer.DisplayName, $"{thisYear:M/d}（あと{daysUntil}日）", $"{age}歳の誕生日"));
            }
        }
        AlertSummary = $"今後30日の誕生日 {BirthdayAlerts.Count} 件";
    }

    [RelayCommand]
    private void AddAppointment()
    {
        if (TrialBlocked("予約-売上の登録")) return;

        // DateTime.TryParse follows the current culture, so formats other than the one named in
        // the message may also be accepted.
        if (!DateTime.TryParse(NewAppointmentDate, out var start))
        {
            StatusMessage = "予約日時は yyyy/MM/dd HH:mm 形式で入力してください。";
            return;
        }
        // A missing or non-numeric fee becomes 0 without any message.
        _ = int.TryParse(NewAppointmentFee, out var fee);
        // The topic falls back to the selected customer's name, then to a fixed new-booking label.
        var topic = string.IsNullOrWhiteSpace(NewAppointmentName)
            ? (SelectedCustomer?.DisplayName ?? "新規予約")
            : NewAppointmentName.Trim();
        try
        {
            var appointment = _createAppointment.ExecuteAsync(new CreateAppointmentRequest(
                topic, start, fee, NewAppointmentTheme.Trim(), "予約", "")).GetAwaiter().GetResult();
            // The new appointment goes to the top and revenue is recomputed; only the name box is
            // cleared, other inputs are kept.
            Appointments.Insert(0, appointment);
            RefreshRevenue();
            NewAppointmentName = "";
            StatusMessage = $"予約「{topic}（{start:yyyy/MM/dd HH:mm}）」を登録しました。";
        }
        catch (Exception exception)
        {
            StatusMessage = "予約の登録に失敗しました: " + exception.Message;
        }
    }
}
