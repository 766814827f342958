/*
 * Immutable dated event with free-text category, title and detail.
 */
namespace KyuseiPro.Core.Domain;

public sealed record ChangeEvent(
    DateOnly Date,
    string Category,
    string Title,
    string Detail);
