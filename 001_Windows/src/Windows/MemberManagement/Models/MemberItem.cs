using System.Windows;
using BelvoVex.Models;

namespace BelvoVex.Windows.MemberManagement;

/// <summary>
///  Binding item of the member list: combines raw values with display strings and a filter key.
/// </summary>
public class MemberItem
{
    public string _id { get; init; } = "";

    public string loginId { get; init; } = "";

    public string unifiedLoginId { get; init; } = "";
    public string unifiedId { get; init; } = "";
    public string name { get; init; } = "";
    public string phone { get; init; } = "";
    public string email { get; init; } = "";

    public string groupId { get; init; } = "";

    public string groupName { get; init; } = "";
    public string searchKey { get; init; } = "";

    public DateTime registerDate { get; init; }

    public DateTime lastLoginDate { get; init; }

    /// <summary>
    ///  Wallet main and bonus balances.
    /// </summary>
    public long walletMain { get; init; }

    public long walletBonus { get; init; }

    public long bonusPaidNet { get; init; }

    public bool isSigValid { get; init; }

    /// <summary>
    ///  Display strings fall back to "-" when the value is empty.
    /// </summary>
    public string unifiedText => unifiedLoginId.Length > 0 ? unifiedLoginId : "-";


    public string nameText => name.Length > 0 ? name : "-";

    public string phoneText => phone.Length > 0 ? phone : "-";

    public string emailText => email.Length > 0 ? email : "-";


    /// <summary>
    ///  Dates are shown in local time; an unset date shows "-".
    /// </summary>
    public string lastLoginText =>
        lastLoginDate > DateTime.MinValue ? lastLoginDate.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : "-";

    public string registerText =>
        registerDate > DateTime.MinValue ? registerDate.ToLocalTime().ToString("yyyy-MM-dd") : "-";

    public string displayName => ClientAccount.buildDisplayName(name, loginId);

    /// <summary>
    ///  Remaining = Main + Bonus.
    /// </summary>
    public long remainMoney => walletMain + walletBonus;

    /// <summary>
    ///  Total plus the main/bonus breakdown.
    /// </summary>
    public string balanceText => remainMoney != 0
        ? L.i.f("Member_BalanceFormat", Lanrenor.Money.format(remainMoney), Lanrenor.Money.format(walletMain), Lanrenor.Money.format(walletBonus))
        : "0";

    /// <summary>
    /// A negative main balance counts the same as none.
    /// </summary>
    public bool hasMain => walletMain > 0;

    /// <summary>
    /// True only when both the bonus balance and bonusPaidNet are positive. For example,
    /// walletBonus 500 with bonusPaidNet 0 gives false.
    /// </summary>
    public bool hasBonus => Math.Min(walletBonus, bonusPaidNet) > 0;

    public Visibility sigWarnVisibility => isSigValid ? Visibility.Collapsed : Visibility.Visible;
}

/// <summary>
///  Display string and value pair for the sort combo.
/// </summary>
public class MemberSortChoice
{
    public string name { get; init; } = "";

    public MemberSort sort { get; init; }
}
