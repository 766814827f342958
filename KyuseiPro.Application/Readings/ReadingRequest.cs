/*
 * The input of one reading (who, when born, which rule set, which theme) and what a reading
 * returns: the computed chart and the reading text written for it.
 */
using FortuneKit.Domain;
using KyuseiPro.Core.Domain;

namespace KyuseiPro.Application.Readings;

/// <summary>鑑定の入力。流派比較では <c>with { RuleSetId = … }</c> で流派だけを差し替えて使う。</summary>
public sealed record ReadingRequest(
    string DisplayName,
    DateOnly BirthDate,
    TimeOnly? BirthTime,
    Gender Gender,
    string RuleSetId,
    string Theme);

/// <summary>鑑定の結果（命式と鑑定文）。</summary>
public sealed record ReadingOutput(KyuseiChart Chart, string ReadingText);
