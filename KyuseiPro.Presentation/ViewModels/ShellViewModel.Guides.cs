/*
 * Builds report rows for two guides and the PDF design-theme list of the main screen. The
 * palace-visit guide needs a chart: for each Palace value it reads the phase and symbol from the
 * chart's fortune curve, adds premium text when there is any, and then appends one fixed closing
 * row. The unlucky-direction guide needs no input and emits one row per SatsuKind, with a scope
 * label chosen by a private switch. The PDF theme list adds two extra themes only in the premium
 * edition.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FortuneKit.Application.Operations;
using FortuneKit.Application.Reporting;
using FortuneKit.Presentation.ViewModels;
using KyuseiPro.Core.Services;
using KyuseiPro.Core.Domain;
using KyuseiPro.Presentation.Models;
using KyuseiPro.Presentation.Navigation;
using KyuseiPro.Rulesets;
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
            var (phase, level, symbol) = KyuseiStarTables.DoukaiPhase(palace, chart.Calculation.FortuneCurve);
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
                symbol,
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
    /// Five kinds map to the label for all people, TeiiTaichu to the optional label and Shonisatsu to
    /// the children-only label. Every other kind falls to the discard arm and gets the personal
    /// (honmei and getsumei) label.
    /// </summary>
    private static string SatsuScopeLabel(SatsuKind kind) => kind switch
    {
        SatsuKind.Goousatsu or SatsuKind.Ankensatsu or SatsuKind.Saiha or SatsuKind.Geppa or SatsuKind.Nippa => "万人共通",
        SatsuKind.TeiiTaichu => "流派オプション（参考採用）",
        SatsuKind.Shonisatsu => "満12歳以下のお子様のみ",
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
}
