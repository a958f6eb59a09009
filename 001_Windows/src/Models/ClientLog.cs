/*
 * Keeps a MongoDB history of seat state changes, where each entry covers one state from enterDate
 * until endDate, and a null endDate marks the entry still open. transitAsync checks the new state
 * against a per-client cached state in ClientLive and writes only when it differs. It then closes
 * the client's open entries and inserts a new open one; if that fails, it clears the cache so a
 * later call can try again. loadLastStates fills the cache from the open entries. buildFilter
 * builds the queries for listing entries.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;
using norveRio;
namespace BelvoVex.Models;

[BsonIgnoreExtraElements]
[wCollectionBase2(collectionName = "ClientLog")]
public class ClientLog : wCollectionBase2<ClientLog> {
    [BsonId]
    [BsonRepresentation(BsonType.ObjectId)]
    public string? _id { get; set; }
    [BsonRepresentation(BsonType.ObjectId)]
    public string? _storeId { get; set; }
    [BsonRepresentation(BsonType.ObjectId)]
    public string? _clientId { get; set; }
    public int seatNumber { get; set; }
    [BsonIgnoreIfNull]
    public string? seatName { get; set; }
    public int state { get; set; }                              // Lanrenor.ClientState
    [BsonIgnoreIfDefault]
    public bool isUnlock { get; set; }
    [BsonIgnoreIfNull]
    [BsonRepresentation(BsonType.ObjectId)]
    public string? _accountId { get; set; }
    [BsonIgnoreIfNull]
    public string? loginId { get; set; }
    [BsonIgnoreIfNull]
    [BsonRepresentation(BsonType.ObjectId)]
    public string? _sessionId { get; set; }
    public DateTime enterDate { get; set; }                     // stored in UTC
    [BsonIgnoreIfNull]
    public DateTime? endDate { get; set; }                      // stored in UTC

    public static async Task transitAsync(ClientLocal client, Lanrenor.ClientState state, DateTime atUtc, Session? session = null) {
        if(!Global.isDbReady || client == null || string.IsNullOrEmpty(client._id)) return;
        ClientLive live = ClientLive.get(client._id);
        // Exchange returns the previous cached value, so a repeat of the current state writes
        // nothing; swapping before the database write also stops two concurrent calls with the
        // same state from both logging it.
        if(Interlocked.Exchange(ref live.logState, (int)state) == (int)state) return;
        Interlocked.Exchange(ref live.logStateSinceTicks, atUtc.Ticks);
        try {
            // Stamps every open entry for this client, not just the latest, so the insert below is
            // left as the open one this path created.
            await updateMany(F.Eq(i => i._clientId, client._id) & F.Eq(i => i.endDate, null), false, U.Set(i => i.endDate, atUtc));
            await insert(new ClientLog {
                _storeId = string.IsNullOrEmpty(Global.settings.storeId) ? null : Global.settings.storeId,
                _clientId = client._id,
                seatNumber = client.number,
                seatName = string.IsNullOrEmpty(client.name) ? null : client.name,
                state = (int)state,
                isUnlock = session?.isUnlock ?? false,
                _accountId = session?._accountId,
                loginId = string.IsNullOrEmpty(session?.loginId) ? null : session!.loginId,
                _sessionId = session?._id,
                enterDate = atUtc
            });
        }
        catch(Exception ex) {
            // Clearing the cached state means a retry with the same state is no longer skipped by
            // the check above.
            Interlocked.Exchange(ref live.logState, 0);
            Interlocked.Exchange(ref live.logStateSinceTicks, 0L);
            wLogger.log(ex, $"[ClientLog] Failed to record a state transition. (seat={client.number}, state={state})");
        }
    }

    public static void loadLastStates() {
        try {
            // Runs the async load on the thread pool and blocks on it, giving callers a
            // synchronous method; any exception is logged, not rethrown.
            Task.Run(loadLastStatesAsync).GetAwaiter().GetResult();
        }
        catch(Exception ex) {
            wLogger.log(ex, "[ClientLog] Failed to load last states.");
        }
    }
    static async Task loadLastStatesAsync() {
        // Newest first, so the first open entry seen for a client wins; for example, open entries
        // from 10:00 and 09:00 set the 10:00 state, and the 09:00 one is then skipped because
        // logState is no longer 0.
        List<ClientLog> items = await getList(F.Eq(i => i.endDate, null), S.Descending(i => i.enterDate));
        foreach(ClientLog item in items) {
            if(string.IsNullOrEmpty(item._clientId)) continue;
            ClientLive live = ClientLive.get(item._clientId);
            // A state already cached for the client is also kept and not overwritten.
            if(live.logState != 0) continue;
            live.logState = item.state;
            // Normalised to UTC ticks to match the atUtc.Ticks that transitAsync stores.
            live.logStateSinceTicks = item.enterDate.ToUniversalTime().Ticks;
        }
        wLogger.log($"[ClientLog] Loaded last states. (count={items.Count})");
    }

    public static string getStateName(int state) => Lanrenor.ClientStates.getName((Lanrenor.ClientState)state);

    public static FilterDefinition<ClientLog> buildFilter(string? _clientId, DateTime? fromDate, DateTime? toDate, IEnumerable<int>? states, bool? unlock = null) {
        List<FilterDefinition<ClientLog>> filters = new List<FilterDefinition<ClientLog>>();
        if(!string.IsNullOrEmpty(_clientId)) filters.Add(F.Eq(i => i._clientId, _clientId));
        // Dates are whole local days: fromDate starts at its local midnight, and toDate is made
        // inclusive by stopping before the next local midnight, so from = to = day D covers [D
        // 00:00, D+1 00:00) local time, converted to UTC.
        if(fromDate.HasValue) filters.Add(F.Gte(i => i.enterDate, fromDate.Value.Date.ToUniversalTime()));
        if(toDate.HasValue) filters.Add(F.Lt(i => i.enterDate, toDate.Value.Date.AddDays(1).ToUniversalTime()));
        // A non-null but empty list matches no entries.
        if(states != null) filters.Add(F.In(i => i.state, states));
        if(unlock == true) filters.Add(F.Eq(i => i.isUnlock, true));
        else if(unlock == false) filters.Add(F.Ne(i => i.isUnlock, true));
        return (filters.Count > 0) ? F.And(filters) : F.Empty;
    }
}
