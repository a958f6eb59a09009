using BelvoVex.Models;
using norveRio;

namespace BelvoVex.Utils;

/// <summary>
/// Detects hardware changes. Recording a change and replacing the stored <see cref="ClientHardware"/> report are done together here, so the change is
/// classified against the report it replaces.
/// </summary>
public static class HardwareChangeService
{
    /// <summary>
    /// Compares an incoming report against the stored one. If a change is found, the change is recorded. The stored report is then replaced.
    /// </summary>
    /// <returns>The result of saving the report.</returns>
    public static async Task<bool> recordAsync(ClientLocal client, string json)
    {
        string clientId = client._id;
        string hash = ClientHardware.hashOf(json);
        DateTime now = DateTime.UtcNow;

        ClientHardware existing = await ClientHardware.getById(clientId);

        if (existing != null && existing.hash != hash)
        {
            HardwareChange change = await detectAsync(client, existing, json, hash, now);

            if (change != null)
            {
                HardwareChangeCache.put(change, true);

                wLogger.log($"[Hardware] Detected a hardware change. (id={change._id}, clientId={clientId}, " +
                            $"parts={string.Join(",", change.getEntries().Select(i => $"{i.part}:{i.kind}"))})");
            }
        }

        // The stored report is replaced even when no change was recorded.
        return await ClientHardware.saveAsync(clientId, json, hash, existing, now);
    }

    /// <summary>Compares reports and persists the change. Returns null if nothing meaningful changed.</summary>
    private static async Task<HardwareChange> detectAsync(ClientLocal client, ClientHardware existing, string json, string hash, DateTime now)
    {
        if (!wJson.deserialize(out Lanrenor.ClientHardwareInfo old, existing.json) || old == null)
        {
            return null;
        }

        if (!wJson.deserialize(out Lanrenor.ClientHardwareInfo cur, json) || cur == null)
        {
            return null;
        }

        if (old.schema != cur.schema)
        {
            wLogger.log($"[Hardware] Skipped the change check because the report schema changed. " +
                        $"(clientId={client._id}, from={old.schema}, to={cur.schema})");

            return null;
        }

        if (HardwareDiff.compute(old, cur).Count == 0)
        {
            return null;
        }

        // A change already waiting for this exact report is not recorded again.
        if (await HardwareChange.existsOpen(client._id, hash))
        {
            return null;
        }

        HardwareChange change = new()
        {
            _clientId = client._id,
            seatNumber = client.number,
            seatName = string.IsNullOrEmpty(client.name) ? null : client.name,
            detectedAt = now,
            beforeJson = existing.json,
            afterJson = json,
            afterHash = hash
        };

        try
        {
            Session last = await Session.get(Session.F.Eq(i => i._clientId, client._id) & Session.F.Lt(i => i.startedAtUtc, now), Session.S.Descending(i => i.startedAtUtc));

            if (last != null)
            {
                change._lastSessionId = last._id;
                change._lastAccountId = last._accountId;
                change._lastStaffId = last.isUnlock ? null : last._staffId;
                change.lastIsUnlock = last.isUnlock;
                change.lastClosedAtUtc = last.state == (int)Lanrenor.SessionState.Closed ? last.closedAtUtc : null;
            }
        }
        catch (Exception e)
        {
            wLogger.log(e, $"[Hardware] Failed to read the last session of a seat. (clientId={client._id})");
        }

        await HardwareChange.insert(change);

        return change;
    }

    /// <summary>Loads unconfirmed changes into the cache. Called once at startup.</summary>
    public static void loadOnStartup()
    {
        try
        {
            Task.Run(HardwareChangeCache.loadAsync).GetAwaiter().GetResult();
        }
        catch (Exception e)
        {
            wLogger.log(e, "[Hardware] Failed to load hardware changes.");
        }
    }
}
