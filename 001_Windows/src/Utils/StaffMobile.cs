using BelvoVex.Models;
using Lanrenor;

namespace BelvoVex.Utils;

/// <summary>
/// Staff mobile logins, kept by the central server (the same signed form post the unified accounts
/// use). A login is bound to a counter account by its id and <see cref="MobileAccountGateway.regMs"/>,
/// the pair a mobile relay ticket carries.
/// </summary>
public static class StaffMobile
{
    private const int _requestTimeoutMs = 5000;

    /// <summary>The store's bindings; null when central can't be reached.</summary>
    public static async Task<List<Binding>?> getListAsync()
    {
        (CentralRequest.Outcome outcome, MobileResponse? response) =
            await CentralRequest.postAsync<MobileResponse>("StaffMobile", "/Counter/StaffMobileList", "", _requestTimeoutMs);
        return outcome == CentralRequest.Outcome.Ok ? response!.items ?? new List<Binding>() : null;
    }

    /// <summary>Creates a new mobile login and binds it to the account.</summary>
    public static Task<ClientAccountResult> createAsync(Account account, string loginId, string pwHash)
    {
        return requestAsync("/Counter/StaffMobileCreate", account, "&loginId=" + CentralRequest.encrypt(loginId) + "&pwHash=" + CentralRequest.encrypt(pwHash));
    }

    /// <summary>Binds an existing mobile login (proved by its password) to the account.</summary>
    public static Task<ClientAccountResult> linkAsync(Account account, string loginId, string pwHash)
    {
        return requestAsync("/Counter/StaffMobileLink", account, "&loginId=" + CentralRequest.encrypt(loginId) + "&pwHash=" + CentralRequest.encrypt(pwHash));
    }

    public static Task<ClientAccountResult> unlinkAsync(Account account)
    {
        return requestAsync("/Counter/StaffMobileUnlink", account, "");
    }

    private static async Task<ClientAccountResult> requestAsync(string path, Account account, string content)
    {
        content = "accountId=" + CentralRequest.encrypt(account._id) + "&regMs=" + CentralRequest.encrypt(MobileAccountGateway.regMs(account).ToString(System.Globalization.CultureInfo.InvariantCulture)) + content;
        (CentralRequest.Outcome outcome, MobileResponse? response) =
            await CentralRequest.postAsync<MobileResponse>("StaffMobile", path, content, _requestTimeoutMs);

        return outcome switch
        {
            CentralRequest.Outcome.Ok => (ClientAccountResult)response!.result,
            CentralRequest.Outcome.BadRequest => ClientAccountResult.InvalidInput,
            _ => ClientAccountResult.CentralUnreachable,
        };
    }

    private class MobileResponse
    {
        public byte result { get; set; }
        public List<Binding>? items { get; set; }
    }

    /// <summary>One mobile login bound to a counter account.</summary>
    public class Binding
    {
        public string accountId { get; set; } = "";
        public long regMs { get; set; }
        public string loginId { get; set; } = "";
    }
}
