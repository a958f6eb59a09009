using BelvoVex.Models;

namespace BelvoVex.Utils;

/// <summary>
/// Local client-account sessions. A member is an account, a staff login is a
/// StoreEmployee, so a token names which one it points at.
/// </summary>
public static class ClientSession
{
    private const string _kindMember = "m";
    private const string _kindStaff = "s";

    /// <summary>
    /// Create a member (account) session token.
    /// </summary>
    public static string issue(string accountId)
    {
        return issue(accountId, isStaff: false);
    }

    /// <summary>
    /// Create a staff (StoreEmployee) session token.
    /// </summary>
    public static string issueStaff(string staffId)
    {
        return issue(staffId, isStaff: true);
    }

    private static string issue(string subjectId, bool isStaff)
    {
        string kind = isStaff ? _kindStaff : _kindMember;
        return Global.encDec.encryptStr(
            $"{kind}|{subjectId}|{Global.settings.storeId}|{DateTime.UtcNow:O}") ?? "";
    }

    /// <summary>
    /// Returns the bound ClientAccount id, or null for an invalid token or one bound to a
    /// different store. A staff token yields null too, because the caller explicitly asked
    /// about an account.
    /// </summary>
    public static string? getAccountId(string token)
    {
        (string subjectId, bool isStaff) = getSubject(token);
        return isStaff ? null : subjectId;
    }

    /// <summary>
    /// Resolves a token to its subject: the id of whichever record it points at, and
    /// whether that record is a StoreEmployee (staff) rather than a ClientAccount (member).
    /// Returns a null <c>id</c> for an invalid/mismatched token.
    ///
    /// A malformed, undecryptable, or structurally invalid token is treated as invalid
    /// rather than throwing.
    /// </summary>
    public static (string? subjectId, bool isStaff) getSubject(string? token)
    {
        if (string.IsNullOrEmpty(token))
        {
            return (null, false);
        }

        try
        {
            string plain = Global.encDec.decryptStr(token);
            if (string.IsNullOrEmpty(plain))
            {
                return (null, false);
            }

            string[] parts = plain.Split('|');
            if (parts.Length != 4)
            {
                return (null, false);
            }

            if (parts[1].Length == 0)
            {
                return (null, false);
            }

            if (!string.Equals(parts[2], Global.settings.storeId, StringComparison.Ordinal))
            {
                return (null, false);
            }

            bool isStaff = string.Equals(parts[0], _kindStaff, StringComparison.Ordinal);
            if (!isStaff && !string.Equals(parts[0], _kindMember, StringComparison.Ordinal))
            {
                return (null, false);
            }

            return (parts[1], isStaff);
        }
        catch (Exception ex)
        {
            norveRio.wLogger.log(ex, "[Client] Failed to verify session token.");
            return (null, false);
        }
    }
}
