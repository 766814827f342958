/*
 * The lecturer-kit worksheet PDF: its level, the plain DTO rows the worksheet is mapped into (answer
 * fields with their mask flag, hint steps, quiz questions and choices) and the request and result.
 */
using FortuneKit.Application.Operations;
using FortuneKit.Domain;

namespace KyuseiPro.Application.Operations;

/// <summary>教材の段階。Intermediate は月命星・傾斜宮も伏せ、小テストを全問載せる。</summary>
public enum LecturerKitLevel
{
    Beginner,
    Intermediate
}

public sealed record LecturerKitFieldDto(string Label, string Answer, bool IsMasked);

public sealed record LecturerKitHintDto(string No, string Title, string Formula, string Explanation);

public sealed record LecturerKitQuizChoiceDto(string Label, string Text, bool IsCorrect);

public sealed record LecturerKitQuizDto(
    string No,
    string Question,
    IReadOnlyList<LecturerKitQuizChoiceDto> Choices,
    string AnswerText,
    string Explanation);

public sealed record LecturerKitPdfRequest(
    string MaterialLabel,
    DateOnly BirthDate,
    Gender Gender,
    LecturerKitLevel Level,
    IReadOnlyList<LecturerKitFieldDto> Fields,
    IReadOnlyList<LecturerKitHintDto> HintSteps,
    IReadOnlyList<LecturerKitQuizDto> Quiz,
    string OutputDirectory,
    PractitionerProfile? Profile = null,
    bool IsTrial = false);

public sealed record LecturerKitPdfResult(
    string OutputPath,
    long BytesWritten,
    int PageCount,
    DateTimeOffset CreatedAt,
    string Message);
