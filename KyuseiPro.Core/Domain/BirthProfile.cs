/*
 * Immutable person record holding name, birth date, optional birth time and gender.
 */
using FortuneKit.Domain;

namespace KyuseiPro.Core.Domain;

public sealed record BirthProfile(
    string DisplayName,
    DateOnly BirthDate,
    TimeOnly? BirthTime,
    Gender Gender);
