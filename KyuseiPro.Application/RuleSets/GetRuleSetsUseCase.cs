/*
 * Lists the catalog's rule sets for the rule-set picker, in catalog order, as id and display name.
 */
using KyuseiPro.Rulesets;

namespace KyuseiPro.Application.RuleSets;

/// <summary>流派選択肢の1行。</summary>
public sealed record RuleSetViewItem(string RuleSetId, string DisplayName);

public sealed class GetRuleSetsUseCase(IRuleSetCatalog ruleSetCatalog)
{
    public IReadOnlyList<RuleSetViewItem> Execute() =>
        ruleSetCatalog.GetAll().Select(r => new RuleSetViewItem(r.RuleSetId, r.DisplayName)).ToList();
}
