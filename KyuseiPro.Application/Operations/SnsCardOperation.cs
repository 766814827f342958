/*
 * The SNS card vocabulary (template, size and colour theme), the request for one card or a week of
 * cards, and what was written.
 */
using FortuneKit.Application.Operations;
using KyuseiPro.Core.Domain;

namespace KyuseiPro.Application.Operations;

/// <summary>カードの種類：今日の日盤、今月の吉方位、今年の九星別テーマ。</summary>
public enum SnsCardTemplateKind
{
    DailyNichiban,
    MonthlyKippou,
    YearlyStarThemes
}

/// <summary>正方形（1:1）か縦長（ストーリー 9:16）か。</summary>
public enum SnsCardSizeKind
{
    Square,
    Portrait
}

/// <summary>地色：白、紺（ブランドのアクセント色）、生成り。</summary>
public enum SnsCardColorThemeKind
{
    White,
    Navy,
    Kinari
}

public sealed record SnsCardExportRequest(
    SnsCardTemplateKind Template,
    KyuseiChart ReferenceChart,
    DateOnly Date,
    SnsCardSizeKind Size,
    SnsCardColorThemeKind ColorTheme,
    PractitionerProfile Profile,
    string OutputDirectory);

public sealed record SnsCardExportResult(
    string OutputPath,
    int Width,
    int Height,
    long BytesWritten);
