/*
 * Holds the bindable state of the main shell window as private fields that the
 * CommunityToolkit.Mvvm source generator turns into public properties raising change
 * notifications, so views bind to generated names such as BatchStatus and not to the fields. The
 * class is partial so the generator can add those properties in a second part of the type. Date
 * and year range inputs stay as raw strings here. Each selected row sits beside the plate-cell
 * list bound for it.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FortuneKit.Application.Batch;
using FortuneKit.Licensing.Models;
using FortuneKit.Presentation.Commands;
using FortuneKit.Presentation.Configuration;
using FortuneKit.Presentation.ViewModels;
using KyuseiPro.Application.Engine;
using KyuseiPro.Application.Services;
using KyuseiPro.Core.Models;
using KyuseiPro.Presentation.Loc;
using KyuseiPro.Presentation.Models;
using KyuseiPro.Rulesets;
using KyuseiPro.Text.Aggregation;
using KyuseiPro.Text.Buckets;
using KyuseiPro.Text.Definitions;
using KyuseiPro.Text.Models;
using KyuseiPro.Text.TextEngine;
using KyuseiPro.Text.TextEngine.JsonViewer;
using KyuseiPro.Text.TextEngine.KichihouCalendar;
using KyuseiPro.Text.TextEngine.MailDraft;
using KyuseiPro.Text.TextEngine.MovingYear;
using KyuseiPro.Text.TextEngine.Tables;
using KyuseiPro.Text.TextEngine.Tables.KyuseiPro.Text.TextEngine.Tables;
using KyuseiPro.Text.TextEngine.Triads;
using KyuseiPro.Text.V4;

namespace KyuseiPro.Presentation.ViewModels;

public partial class ShellViewModel : FortuneShellViewModelBase
{
    /// <summary>
    /// The generated setter compares old and new values and raises PropertyChanged only when they
    /// differ.
    /// </summary>
    [ObservableProperty]
    private string _batchStatus;

    /// <summary>
    /// 重大警告まとめ。
    /// </summary>
    [ObservableProperty]
    private string _alertSummary;

    /// <summary>
    /// Nullable, yet initialized to an empty string so bound text starts blank instead of null.
    /// </summary>
    [ObservableProperty]
    private string? _mailDraftText = string.Empty;

    [ObservableProperty]
    private string? _jsonExportStatus = string.Empty;

    /// <summary>
    /// The calendar range bounds are kept as unparsed text, exactly as typed.
    /// </summary>
    [ObservableProperty]
    private string _kichihouFromText = string.Empty;

    [ObservableProperty]
    private string _kichihouToText = string.Empty;

    /// <summary>
    /// Defaults to the DirectionAll constant of KichihouCalendarViewModel, so both types share one
    /// filter value.
    /// </summary>
    [ObservableProperty]
    private string _kichihouDirectionFilter = KichihouCalendarViewModel.DirectionAll;

    [ObservableProperty]
    private string _kichihouStatus = string.Empty;

    [ObservableProperty]
    private KichihouDayRow? _selectedKichihouDay;

    [ObservableProperty]
    private IReadOnlyList<PlateCell> _selectedKichihouPlateCells;

    [ObservableProperty]
    private string _movingFromYearText = string.Empty;

    [ObservableProperty]
    private string _movingToYearText = string.Empty;

    /// <summary>
    /// Defaults to the All constant of MovingYearDirectionFilterOptions rather than to a literal
    /// written here.
    /// </summary>
    [ObservableProperty]
    private string _movingDirectionFilter = MovingYearDirectionFilterOptions.All;

    [ObservableProperty]
    private string _movingStatusText = string.Empty;

    [ObservableProperty]
    private MovingResultRow? _selectedMovingRow;

    [ObservableProperty]
    private IReadOnlyList<PlateCell> _selectedMovingYearPlateCells;

    [ObservableProperty]
    private IReadOnlyList<PlateCell> _selectedMovingMonthPlateCells;

    /// <summary>
    /// Rule choices are stored as their label strings, not as enum values; these literals are the
    /// initial selections.
    /// </summary>
    [ObservableProperty]
    private string _userYearBoundary = "立春";

    [ObservableProperty]
    private string _userMonthBoundary = "節入り";

    [ObservableProperty]
    private string _userKippouSelection = "年柱から据える";

    [ObservableProperty]
    private string _userGetsumeiSatsu = "翌年よみ(2031.2.3生まれ→29歳扱い)";

    [ObservableProperty]
    private string _userTeiiTaichu = "陰干支は帝旺扱い";

    [ObservableProperty]
    private string _userShonisatsu = "表示する";

    [ObservableProperty]
    private string _userHourPlates = "자동 판별";

    [ObservableProperty]
    private string _userPairSubstitution = "";

    [ObservableProperty]
    private string _userFortuneCurve = "等倍モード";

    [ObservableProperty]
    private string _userRuleSetStatus = "";

    [ObservableProperty]
    private AnnualRow? _selectedAnnualRow;

    [ObservableProperty]
    private IReadOnlyList<PlateCell> _selectedAnnualPlateCells;

    /// <summary>
    /// Each change also raises PropertyChanged for FortuneFlowTitle, so bindings to that title
    /// refresh as well; the year stays 0 until it is assigned.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FortuneFlowTitle))]
    private int _fortuneYear;

    /// <summary>
    /// Starts at 1 so the month holds a valid calendar value from the outset.
    /// </summary>
    [ObservableProperty]
    private int _fortuneMonth = 1;

    [ObservableProperty]
    private string _hourPlateDateText = string.Empty;
}
