/*
 * Wraps a customer list item so a member list can show its name and a birth-date-and-gender line,
 * and lets the user tick it for pair compatibility.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace KyuseiPro.Presentation.Models;

/// <summary>ペア相性入力用の会員選択項目。</summary>
public sealed partial class SelectableMember : ObservableObject
{
    /// <summary>
    /// The toolkit generates a notifying IsSelected property from this field, so the check box
    /// binds to IsSelected.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;

    /// <summary>
    /// 会員を作成する。
    /// </summary>
    /// <param name="customer">会員一覧項目。</param>
    public SelectableMember(CustomerListItem customer)
    {
        // Customer is get-only, so DisplayName and BirthLabel always read this one item.
        Customer = customer;
    }

    /// <summary>元の会員一覧項目を取得する。</summary>
    public CustomerListItem Customer { get; }

    /// <summary>表示名を取得する。</summary>
    public string DisplayName => Customer.DisplayName;

    /// <summary>生年月日と性別の短い表示を取得する。</summary>
    public string BirthLabel =>
        $"{Customer.BirthDate:yyyy/MM/dd}・{Customer.GenderLabel}";
}
