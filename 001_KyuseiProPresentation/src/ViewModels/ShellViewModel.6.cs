/*
 * Builds report rows for two guides and holds the observable state behind the main screen. The
 * palace-visit guide needs a chart: for each Palace value it reads the phase and period from the
 * chart's fortune curve, adds premium text when there is any, and then appends one fixed closing
 * row. The unlucky-direction guide needs no input and emits one row per SatsuKind, with a scope
 * label chosen by a private switch. The PDF theme list adds two extra themes only in the premium
 * edition. The rest are toolkit-generated observable properties with their starting values.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FortuneKit.Application.Operations;
using FortuneKit.Application.Reporting;
using FortuneKit.Application.UseCases;
using FortuneKit.Presentation.ViewModels;
using KyuseiPro.Application.Batch;
using KyuseiPro.Application.Messages;
using KyuseiPro.Application.Persistence;
using KyuseiPro.Application.Services;
using KyuseiPro.Application.UseCases.BatchCalculation;
using KyuseiPro.Application.UseCases.CalculateChart;
using KyuseiPro.Application.UseCases.CompatibilityAnalysis;
using KyuseiPro.Core.Services;
using KyuseiPro.Core.Domain;
using KyuseiPro.Presentation.Models;
using KyuseiPro.Presentation.Navigation;
using KyuseiPro.Presentation.Specifications;
using KyuseiPro.Rulesets;
using KyuseiPro.Rulesets.Vargha;
using KyuseiPro.Application.Reporting;
using KyuseiPro.Text;
using KyuseiPro.Text.Library;

namespace KyuseiPro.Presentation.ViewModels;

public partial class ShellViewModel : FortuneShellViewModelBase
{
    /// <summary>同会完全ガイド（資料「六十年同会」の完全一覧）— 9宮の回座期と解説を帳票行化</summary>
    public static IReadOnlyList<ReadingLineDto> BuildDoukaiFullGuideReportLines(KyuseiChart chart)
    {
        var lines = new List<ReadingLineDto>();
        // Enum.GetValues yields the values in ascending numeric order, so there is one row per
        // palace in that order.
        foreach (Palace palace in Enum.GetValues<Palace>())
        {
            var (phase, star, period) = KyuseiStarTables.DoukaiPhase(palace, chart.Calculation.FortuneCurve);
            // The lookup runs only when the premium library is enabled. It is keyed by the honmei
            // star number and the palace, and a null result leaves only the base theme.
            var pro = PremiumReadingLibrary.Enabled
                ? DoukaiFortuneLibrary.Find(chart.Honmei.No, palace)
                : null;
            // When premium text exists, it follows the base theme after one space. Otherwise the
            // base theme stands alone.
            var theme = pro is null
                ? KyuseiReadingMaster.DoukaiTheme(palace)
                : KyuseiReadingMaster.DoukaiTheme(palace) + " " + pro.Body;
            lines.Add(new ReadingLineDto(
                "同会完全ガイド",
                $"{KyuseiStarTables.PalaceName(palace)}回座　{phase}",
                period,
                theme));
        }

        // This fixed row is always last, so the list has one more row than there are Palace
        // values.
        lines.Add(new ReadingLineDto(
            "同会完全ガイド",
            "八方塞がりの心得",
            "中宮回座の年・月",
            "本命星が年盤（または月盤）の中宮に回座する年・月は「八方塞がり」と呼ばれ、どの方位を取っても凶方位となる特別な期間です。エネルギー自体は一年（一月）の中でも最も強まりますが、外へ向けて動くよりも、内面の充実・健康管理・これまでの総点検に力を注ぐのが本来の過ごし方です。新規の契約・引っ越し・大きな投資などは可能であれば時期をずらし、静観の姿勢で力を蓄えることで、次の「発展」の時期を力強く迎えられます。"));
        return lines;
    }

    /// <summary>
    /// Five kinds map to the label for all people, GetsuGetsu to the optional label and Sansai to
    /// the children-only label. Every other kind falls to the discard arm and gets the personal
    /// (honmei and getsumei) label.
    /// </summary>
    private static string SatsuScopeLabel(SatsuKind kind) => kind switch
    {
        SatsuKind.Ichiban or SatsuKind.YearYearYear or SatsuKind.GekkaTou or SatsuKind.KakuKakuGatsu or SatsuKind.ShichiShou => "万人共通",
        SatsuKind.GetsuGetsu => "流派オプション（参考採用）",
        SatsuKind.Sansai => "満12歳以下のお子様のみ",
        _ => "個人（本命・月命）",
    };

    /// <summary>凶方位（殺・破）完全ガイド — 全種類の凶方位と対処の帳票行。</summary>
    public static IReadOnlyList<ReadingLineDto> BuildSatsuFullGuideReportLines()
    {
        var lines = new List<ReadingLineDto>();
        // The loop depends on no state, so each call returns the same rows, one per SatsuKind
        // value in ascending numeric order.
        foreach (SatsuKind kind in Enum.GetValues<SatsuKind>())
        {
            lines.Add(new ReadingLineDto(
                "凶方位完全ガイド",
                KyuseiStarTables.SatsuName(kind),
                SatsuScopeLabel(kind),
                KyuseiReadingMaster.SatsuWarning(kind)));
        }
        return lines;
    }

    /// <summary>PDF デザインテーマ（桔梗藍・生成り茶はプレミアムのみ）</summary>
    public IReadOnlyList<ReportDesignThemeInfo> PdfDesignThemeOptions =>
        AppEdition.IsPremium
            ? [.. DesignThemeOptions,
               new ReportDesignThemeInfo("kikkyo-ai", "桔梗藍（プレミアム限定）"),
               new ReportDesignThemeInfo("kinari-cha", "生成り茶（プレミアム限定）")]
            : DesignThemeOptions;

    /// <summary>
    /// The [ObservableProperty] attribute on a partial property has the toolkit generate the body,
    /// which raises change notifications. The screen starts on Welcome.
    /// </summary>
    [ObservableProperty]
    public partial AppScreen SelectedScreen { get; set; } = AppScreen.Welcome;

    [ObservableProperty]
    public partial CustomerListItem? SelectedCustomer { get; set; }

    /// <summary>相性照合の相手（現在鑑定とは独立）</summary>
    [ObservableProperty]
    public partial CustomerListItem? SelectedCompatibilityCustomerB { get; set; }

    /// <summary>
    /// The selected rule set starts as the Vargha set id from the registry.
    /// </summary>
    [ObservableProperty]
    public partial string SelectedRuleSetId { get; set; } = RuleSetRegistry.VarghaId;

    [ObservableProperty]
    public partial string IntakeDisplayName { get; set; } = "";

    [ObservableProperty]
    public partial string IntakeBirthDateText { get; set; } = "";

    [ObservableProperty]
    public partial string IntakeBirthTimeText { get; set; } = "";

    [ObservableProperty]
    public partial string IntakeGenderText { get; set; } = "";

    [ObservableProperty]
    public partial string IntakeThemeText { get; set; } = "";

    [ObservableProperty]
    public partial string PreviewText { get; set; } = "";

    [ObservableProperty]
    public partial string ReadingEditorText { get; set; } = "";

    [ObservableProperty]
    public partial ChartPresenter Presenter { get; set; } = new();

    [ObservableProperty]
    public partial NavItem SelectedNavItem { get; set; } = NavItem.Noop;

    [ObservableProperty]
    public partial string? BirthBoundaryWarning { get; set; }

    /// <summary>
    /// The starting plate kind and SelectedPlateLabel below are set separately. Changing one
    /// default does not change the other.
    /// </summary>
    [ObservableProperty]
    public partial string SelectedPlateKind { get; set; } = DisplayConventionCatalog.PlateKindHonme;

    /// <summary>
    /// The cells start as an empty list rather than null, so bindings can enumerate them before any
    /// chart is loaded.
    /// </summary>
    [ObservableProperty]
    public partial IReadOnlyList<PlateCell> SelectedPlateCells { get; set; } = [];

    [ObservableProperty]
    public partial string SelectedPlateLabel { get; set; } = "本命星盤（九星盤）";

    [ObservableProperty]
    public partial IReadOnlyList<DirectionRow> SelectedDirectionRows { get; set; } = [];

    /// <summary>宮ベース / 宿曜ベースの方位行表示を切り替える。</summary>
    [ObservableProperty]
    public partial CompassSectorMode SectorMode { get; set; } = CompassSectorMode.Palace;

    [ObservableProperty]
    public partial string NewAppointmentName { get; set; } = "";

    /// <summary>
    /// The date is set once, when the view model is built, from JstClock's ISO string for today. It
    /// stays text until something reads it.
    /// </summary>
    [ObservableProperty]
    public partial string NewAppointmentDate { get; set; } = KyuseiPro.Application.Services.JstClock.TodayJstIso;

    /// <summary>
    /// The fee is held as raw text. Nothing here parses or checks it.
    /// </summary>
    [ObservableProperty]
    public partial string NewAppointmentFee { get; set; } = "";

    [ObservableProperty]
    public partial string NewAppointmentTheme { get; set; } = "";

    [ObservableProperty]
    public partial string RevenueSummaryText { get; set; } = "";

    [ObservableProperty]
    public partial string GroupSummary { get; set; } = "";

    [ObservableProperty]
    public partial string ReadingHistoryStatus { get; set; } = "";

    /// <summary>
    /// The batch CSV path starts empty.
    /// </summary>
    [ObservableProperty]
    public partial string BatchCsvPath { get; set; } = "";
}
