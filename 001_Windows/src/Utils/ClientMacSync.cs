using MongoDB.Driver;
using norveRio;
using BelvoVex.Models;

namespace BelvoVex.Utils;

/// <summary>
/// Collects per-client MAC updates and writes them down in bulk a moment later,
/// instead of one write per report.
/// </summary>
public static class ClientMacSync
{
    /// <summary>
    /// How long to wait after the first queued MAC before writing; every other update that
    /// arrives inside this window rides along in the same bulkWrite. Intentionally applied
    /// per batch rather than extended by later arrivals, so reports that keep coming
    /// non-stop can't postpone the write indefinitely.
    /// </summary>
    private const int _collectMs = 3000;

    /// <summary>
    /// Pending updates keyed by clientId; the last report inside a collection window wins.
    /// <see cref="_collecting"/> marks whether a collection task is already scheduled for the
    /// pending set, so only the first report of a batch starts one.
    /// </summary>
    private static readonly Dictionary<string, string> _pending = new();
    private static bool _collecting;

    public static void report(string _id, string mac)
    {
        // An empty MAC means "unset" to the flush, so only clear() can remove a stored MAC.
        if (string.IsNullOrEmpty(mac))
        {
            return;
        }

        enqueue(_id, mac);
    }

    public static void clear(string _id)
    {
        // The empty string queued here makes the flush unset the mac field rather than set it.
        enqueue(_id, "");
    }

    private static void enqueue(string _id, string mac)
    {
        if (string.IsNullOrEmpty(_id))
        {
            return;
        }

        lock (_pending)
        {
            _pending[_id] = mac;
            if (_collecting)
            {
                return;
            }

            _collecting = true;
        }

        // Not awaited, so reporters never wait out the collection window. Exceptions are caught
        // inside the task.
        collectAndFlushAsync();
    }

    private static async Task collectAndFlushAsync()
    {
        try
        {
            await Task.Delay(_collectMs);

            Dictionary<string, string> targets;
            lock (_pending)
            {
                // Snapshot and clear under the lock and reset the flag. A report that arrives
                // during the database write then starts its own batch.
                targets = new Dictionary<string, string>(_pending);
                _pending.Clear();
                _collecting = false;
            }

            if (targets.Count == 0)
            {
                return;
            }

            if (!Global.isDbReady)
            {
                // When the database is not ready, the snapshot is dropped, not put back into
                // _pending.
                return;
            }

            await ClientLocal.bulkWrite(
                targets.Select(i => new UpdateOneModel<ClientLocal>(
                    ClientLocal.Fid(i.Key),
                    i.Value.Length > 0
                        ? ClientLocal.U.Set(c => c.mac, i.Value)
                        : ClientLocal.U.Unset(c => c.mac)
                )).ToList<WriteModel<ClientLocal>>(), false);

            wLogger.log($"[ClientMac] Updated client MACs. (count={targets.Count})");

            // Push the changed MACs to central right away.
            await ClientSync.onClientsChanged();
        }
        catch (Exception ex)
        {
            // The failed batch is not retried. Resetting the flag lets the next report schedule a
            // fresh collection.
            lock (_pending)
            {
                _collecting = false;
            }

            wLogger.log(ex, "[ClientMac] Failed to update client MACs.");
        }
    }
}
