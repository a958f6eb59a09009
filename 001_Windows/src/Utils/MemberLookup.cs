using Lanrenor;
using BelvoVex.Models;
using norveRio;

namespace BelvoVex.Utils;

/// <summary>
/// A member, as one row of the member dropdown.
/// </summary>
/// <remarks>
/// searchKey is the match target, so the search does not recompute the
/// lower-cased concatenation over the whole list on every keystroke.
/// </remarks>
public class MemberLookupItem
{
    public string _id { get; init; } = "";

    public string loginId { get; init; } = "";

    public string unifiedLoginId { get; init; } = "";

    public string name { get; init; } = "";

    public string groupName { get; init; } = "";

    public long walletMain { get; init; }

    public long walletBonus { get; init; }

    /// <summary>Whether the wallet signature is valid.</summary>
    public bool isSigValid { get; init; }

    /// <summary>Display Name.</summary>
    public string displayName => ClientAccount.buildDisplayName(name, loginId);

    /// <summary>Display text.</summary>
    public string displayText
    {
        get
        {
            // loginId is always first, even when it is empty. A group name of "-" is treated as no
            // group. Example: "m01 · name · group".
            var parts = new List<string>(3) { loginId };
            if (name.Length > 0)
                parts.Add(name);
            if (groupName.Length > 0 && groupName != "-")
                parts.Add(groupName);

            return string.Join(" · ", parts);
        }
    }

    /// <summary>Remain money.</summary>
    public long remainMoney => walletMain + walletBonus;

    /// <summary>Balance text.</summary>
    public string balanceText => Money.format(remainMoney);

    /// <summary>
    /// Format is loginId, unifiedLoginId and the lower-cased name, joined by "\n". Only the name is
    /// lower-cased. The newlines stop a keyword from matching across two fields.
    /// </summary>
    public string searchKey { get; init; } = "";
}

/// <summary>
/// Loads and filters the members of the member dropdown.
/// </summary>
/// <remarks>
/// Members are matched in memory, so the login id, the unified login id and
/// the name all find the same member.
/// </remarks>
public static class MemberLookup
{
    /// <summary>
    /// Loads the selectable members, sorted ordinally by login id.
    /// </summary>
    /// <param name="excludeAccountId">Account excluded from the selection</param>
    /// <returns>Members</returns>
    public static async Task<List<MemberLookupItem>> loadAsync(string excludeAccountId = null)
    {
        var groups = await MemberGroup.getListSorted();
        // A null group id is keyed as "". ToDictionary throws if two groups share an id.
        var groupNames = groups.ToDictionary(i => i._id ?? "", i => i.name);

        var accounts = await ClientAccount.getListNotDeleted();

        // Accounts with an empty id are always dropped. A null excludeAccountId excludes nothing
        // more. The ordinal sort keeps the order the same in every culture.
        return await Task.Run(() => accounts
            .Where(i => !string.IsNullOrEmpty(i._id) && i._id != excludeAccountId)
            .Select(i => toItem(i, groupNames))
            .OrderBy(i => i.loginId, StringComparer.Ordinal)
            .ToList());
    }

    /// <summary>
    /// Converts a member into a row.
    /// </summary>
    /// <param name="account">Member</param>
    /// <param name="groupNames">Group names keyed by group id</param>
    /// <returns>Row</returns>
    private static MemberLookupItem toItem(ClientAccount account, Dictionary<string, string> groupNames)
    {
        var name = account.getName() ?? "";
        var unified = account.unifiedLoginId ?? "";

        // A missing or unknown group id gives an empty group name.
        return new MemberLookupItem
        {
            _id = account._id ?? "",
            loginId = account.loginId,
            unifiedLoginId = unified,
            name = name,
            groupName = groupNames.TryGetValue(account._memberGroupId ?? "", out var g) ? g : "",
            walletMain = account.walletMain,
            walletBonus = account.walletBonus,
            isSigValid = Wallet.verifyWallet(account),
            searchKey = $"{account.loginId}\n{unified}\n{name.ToLowerInvariant()}"
        };
    }

    /// <summary>
    /// Returns the members matching a search.
    /// </summary>
    /// <param name="all">Members</param>
    /// <param name="query">Search</param>
    /// <param name="limit">Maximum number of rows</param>
    /// <returns>Matches</returns>
    public static List<MemberLookupItem> filter(List<MemberLookupItem> all, string query, int limit = 50)
    {
        // An empty or blank query returns no rows, not every row.
        var keyword = (query ?? "").Trim().ToLowerInvariant();
        if (keyword.Length == 0)
            return new List<MemberLookupItem>();

        // Contains is ordinal. Matches keep the login id order, and only the first limit rows are
        // returned. A limit of 0 or less gives no rows.
        return all
            .Where(i => i.searchKey.Contains(keyword))
            .Take(limit)
            .ToList();
    }
}
