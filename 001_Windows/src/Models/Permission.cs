using System.Windows;

namespace BelvoVex.Models;

/// <summary>
/// 직원 권한. 관리자("admin")는 모든 권한을 가진다. 그 밖의 직원은 Account.permissions에 든 키만 가진다.
/// </summary>
public static class Permission
{
    public const string adminId = "admin";

    private static PermissionNode leaf(string key, bool isDefault, string requires = null) => new PermissionNode
    {
        key = key,
        labelKey = "Perm_" + key.Replace(".", "_"),
        isDefault = isDefault,
        requires = requires,
    };

    private static PermissionNode group(string name, params PermissionNode[] children) => new PermissionNode
    {
        labelKey = "Perm_Group" + name,
        children = children,
    };

    /// <summary>권한 트리: 묶음(key 없음) 아래에 권한.</summary>
    public static readonly PermissionNode[] tree =
    {
        group("Seat",
            leaf("seat.memberLogin", true),
            leaf("seat.staffOpen", true),
            leaf("seat.move", true),
            leaf("seat.pause", true),
            leaf("seat.screenLock", true),
            leaf("seat.forceEnd", false),
            leaf("seat.power", true),
            leaf("seat.update", false),
            leaf("seat.hardwareConfirm", false),
            leaf("seat.layout", false)),
        group("Member",
            leaf("member.add", true),
            leaf("member.edit", true),
            leaf("member.password", false, "member.edit"),
            leaf("member.group", false, "member.edit"),
            leaf("member.delete", false, "member.edit")),
        group("Wallet",
            leaf("wallet.charge", true),
            leaf("wallet.chargeRevoke", false, "wallet.charge"),
            leaf("wallet.bonus", false),
            leaf("wallet.refund", false),
            leaf("wallet.transfer", false)),
        group("Combo",
            leaf("combo.sell", true),
            leaf("combo.cancel", false, "combo.sell")),
        group("Order",
            leaf("order.sell", true),
            leaf("order.gift", false, "order.sell"),
            leaf("order.cancel", false, "order.sell")),
        group("Product",
            leaf("product.edit", false),
            leaf("product.delete", false, "product.edit"),
            leaf("stock.in", true),
            leaf("stock.adjust", false)),
        group("Report",
            leaf("report.daily", true),
            leaf("report.transactions", false),
            leaf("report.payMethodChange", false, "report.transactions"),
            leaf("report.productSales", false),
            leaf("report.revenue", false),
            leaf("report.visit", false),
            leaf("report.utilization", false),
            leaf("log.client", false),
            leaf("log.system", false)),
        group("Store",
            leaf("store.operation", false),
            leaf("store.feeSeat", false),
            leaf("store.feeCombo", false),
            leaf("store.feePolicy", false),
            leaf("store.client", false),
            leaf("store.voice", false),
            leaf("store.printer", false)),
        group("System",
            leaf("system.backup", false),
            leaf("system.retention", false),
            leaf("system.update", false)),
    };

    /// <summary>모든 권한 (트리 순서).</summary>
    public static IEnumerable<PermissionNode> leaves => tree.SelectMany(i => i.children);

    /// <summary>새 직원이 받는 권한.</summary>
    public static IEnumerable<string> defaults => leaves.Where(i => i.isDefault).Select(i => i.key);

    /// <summary>알려진 키만 트리 순서로 남기고, 의존하는 권한이 없는 키는 뺀다.</summary>
    public static List<string> normalize(IEnumerable<string> keys)
    {
        HashSet<string> set = new HashSet<string>(keys ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
        return leaves.Where(i => set.Contains(i.key) && (i.requires == null || set.Contains(i.requires)))
            .Select(i => i.key).ToList();
    }

    public static bool isAdmin(Account account) => account?._id == adminId;

    public static bool isCurrentAdmin => isAdmin(Global.currentAccount);

    public static bool has(string key)
    {
        Account account = Global.currentAccount;
        if (account == null) return false;
        if (isAdmin(account)) return true;
        return account.permissions != null && account.permissions.Contains(key);
    }

    public static bool hasAny(params string[] keys) => keys.Any(has);

    /// <summary>권한이 없으면 숨기고 누를 수 없게 한다.</summary>
    public static void gate(UIElement element, string key) => gate(element, has(key));

    public static void gate(UIElement element, bool isAllowed)
    {
        if (isAllowed) return;
        element.Visibility = Visibility.Collapsed;
        element.IsEnabled = false;
    }

    /// <summary>보이되 누를 수 없게 한다.</summary>
    public static void dim(UIElement element)
    {
        element.IsEnabled = false;
    }

    /// <summary>gate/dim 이전으로 되돌린다.</summary>
    public static void restore(UIElement element)
    {
        element.Visibility = Visibility.Visible;
        element.IsEnabled = true;
    }
}
