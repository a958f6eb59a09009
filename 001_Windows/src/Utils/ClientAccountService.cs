/*
 * Checks and creates client accounts made at a seat, and ties client accounts to unified accounts.
 * signupAsync normalizes and bounds the id and hash, trims the profile, confirms the id is free,
 * inserts the local ClientAccount, and, when a claim is given, creates a unified account; if that
 * unified step fails, the new local record is deleted again. linkUnifiedAsync checks an existing
 * account, then either joins an existing unified account or creates one. Both paths end in
 * applyLink, which writes the link locally and records it centrally only on the join path.
 * Failures of local database calls are caught, logged and reported as DbError.
 */
using Lanrenor;
using MongoDB.Driver;
using norveRio;
using BelvoVex.Models;

namespace BelvoVex.Utils;

/// <summary>
/// A service that handles client account (App) signup checks, profile validation and unified-account links.
/// </summary>
public static class ClientAccountService
{
    /// <summary>
    /// Trims and validates signup/update profile fields.
    /// </summary>
    public static bool validateProfile(ref string name, ref string phone, ref string email)
    {
        // Trimming happens before the length checks, so a name of only spaces becomes empty and
        // fails. The trimmed values reach the caller through ref, and a null argument throws here.
        name = name.Trim();
        phone = phone.Trim();
        email = email.Trim();
        // The name must be 1 to 32 characters. Phone and email may be empty but are capped at 32
        // and 64; a 33-character phone returns false.
        return name.Length > 0 && name.Length <= 32
            && phone.Length <= 32
            && email.Length <= 64;
    }

    /// <summary>
    /// Returns whether the id is already taken (or unknown while offline).
    /// </summary>
    public static async Task<ClientAccountResult> checkLoginIdAsync(string loginId)
    {
        // Offline returns DbError rather than Ok, so signupAsync never inserts without a
        // uniqueness check.
        if (!Global.isDbReady)
        {
            return ClientAccountResult.DbError;
        }

        try
        {
            if (await ClientAccount.existsLoginId(loginId))
            {
                return ClientAccountResult.Duplicate;
            }
        }
        catch (Exception ex)
        {
            // A failed lookup is reported as DbError, not as a free id.
            wLogger.log(ex, "[Client] Failed to check id.");
            return ClientAccountResult.DbError;
        }

        return ClientAccountResult.Ok;
    }

    /// <summary>
    /// Creates a member account from a seat. With <paramref name="claim"/> set ("1") the same
    /// id is also created as a unified account; when that fails the local account is rolled back.
    /// </summary>
    public static async Task<SignupResult> signupAsync(
        string loginId,
        string pwHash,
        string name,
        string phone,
        string claim)
    {
        // Normalizing first means the 4 to 20 bounds and the duplicate check apply to the stored
        // form of the id.
        loginId = ClientAccount.normalizeLoginId(loginId);
        // The password must arrive as a 64-character hash string; any other length is WrongArgs.
        if (loginId.Length < 4 || loginId.Length > 20 || pwHash.Length != 64)
        {
            return SignupResult.fail(ClientAccountResult.WrongArgs);
        }

        // Seat signup has no email field. An empty email passes validateProfile, which only caps
        // its length.
        string email = "";
        if (!validateProfile(ref name, ref phone, ref email))
        {
            return SignupResult.fail(ClientAccountResult.InvalidInput);
        }

        ClientAccountResult check = await checkLoginIdAsync(loginId);
        if (check != ClientAccountResult.Ok)
        {
            return SignupResult.fail(check);
        }

        // Any non-empty claim other than "0" asks for a unified account, so "1" and "yes" both
        // count; null, "" and "0" mean local only.
        bool wantsUnified = !string.IsNullOrEmpty(claim) && claim != "0";

        ClientAccount account;
        try
        {
            account = await ClientAccount.insert(loginId, pwHash, name, phone, email, "", "");
        }
        catch (Exception ex)
        {
            wLogger.log(ex, "[Client] Failed to create an account from a seat.");
            return SignupResult.fail(ClientAccountResult.DbError);
        }

        // This log is written before the unified step, so a signup that is later rolled back still
        // leaves this entry.
        wLogger.log($"[Client] A member signed up at a seat. (loginId={account.loginId}, unified={wantsUnified})");
        if (!wantsUnified)
        {
            return new SignupResult { result = ClientAccountResult.Ok, account = account };
        }

        (ClientAccountResult linked, string unifiedId) = await createUnifiedAccount(account, loginId, pwHash);
        if (linked != ClientAccountResult.Ok)
        {
            // The rollback uses the inserted _id. If the delete fails it is only logged, and the
            // caller still gets the unified error with isUnifiedFailure set.
            await rollbackLocalAccount(account._id, account.loginId, linked);
            return SignupResult.fail(linked, isUnifiedFailure: true);
        }

        // These fields mirror in memory what applyLink wrote to the database, because the inserted
        // object was read before the link existed.
        account.unifiedId = unifiedId;
        account.unifiedLoginId = loginId;
        return new SignupResult { result = ClientAccountResult.Ok, account = account, unifiedId = unifiedId };
    }

    /// <summary>
    /// account is set only on success. isUnifiedFailure separates a failed unified step, after
    /// which the local account was rolled back, from a failure before insert.
    /// </summary>
    public class SignupResult
    {
        public ClientAccountResult result { get; set; }
        public ClientAccount? account { get; set; }

        public bool isUnifiedFailure { get; set; }

        /// <summary>
        /// Issued unified id, or an empty string.
        /// </summary>
        public string unifiedId { get; set; } = "";

        public bool isOk => result == ClientAccountResult.Ok;
        /// <summary>
        /// Non-empty only when the unified path returned an id, so a local-only signup reports
        /// false.
        /// </summary>
        public bool unifiedIssued => unifiedId.Length > 0;

        public static SignupResult fail(
            ClientAccountResult result,
            bool isUnifiedFailure = false)
        {
            return new SignupResult { result = result, isUnifiedFailure = isUnifiedFailure };
        }
    }

    /// <summary>
    /// Links an existing unified account to a counter account, or creates a new
    /// one and links it. Returns Conflict when <paramref name="account"/> already
    /// has a unified id.
    /// </summary>
    public static async Task<(ClientAccountResult result, string unifiedId)> linkUnifiedAsync(
        ClientAccount account,
        ClientUnifiedAccountLinkMode mode,
        string loginId,
        string pwHash)
    {
        loginId = ClientAccount.normalizeLoginId(loginId);
        if (loginId.Length < 4 || loginId.Length > 20)
        {
            return (ClientAccountResult.WrongArgs, "");
        }

        // A client always hashes its own password, so anything else is a
        // malformed request rather than a wrong credential.
        if (pwHash.Length != 64)
        {
            return (ClientAccountResult.WrongArgs, "");
        }

        if (string.IsNullOrEmpty(account._id))
        {
            return (ClientAccountResult.WrongArgs, "");
        }

        // A deletedDate later than DateTime.MinValue marks a deleted account, which cannot be
        // linked.
        if (account.deletedDate > DateTime.MinValue)
        {
            return (ClientAccountResult.WrongArgs, "");
        }

        // An account that already has a unified id is refused with Conflict, whatever the mode.
        if (!string.IsNullOrEmpty(account.unifiedId))
        {
            return (ClientAccountResult.Conflict, "");
        }

        // Every mode other than Join creates a new unified account.
        return mode == ClientUnifiedAccountLinkMode.Join
            ? await linkExistingUnifiedAccount(account, loginId, pwHash)
            : await createUnifiedAccount(account, loginId, pwHash);
    }

    /// <summary>
    /// Records a link in the central counter-account mapping.
    /// </summary>
    public static void recordUnifiedLink(
        string? accountId,
        string? unifiedId,
        string localLoginId)
    {
        // Both ids are required; if either is missing the call silently does nothing.
        if (string.IsNullOrEmpty(accountId) || string.IsNullOrEmpty(unifiedId))
        {
            return;
        }

        UnifiedAccount.linkAsync(unifiedId, accountId, localLoginId);
    }

    private static async Task<(ClientAccountResult result, string unifiedId)> createUnifiedAccount(
        ClientAccount account,
        string loginId,
        string pwHash)
    {
        // The central create receives the local _id and loginId, and the later applyLink call
        // passes recordToCentral false, so recordUnifiedLink is not called on this path.
        UnifiedAccount.Result created = await UnifiedAccount.createAsync(
            loginId,
            pwHash,
            account.getName(),
            account.getPhone(),
            account.getEmail(),
            account._id,
            account.loginId);

        if (!created.isOk || string.IsNullOrEmpty(created.unifiedId))
        {
            return (created.result, "");
        }

        return await applyLink(account, created.unifiedId, loginId, recordToCentral: false);
    }

    private static async Task<(ClientAccountResult result, string unifiedId)> linkExistingUnifiedAccount(
        ClientAccount account,
        string loginId,
        string pwHash)
    {
        // The credentials are checked against central first; a wrong login passes central's result
        // code through unchanged.
        UnifiedAccount.Result logged = await UnifiedAccount.loginAsync(loginId, pwHash);
        if (!logged.isOk || string.IsNullOrEmpty(logged.unifiedId))
        {
            return (logged.result, "");
        }

        string unifiedId = logged.unifiedId;

        try
        {
            ClientAccount? otherAccount = await ClientAccount.getByUnifiedId(unifiedId);
            // Another local account already bound to this unified id blocks the join with
            // Conflict. A match on this same account passes.
            if (otherAccount != null && otherAccount._id != account._id)
            {
                return (ClientAccountResult.Conflict, "");
            }
        }
        catch (Exception ex)
        {
            wLogger.log(ex, "[Client] Failed to check an existing unified link.");
            return (ClientAccountResult.DbError, "");
        }

        return await applyLink(account, unifiedId, loginId, recordToCentral: true);
    }

    private static async Task<(ClientAccountResult result, string unifiedId)> applyLink(
        ClientAccount account,
        string unifiedId,
        string unifiedLoginId,
        bool recordToCentral)
    {
        try
        {
            // The local link is written first; if it throws, nothing is recorded centrally and
            // DbError is returned.
            await ClientAccount.linkUnified(account._id, unifiedId, unifiedLoginId);
        }
        catch (Exception ex)
        {
            wLogger.log(ex, "[Client] Failed to link a unified id to the local account.");
            return (ClientAccountResult.DbError, "");
        }

        if (recordToCentral)
        {
            recordUnifiedLink(account._id, unifiedId, account.loginId);
        }

        wLogger.log(
            $"[Client] Linked a unified id. " +
            $"(loginId={account.loginId}, unifiedLoginId={unifiedLoginId})");
        return (ClientAccountResult.Ok, unifiedId);
    }

    private static async Task rollbackLocalAccount(
        string _id,
        string loginId,
        ClientAccountResult reason)
    {
        // Without an id there is nothing to delete, so the rollback is skipped.
        if (string.IsNullOrEmpty(_id))
        {
            return;
        }

        try
        {
            // If the delete fails, the exception is only logged and the local account stays in
            // place.
            await ClientAccount.deleteOneById(_id);
            wLogger.log(
                $"[Client] Rolled back the local signup. " +
                $"(loginId={loginId}, reason={reason})");
        }
        catch (Exception ex)
        {
            wLogger.log(ex, "[Client] Failed to roll back the local signup.");
        }
    }
}
