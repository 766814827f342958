/*
 * Builds the lecturer or student worksheet for one chart and turns it into a PDF request. Build
 * fills seven answer fields from the chart, marks which ones are hidden for the given level, and
 * adds hint steps and quiz questions from LearningContentBuilder. ToPdfRequest then maps the
 * worksheet, birth data, level and output settings into DTO lists. The two calls are meant to be
 * used in that order. Level is the only input that changes the content.
 */
using FortuneKit.Domain;
using KyuseiPro.Application.Operations;
using KyuseiPro.Core.Domain;
using KyuseiPro.Core.Services;

namespace KyuseiPro.Presentation.ViewModels;

/// <summary>
/// 講師キットと学習キットが共有する「線・コンテンツ単一化」の実体。
/// コンテンツ差は<see cref="LecturerKitLevel"/>だけで決まる。
/// </summary>
public static class LecturerKitContentBuilder
{
    public static LecturerKitWorksheet Build(KyuseiChart chart, LecturerKitLevel level)
    {
        // At the Intermediate level the month star and inclination palace are masked along with the
        // main star, and the full quiz is kept. Other levels mask only the main star.
        var isIntermediate = level == LecturerKitLevel.Intermediate;
        var fields = new List<LecturerKitField>
        {
            new("本命星", chart.Honmei.Name, true),
            new("月命星", chart.Getsumei.Name, isIntermediate),
            new("傾斜宮", chart.KeishaName, isIntermediate),
            new("日命星", chart.Nichimei.Name, false),
            new("本命干支", chart.YearKanshi, false),
            new("吉方に取れる星", chart.KichiStars.Count == 0 ? "（該当なし）"
                : string.Join("・", chart.KichiStars.Select(no => KyuseiStarTables.Get(no).Name)), false),
            new("最大吉方", chart.MaxKichiStars.Count == 0 ? "（該当なし）"
                : string.Join("・", chart.MaxKichiStars.Select(no => KyuseiStarTables.Get(no).Name)), false),
        };

        // For Intermediate this gives 3 masked out of 7 maskable. For other levels it gives 1 of 7,
        // since maskableCount is always the full field count.
        var maskedCount = fields.Count(f => f.IsMasked);
        var maskableCount = fields.Count;
        var steps = LearningContentBuilder.BuildSteps(chart);
        var allQuiz = LearningContentBuilder.BuildQuiz(chart, 0);
        // For the Beginner level the quiz is cut to its first three questions, or fewer if
        // BuildQuiz returns fewer.
        var quiz = isIntermediate ? allQuiz : allQuiz.Take(3).ToList();
        return new LecturerKitWorksheet(fields, steps, quiz, maskedCount, maskableCount);
    }

    /// <summary>
    /// Application層POCOへのAdapter。
    /// </summary>
    public static LecturerKitPdfRequest ToPdfRequest(
        this LecturerKitWorksheet worksheet,
        string materialLabel,
        KyuseiChart chart,
        LecturerKitLevel level,
        string outputDirectory,
        FortuneKit.Application.Operations.PractitionerProfile? profile = null,
        bool isTrial = false) => new(
            materialLabel,
            chart.Profile.BirthDate,
            chart.Profile.Gender,
            level,
            worksheet.Fields
                .Select(m => new LecturerKitFieldDto(m.Label, m.Answer, m.IsMasked))
                .ToList(),
            worksheet.HintSteps.Select(s => new LecturerKitHintDto(
                s.No, s.Title, s.Formula, s.Explanation)).ToList(),
            worksheet.Quiz.Select(q => new LecturerKitQuizDto(
                q.No,
                q.Question,
                q.Choices.Select(n => new LecturerKitQuizChoiceDto(n.Label, n.Text, n.IsCorrect)).ToList(),
                q.AnswerText,
                q.Explanation)).ToList(),
            outputDirectory,
            profile,
            isTrial);
}
