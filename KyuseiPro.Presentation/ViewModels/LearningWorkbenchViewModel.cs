/*
 * The learning workbench screen: Load takes the current chart and lays out the six walkthrough
 * steps and a five-question quiz from LearningContentBuilder. Each answered question reports back
 * through OnAnswered, which recounts the answered and correct questions and the score line. A new
 * quiz uses the next variant, which reorders the choices for the same chart.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using KyuseiPro.Core.Domain;

namespace KyuseiPro.Presentation.ViewModels;

public sealed partial class LearningViewModel : ObservableObject
{
    private KyuseiChart? _chart;
    private int _variant;

    [ObservableProperty] private bool _hasChart;
    [ObservableProperty] private string _headerLine = "鑑定を実行すると、その命式で学習手順とクイズが表示されます。";
    [ObservableProperty] private int _answeredCount;
    [ObservableProperty] private int _correctCount;
    [ObservableProperty] private bool _isCompleted;
    [ObservableProperty] private string _scoreText = "";

    public ObservableCollection<LearningStep> Steps { get; } = [];
    public ObservableCollection<LearningQuizQuestionVm> Questions { get; } = [];

    /// <summary>命式を受け取り、手順とクイズを作り直す（クイズの並びは最初の並びに戻る）。</summary>
    public void Load(KyuseiChart chart)
    {
        _chart = chart;
        _variant = 0;
        HasChart = true;
        HeaderLine = $"{chart.Profile.DisplayName} 様の命式（本命 {chart.Honmei.Name}・月命 {chart.Getsumei.Name}）で学びます。";
        Steps.Clear();
        foreach (var step in LearningContentBuilder.BuildSteps(chart)) Steps.Add(step);
        BuildQuestions();
    }

    /// <summary>同じ命式で、選択肢の並びを変えたクイズを出し直す。</summary>
    [RelayCommand]
    private void NewQuiz()
    {
        if (_chart is null) return;
        _variant++;
        BuildQuestions();
    }

    internal void OnAnswered()
    {
        AnsweredCount = Questions.Count(q => q.Answered);
        CorrectCount = Questions.Count(q => q.Answered && q.Correct);
        IsCompleted = Questions.Count > 0 && AnsweredCount == Questions.Count;
        ScoreText = IsCompleted
            ? $"全{Questions.Count}問中 {CorrectCount} 問正解でした。"
            : $"{AnsweredCount}/{Questions.Count} 問回答（正解 {CorrectCount} 問）";
    }

    private void BuildQuestions()
    {
        Questions.Clear();
        foreach (var item in LearningContentBuilder.BuildQuiz(_chart!, _variant))
            Questions.Add(new LearningQuizQuestionVm(this, item));
        OnAnswered();
    }
}
