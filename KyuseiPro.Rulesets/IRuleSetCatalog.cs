/*
 * Declares catalog lookup of rule sets and the load and save contract for the single user-defined
 * profile.
 */
using KyuseiPro.Core.Domain;

namespace KyuseiPro.Rulesets;

public interface IRuleSetCatalog
{
    IReadOnlyList<RuleSetDescriptor> GetAll();
    RuleSetDescriptor GetRequired(string ruleSetId);
}

/// <summary>
/// ユーザー定義流派（<c>USER_DEFINED</c>）の保存先。
/// </summary>
public interface IUserRuleSetStore
{
    /// <summary>保存済みのプロファイル。未保存なら <c>null</c>。</summary>
    CalculationProfile? Load();

    void Save(CalculationProfile profile);
}
