/*
 * Turns a computed nine-star chart into a six-step walkthrough and a five-question multiple-choice
 * quiz, then wraps each quiz question and choice in observable view models for binding.
 * LearningContentBuilder reads only from the chart and returns plain records, and a variant number
 * reshuffles the choices so the same chart can yield differently ordered quizzes. Each question
 * view model creates its choice view models with a back-reference to itself. A pick flows from the
 * choice's command to the question, which locks the question, reveals every choice and then
 * reports to the owning LearningViewModel.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using KyuseiPro.Core.Domain;

namespace KyuseiPro.Presentation.ViewModels;

/// <summary>学習画面の手順 1 行分。</summary>
public sealed record LearningStep(string No, string Title, string Formula, string Explanation);

/// <summary>クイズの選択肢 1 つ。</summary>
public sealed record QuizChoice(string Label, string Text, bool IsCorrect);

/// <summary>クイズの問い 1 問。</summary>
public sealed record QuizItem(string No, string Question, IReadOnlyList<QuizChoice> Choices, string AnswerText, string Explanation);

/// <summary>
/// 学習手順・クイズの組み立て規則。命式（<see cref="KyuseiChart"/>）の実データから組み立てる。
/// </summary>
public static class LearningContentBuilder
{
    public static IReadOnlyList<LearningStep> BuildSteps(KyuseiChart chart)
    {
        var steps = new List<LearningStep>
        {
            new LearningStep("1", "本命星を出す",
                $"{chart.Profile.BirthDate.Year}年（節年 {chart.SetsuYear}）→ {chart.Honmei.Name}",
                "本命星は生まれ年から決めます。年の切り替わりは元日ではなく『立春（2月4日ごろ）』です。立春より前に生まれた人は前の年で数えるため、1〜2月初旬生まれは特に注意が必要です。"),
        };
        steps.Add(new LearningStep("2", "月命星を出す",
            "節月（節入り基準）→ " + chart.Getsumei.Name,
            "月命星は生まれ月から決めます。月の切り替わりも『節入り』（立春・啓蟄・清明…）で変わるため、月初の節入り前後の生まれは前後の月で判断が変わります。本命星との組み合わせで傾斜（内面の性質）を導きます。"));
        steps.Add(new LearningStep("3", "日命星を出す",
            "生まれ日（日家九星）→ " + chart.Nichimei.Name,
            "日命星は生まれた日の九星です。日々の九星は決まった巡り（陽遁・陰遁）で動き、生まれ日から一意に決まります。より細かな気質や日盤の吉凶に関わります。"));
        steps.Add(new LearningStep("4", "本命干支を確認する",
            $"節年 {chart.SetsuYear} → 本命干支 {chart.YearKanshi}",
            "本命星に加えて、生まれ年の干支（十干十二支）も相性や年運の見立てに使います。こちらも立春切りで数えます。"));
        steps.Add(new LearningStep("5", "傾斜を出す（本命×月命）",
            $"本命 {chart.Honmei.ShortName} × 月命 {chart.Getsumei.ShortName} → {chart.KeishaName}",
            "傾斜は、月盤の上で本命星が入る宮から読む『内面・本質の傾向』です。本命星と月命星の関係で決まります。本命＝月命のときは中宮傾斜となります。"));

        // Only numbers 1 to 9 are mapped, because index 0 of StarNames is an empty entry. An empty
        // list gets the "none" text instead of an empty join.
        var kichi = chart.MaxKichiStars.Count > 0
            ? string.Join("・", chart.MaxKichiStars.Where(n => n >= 1 && n <= 9).Select(n => StarNames[n]))
            : "（この命式では該当なし）";
        steps.Add(new LearningStep("6", "吉方（最大吉方）の星を出す",
            $"本命 {chart.Honmei.ShortName} と月命 {chart.Getsumei.ShortName} の吉星の共通 → {kichi}",
            "最大吉方は、本命星から見て相性の良い星（五行が相生・比和で、五黄と自分の星を除く）のうち、月命星から見ても良い星の共通部分です。祐気取り（吉方位への移動）で活かします。実際の方位は年盤・月盤で毎年・毎月動きます。"));
        return steps;
    }

    public static IReadOnlyList<QuizItem> BuildQuiz(KyuseiChart chart, int variant)
    {
        // Skip(1) drops the empty entry at index 0, leaving the nine star names as the pool of
        // choices for the star questions.
        var stars = StarNames.Skip(1).ToList();
        var quiz = new List<QuizItem>
        {
            Make("1", "この人の『本命星』はどれ？", chart.Honmei.Name, stars, variant,
                "本命星は生まれ年（立春切り）で決まります。この命式では " + chart.Honmei.Name + " です。"),
            Make("2", "この人の『月命星』はどれ？", chart.Getsumei.Name, stars, variant + 1,
                "月命星は生まれ月（節入り基準）で決まります。この命式では " + chart.Getsumei.Name + " です。"),
            Make("3", "この人の『日命星』はどれ？", chart.Nichimei.Name, stars, variant + 2,
                "日命星は生まれ日の九星です。この命式では " + chart.Nichimei.Name + " です。"),
            Make("4", "本命星は、1年のうち何の切り替わりで数える？", "立春（2月4日ごろ）",
                ["立春（2月4日ごろ）", "元日（1月1日）", "冬至", "春分"], variant + 3,
                "九星の年の切り替わりは元日ではなく『立春』です。立春前の生まれは前の年で数えます。"),
            Make("5", "『傾斜』は本命星と何の組み合わせで出す？", "月命星",
                ["月命星", "日命星", "出生時刻", "生まれた場所"], variant + 4,
                "傾斜は本命星と月命星の関係（月盤上で本命星が入る宮）から読む、内面・本質の傾向です。"),
        };
        return quiz;
    }

    /// <summary>
    /// Always yields four choices: three wrong answers picked by rotating the pool, plus the
    /// correct one placed by a second rotation. If the pool holds fewer than three wrong entries,
    /// there are fewer choices.
    /// </summary>
    private static QuizItem Make(string no, string question, string correct, IReadOnlyList<string> pool, int variant, string explanation)
    {
        var wrong = pool.Where(x => x != correct).ToList();
        Rotate(wrong, variant);
        var texts = wrong.Take(3).ToList();
        texts.Add(correct);
        // The shift is variant*3+1, which mod 4 cycles the correct answer through every position.
        // Variant 0 turns [w0,w1,w2,c] into [w1,w2,c,w0], putting the answer at ウ, and variant 1
        // leaves it at エ.
        Rotate(texts, variant * 3 + 1);

        // Five labels are defined, but only as many as there are texts are used, normally four.
        string[] labels = ["ア", "イ", "ウ", "エ", "オ"];
        var choices = texts.Select((t, i) => new QuizChoice(labels[i], t, t == correct)).ToList();
        var correctLabel = choices.First(c => c.IsCorrect).Label;
        return new QuizItem(no, question, choices, correctLabel + "\u3000" + correct, explanation);
    }

    /// <summary>
    /// Rotates left in place, moving the first shift items to the end. The shift is normalised into
    /// 0..Count-1, so a negative value such as -1 on four items becomes 3.
    /// </summary>
    private static void Rotate<T>(List<T> list, int by)
    {
        if (list.Count <= 1) return;
        var shift = (by % list.Count + list.Count) % list.Count;
        var head = list.GetRange(0, shift);
        list.RemoveRange(0, shift);
        list.AddRange(head);
    }

    private static readonly string[] StarNames =
    [
        "", "一白水星", "二黒土星", "三碧木星", "四緑木星", "五黄土星", "六白金星", "七赤金星", "八白土星", "九紫火星",
    ];
}

/// <summary>学習版の有効／無効（resources/edition/learning.on の有無で切り替える）。</summary>
public static class LearningEdition
{
    /// <summary>
    /// Read once when the type is first used, so adding or removing the marker file takes effect
    /// only after a restart.
    /// </summary>
    public static bool Enabled { get; } =
        File.Exists(Path.Combine(AppContext.BaseDirectory, "resources", "edition", "learning.on"));
}

public partial class LearningQuizChoiceVm : ObservableObject
{
    private readonly LearningQuizQuestionVm _question;

    [ObservableProperty]
    private bool _picked;

    [ObservableProperty]
    private bool _revealed;

    public LearningQuizChoiceVm(LearningQuizQuestionVm question, QuizChoice choice)
    {
        _question = question;
        Label = choice.Label;
        Text = choice.Text;
        IsCorrect = choice.IsCorrect;
    }

    public string Label { get; }
    public string Text { get; }
    public bool IsCorrect { get; }

    [RelayCommand]
    private void Pick() => _question.Answer(this);

    /// <summary>
    /// The picked flag marks the choice the user chose, and revealed lets the view show correctness
    /// on every choice.
    /// </summary>
    internal void Reveal(bool picked)
    {
        Picked = picked;
        Revealed = true;
    }
}

public partial class LearningQuizQuestionVm : ObservableObject
{
    private readonly LearningViewModel _owner;

    [ObservableProperty]
    private bool _answered;

    [ObservableProperty]
    private bool _correct;

    public LearningQuizQuestionVm(LearningViewModel owner, QuizItem item)
    {
        _owner = owner;
        Source = item;
        No = item.No;
        Question = item.Question;
        AnswerText = item.AnswerText;
        Explanation = item.Explanation;
        // Each choice keeps a reference to this question, so its Pick command can call Answer.
        Choices = item.Choices.Select(c => new LearningQuizChoiceVm(this, c)).ToList();
    }

    public QuizItem Source { get; }
    public string No { get; }
    public string Question { get; }
    public string AnswerText { get; }
    public string Explanation { get; }
    public IReadOnlyList<LearningQuizChoiceVm> Choices { get; }

    public void Answer(LearningQuizChoiceVm picked)
    {
        // Only the first pick counts; later picks on an answered question do nothing.
        if (Answered) return;
        Answered = true;
        Correct = picked.IsCorrect;
        foreach (var choice in Choices)
            choice.Reveal(ReferenceEquals(choice, picked));
        // The owner is notified last, so Answered and Correct are already set when it runs.
        _owner.OnAnswered();
    }
}
