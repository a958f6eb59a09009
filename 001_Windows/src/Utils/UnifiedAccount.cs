/*
 * Sends account check, create, link, login and update requests to the central "Unified" server,
 * with every value passed through CentralRequest.encrypt while the keys stay plain, and turns each
 * reply into a Result. Every call funnels through requestAsync, which first reads isReachable. A
 * Failed outcome stores a deadline 60 seconds ahead in _circuitOpenUntil, and until then calls
 * return CentralUnreachable without sending anything. Any reply that completes clears the
 * deadline. The shared deadline is only read and written through Interlocked, so concurrent
 * callers see whole values.
 */
using System.Threading;
using norveRio;

namespace BelvoVex.Utils;

/// <summary>
/// 통합 계정(<c>Unified</c>) HTTP 클라이언트. 값은 요청마다 암호화해 보낸다.
/// </summary>
public static class UnifiedAccount
{
    /// <summary>처리가 이 시간보다 오래 걸리면 연결 실패로 친다.</summary>
    private const int _requestTimeoutMs = 5000;
    // 실패가 난 직후엔 이 시간 동안 다시 연결 시도를 하지 않는다.
    private const int _circuitOpenMs = 60000;
    /// <summary>
    /// Deadline on the wCommon.getTimerMsLong clock, where 0 means no wait. Example: a failure at
    /// timer 10,000 stores 70,000, so calls at 69,999 short-circuit and calls at 70,000 go out.
    /// </summary>
    private static long _circuitOpenUntil;

    /// <summary>
    /// 최근 실패 후 대기 시간이 지났으면 true. 그 전엔 요청을 보내지 않고 바로 연결 실패로 돌아온다.
    /// </summary>
    public static bool isReachable
    {
        get { return wCommon.getTimerMsLong() >= Interlocked.Read(ref _circuitOpenUntil); }
    }

    public static Task<Result> checkIdAsync(string loginId)
    {
        // Only the path and the encrypted parameter list differ between the public methods; all
        // share requestAsync's timeout and failure handling.
        return requestAsync("/Counter/AccountCheckId", "loginId=" + encrypt(loginId));
    }

    public static Task<Result> createAsync(string loginId, string pwHash,
        string name, string phone, string email, string localAccountId, string localLoginId)
    {
        string content =
            $"loginId={encrypt(loginId)}&pwHash={encrypt(pwHash)}&name={encrypt(name)}"
            + $"&phone={encrypt(phone)}&email={encrypt(email)}"
            + $"&localAccountId={encrypt(localAccountId)}&localLoginId={encrypt(localLoginId)}";
        return requestAsync("/Counter/AccountCreate", content);
    }

    public static Task<Result> linkAsync(string unifiedId, string localAccountId, string loginId)
    {
        string content = $"unifiedId={encrypt(unifiedId)}"
            + $"&localAccountId={encrypt(localAccountId)}&loginId={encrypt(loginId)}";
        return requestAsync("/Counter/AccountLink", content);
    }

    public static Task<Result> loginAsync(string loginId, string pwHash)
    {
        string content = "loginId=" + encrypt(loginId) + "&pwHash=" + encrypt(pwHash);
        return requestAsync("/Counter/AccountLogin", content);
    }

    public static Task<Result> updateAsync(string unifiedId, string pwHash, string name,
        string phone, string email, string newPwHash)
    {
        string content = $"unifiedId={encrypt(unifiedId)}&pwHash={encrypt(pwHash)}&name={encrypt(name)}"
            + $"&phone={encrypt(phone)}&email={encrypt(email)}&newPwHash={encrypt(newPwHash)}";
        return requestAsync("/Counter/AccountUpdate", content);
    }

    private static async Task<Result> requestAsync(string path, string content)
    {
        // Returning here skips the network entirely while the wait window is open.
        if (!isReachable)
            return Result.of(Lanrenor.ClientAccountResult.CentralUnreachable);

        CentralRequest.Outcome outcome;
        AccountResponse? response;
        (outcome, response) = await CentralRequest.postAsync<AccountResponse>(
            "Unified", path, content, _requestTimeoutMs);

        switch (outcome)
        {
            // NotConfigured reports unreachable but leaves the deadline alone, so the next call is
            // not held back.
            case CentralRequest.Outcome.NotConfigured:
                return Result.of(Lanrenor.ClientAccountResult.CentralUnreachable);
            // A BadRequest becomes InvalidInput and also does not open the wait window.
            case CentralRequest.Outcome.BadRequest:
                return Result.of(Lanrenor.ClientAccountResult.InvalidInput);
            // Only this outcome starts the 60-second wait.
            case CentralRequest.Outcome.Failed:
                return openCircuit();
            default:
                // 요청이 끝까지 연결됐으니 대기 시간을 해제한다.
                Interlocked.Exchange(ref _circuitOpenUntil, 0);
                return new Result
                {
                    result = (Lanrenor.ClientAccountResult)response!.result,
                    unifiedId = response.unifiedId,
                    name = response.name,
                    phone = response.phone,
                    email = response.email,
                };
        }
    }

    private static Result openCircuit()
    {
        // Overwrites rather than extends any earlier deadline, so repeated failures each restart a
        // full 60 seconds from now.
        Interlocked.Exchange(ref _circuitOpenUntil, wCommon.getTimerMsLong() + _circuitOpenMs);
        return Result.of(Lanrenor.ClientAccountResult.CentralUnreachable);
    }

    private static string encrypt(string plain)
    {
        return CentralRequest.encrypt(plain);
    }

    /// <summary>
    /// Reply shape read from the server; only result is always present, the rest may be null.
    /// </summary>
    private class AccountResponse
    {
        public byte    result    { get; set; }
        public string? unifiedId { get; set; }
        public string? name      { get; set; }
        public string? phone     { get; set; }
        public string? email     { get; set; }
    }

    public class Result
    {
        public Lanrenor.ClientAccountResult result { get; set; }
        public string? unifiedId { get; set; }
        public string? name      { get; set; }
        public string? phone     { get; set; }
        public string? email     { get; set; }

        public bool isOk
        {
            get { return result == Lanrenor.ClientAccountResult.Ok; }
        }

        /// <summary>
        /// Builds a status-only Result with all text fields left null.
        /// </summary>
        public static Result of(Lanrenor.ClientAccountResult r)
        {
            return new Result { result = r };
        }
    }
}
