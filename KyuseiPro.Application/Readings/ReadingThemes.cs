/*
 * The reading themes in the order the text generator matches a free-form theme against them; the
 * first is the general reading. The labels are those KyuseiReadingMaster.ThemeIntro knows.
 */
namespace KyuseiPro.Application.Readings;

public static class ReadingThemes
{
    public static IReadOnlyList<string> All { get; } =
        ["総合", "恋愛・結婚", "仕事・転職", "金運", "健康", "対人", "引越・移動"];
}
