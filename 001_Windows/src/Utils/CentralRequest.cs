using norveRio;

using System;
using System.Net;
using System.Threading.Tasks;

namespace BelvoVex.Utils;

/// <summary>
/// The core of a request this device makes to the central server. The caller authenticates by
/// the device's own identity in the body.
///
/// The identity is "_id=" + (_id) + "&mac=" + (mac); a caller appends its own fields as
/// "key=value" joined with "&".
/// </summary>
public static class CentralRequest
{
    /// <summary>What came back.</summary>
    public enum Outcome
    {
        Ok,
        BadRequest,
        NotConfigured,
        Failed,
    }

    /// <summary>Posts a form to central and returns the DECRYPTED body. The status codes central
    /// answers with on purpose - 200 (ok) and 400 (rejected) - are both accepted; anything else is
    /// a failure.</summary>
    public static async Task<(Outcome r, T? o)> postAsync<T>(
        string logTag,
        string path,
        string content,
        int timeoutMs) where T : class
    {
        // Without both parts of the identity, no request is sent.
        string? counterId = Global.settings.counterId;
        string mac = DeviceAuth.getMac();
        if (string.IsNullOrEmpty(counterId) || string.IsNullOrEmpty(mac))
        {
            return (Outcome.NotConfigured, null);
        }

        // Both identity values go out encrypted, but content is appended as given. The caller must
        // pass finished "key=value" pairs, using encrypt where central expects it. An empty
        // content leaves a trailing "&".
        wHttpClientContext context = new wHttpClientContext()
        {
            requestTimeout = timeoutMs,
            requestContent = $"_id={encrypt(counterId)}&mac={encrypt(mac)}&{content}",
        };

        try
        {
            await wHttpClient.request(
                "http",
                Global.domainSet,
                path,
                s => s == HttpStatusCode.OK || s == HttpStatusCode.BadRequest,
                context
            );
        }
        catch (Exception ex)
        {
            wLogger.log(ex, $"[{logTag}] Failed to request. (path={path})");
            return (Outcome.Failed, null);
        }

        // 400 is let through by the status check above so it does not throw, and is reported here
        // apart from other failures.
        if (context.responseStatusCode == HttpStatusCode.BadRequest)
        {
            wLogger.log($"[{logTag}] Rejected as a bad request. (path={path})");
            return (Outcome.BadRequest, null);
        }
        if (context.responseStatusCode != HttpStatusCode.OK)
        {
            wLogger.log($"[{logTag}] Failed to reach central. (path={path}, status={(int)context.responseStatusCode})");
            return (Outcome.Failed, null);
        }

        // Errors in decrypting land here too and are logged as parse failures.
        try
        {
            // A null result counts as a failure, so Ok always carries a non-null object.
            if (!wJson.deserialize(out T? o, Global.encDec.decryptDecompressStr(context.responseContentBytes))
                || o == null)
            {
                return (Outcome.Failed, null);
            }

            return (Outcome.Ok, o);
        }
        catch (Exception ex)
        {
            wLogger.log(ex, $"[{logTag}] Failed to parse response. (path={path})");
            return (Outcome.Failed, null);
        }
    }

    /// <summary>Encrypts a plain value into its wire form.</summary>
    public static string encrypt(string plain)
    {
        // Never returns null; a null input or output becomes "".
        return Global.encDec.encryptStr(plain ?? "") ?? "";
    }
}
