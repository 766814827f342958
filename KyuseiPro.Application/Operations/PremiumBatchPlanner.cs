/*
 * Plans the premium batch run: which report kinds to make for each customer and which customers to
 * make them for. Without an id list every customer with a usable birth date is a target; with one,
 * only the listed customers are, in list order. Listed ids that match no customer, and customers
 * whose birth date lies outside the calendar the engine covers (1900–2100), are reported as
 * skipped (an unknown id by the id itself).
 */
using FortuneKit.Domain;

namespace KyuseiPro.Application.Operations;

public enum PremiumBatchKind
{
    Techo,
    Diff,
    Monthly
}

public static class PremiumBatchKinds
{
    /// <summary>
    /// Comma-separated names (techo/手帳, diff/差分, monthly/月運; case-insensitive) in the given
    /// order, each once; unknown names are ignored. Blank text gives all three kinds.
    /// </summary>
    public static IReadOnlyList<PremiumBatchKind> Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return [PremiumBatchKind.Techo, PremiumBatchKind.Diff, PremiumBatchKind.Monthly];
        }

        var kinds = new List<PremiumBatchKind>();
        foreach (var token in text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            PremiumBatchKind? kind = token.ToLowerInvariant() switch
            {
                "techo" or "手帳" or "開運手帳" => PremiumBatchKind.Techo,
                "diff" or "差分" => PremiumBatchKind.Diff,
                "monthly" or "月運" => PremiumBatchKind.Monthly,
                _ => null
            };
            if (kind is { } k && !kinds.Contains(k))
            {
                kinds.Add(k);
            }
        }

        return kinds;
    }
}

public sealed record PremiumBatchTarget(
    string CustomerId,
    string DisplayName,
    DateOnly BirthDate,
    TimeOnly? BirthTime,
    Gender Gender);

public sealed record PremiumBatchSelection(
    IReadOnlyList<PremiumBatchTarget> Targets,
    IReadOnlyList<string> SkippedNames);

public static class PremiumBatchPlanner
{
    public static PremiumBatchSelection SelectTargets(
        IEnumerable<(string CustomerId, string DisplayName, DateOnly BirthDate, TimeOnly? BirthTime, Gender Gender)> customers,
        IReadOnlyList<string>? ids)
    {
        var all = customers.Select(c => new PremiumBatchTarget(c.CustomerId, c.DisplayName, c.BirthDate, c.BirthTime, c.Gender)).ToList();
        var targets = new List<PremiumBatchTarget>();
        var skipped = new List<string>();

        IEnumerable<PremiumBatchTarget> candidates = all;
        if (ids is not null)
        {
            var picked = new List<PremiumBatchTarget>();
            foreach (var id in ids.Distinct())
            {
                var customer = all.FirstOrDefault(c => c.CustomerId == id);
                if (customer is null)
                {
                    skipped.Add(id);
                }
                else
                {
                    picked.Add(customer);
                }
            }

            candidates = picked;
        }

        foreach (var candidate in candidates)
        {
            if (candidate.BirthDate.Year is >= 1900 and <= 2100)
            {
                targets.Add(candidate);
            }
            else
            {
                skipped.Add(candidate.DisplayName);
            }
        }

        return new PremiumBatchSelection(targets, skipped);
    }
}
