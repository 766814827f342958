/*
 * Requests and results of the customer and reading-history use cases. The list item carries the
 * theme of the customer's latest reading so the customer list can show it without a second query.
 */
using FortuneKit.Domain;

namespace FortuneKit.Application.Customers;

/// <summary>Keyword matches name, kana, phone or memo; an empty keyword lists everyone.</summary>
public sealed record CustomerSearchQuery(string Keyword, int Take, int Skip);

public sealed record CreateCustomerRequest(
    string DisplayName,
    string Kana,
    DateOnly BirthDate,
    TimeOnly? BirthTime,
    Gender Gender,
    string Phone,
    string Memo);

public sealed record CustomerSummaryDto(
    string CustomerId,
    string DisplayName,
    string Kana,
    DateOnly BirthDate,
    TimeOnly? BirthTime,
    Gender Gender,
    string? LastReadingTheme);

public sealed record CustomerDetailDto(
    string CustomerId,
    string DisplayName,
    string Kana,
    DateOnly BirthDate,
    TimeOnly? BirthTime,
    Gender Gender,
    string Phone,
    string Memo,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);

public sealed record CreateReadingSessionRequest(
    string CustomerId,
    string RuleSetId,
    string Theme,
    string OptionalNoteText,
    string GenderDisplayName,
    string IntakeDateText,
    string IntakeTimeText,
    string IntakeGenderInput);

public sealed record ReadingSessionDto(
    string SessionId,
    string CustomerId,
    string RuleSetId,
    string Theme,
    string OptionalNoteText,
    string GenderDisplayName,
    string IntakeDateText,
    string IntakeTimeText,
    string IntakeGenderInput,
    DateTimeOffset CreatedAt);
