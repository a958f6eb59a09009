/*
 * Keeps an in-memory index of live sessions, keyed both by client id and by account id, filled at
 * startup from the live list and then kept current through put, move and remove. load blocks on
 * loadAsync, which stamps loadedUtc, fills display fields and tokens through fillDisplayAsync,
 * clears both indexes and re-adds each session. Client-id keys are upper-cased on every write and
 * read, so those lookups ignore case, while account ids match exactly. all and count read only the
 * client-id index, so a session without a client id is reachable only through getByAccountId.
 */
namespace BelvoVex.Utils;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lanrenor;
using BelvoVex.Models;
using norveRio;

public static class SessionCache
{
    public static void load()
    {
        try
        {
            // The async load runs on the thread pool and the caller waits for it; any failure is
            // logged and swallowed rather than thrown.
            Task.Run(loadAsync).GetAwaiter().GetResult();
        }
        catch (Exception e)
        {
            wLogger.log(e, "[Session] Failed to load live sessions.");
        }
    }

    public static DateTime loadedUtc { get; private set; }

    private static async Task loadAsync()
    {
        // Stamped before the fetch, so it marks when the load began even if a later step throws.
        loadedUtc = DateTime.UtcNow;
        var sessions = await Session.getLiveList();
        await fillDisplayAsync(sessions);
        // Clearing happens only after both awaits succeed, so a failed fetch or fill leaves the
        // previous entries in place.
        _byClientId.Clear();
        _byAccountId.Clear();
        foreach (var i in sessions)
        {
            // put stamps the current timer, and the next line overwrites it, so the two steps must
            // stay in this order.
            put(i);
            // A loaded session predates anything freshly reported, so its
            // seat timer is pushed far into the past.
            i.seatSinceTimer = -4611686018427387904L;
        }
        wLogger.log($"[Session] Loaded live sessions. (count={sessions.Count})");
    }

    private static readonly ConcurrentDictionary<string, Session> _byClientId = new();
    private static readonly ConcurrentDictionary<string, Session> _byAccountId = new();

    public static async Task fillDisplayAsync(List<Session> sessions)
    {
        await fillMemberDisplayAsync(sessions);
        await fillStaffDisplayAsync(sessions);
    }

    private static async Task fillMemberDisplayAsync(List<Session> sessions)
    {
        // Distinct ids mean an account shared by several sessions is fetched once; with no ids the
        // query is skipped entirely.
        var accountIds = sessions.Select(i => i._accountId).Where(i => !string.IsNullOrEmpty(i)).Distinct().ToList();
        if (accountIds.Count == 0)
        {
            return;
        }
        var accounts = await wCollectionBase2<ClientAccount>.getListByIds<string>(accountIds);
        // A duplicate _id in the result keeps the last account read.
        var map = new Dictionary<string, ClientAccount>(accounts.Count);
        foreach (var i in accounts)
        {
            if (!string.IsNullOrEmpty(i._id))
            {
                map[i._id] = i;
            }
        }
        foreach (var session in sessions)
        {
            // A session whose account was not returned keeps its existing display fields and token
            // untouched.
            if (string.IsNullOrEmpty(session._accountId) || !map.TryGetValue(session._accountId, out var account))
            {
                continue;
            }
            session.loginId = account.loginId;
            session.name = account.getName() ?? "";
            session.displayName = account.getDisplayName();
            session.unifiedId = account.unifiedId ?? "";
            // A new token is issued on every fill, including on reload.
            session.sessionToken = ClientSession.issue(session._accountId);
        }
    }

    private static async Task fillStaffDisplayAsync(List<Session> sessions)
    {
        var staffIds = sessions.Select(i => i._staffId).Where(i => !string.IsNullOrEmpty(i)).Distinct().ToList();
        if (staffIds.Count == 0)
        {
            return;
        }
        var staffs = await wCollectionBase2<Account>.getListByIds<string>(staffIds);
        var map = new Dictionary<string, Account>(staffs.Count);
        foreach (var i in staffs)
        {
            if (!string.IsNullOrEmpty(i._id))
            {
                map[i._id] = i;
            }
        }
        foreach (var session in sessions)
        {
            if (string.IsNullOrEmpty(session._staffId))
            {
                continue;
            }
            // The unlock check runs before the lookup, so an unlock session is blanked even when
            // its staff id matches a stored account.
            if (session.isUnlock)
            {
                // The seat system placeholder. It is not a logged in staff.
                session.loginId = "";
                session.name = "";
                session.displayName = "";
                session.sessionToken = ClientSession.issueStaff("__unlock__");
            }
            else if (!map.TryGetValue(session._staffId, out var staff))
            {
                // With no matching account the raw staff id serves as both login and display name,
                // and name is left as it was.
                session.loginId = session._staffId;
                session.displayName = session._staffId;
                session.sessionToken = ClientSession.issueStaff(session._staffId);
            }
            else
            {
                session.loginId = session._staffId;
                session.name = staff.getName() ?? "";
                session.displayName = staff.getDisplayName();
                session.sessionToken = ClientSession.issueStaff(session._staffId);
            }
        }
    }

    public static Session? getByClientId(string clientId)
    {
        if (string.IsNullOrEmpty(clientId))
        {
            return null;
        }
        // Upper-cased to match the key written by put.
        return _byClientId.TryGetValue(clientId.ToUpperInvariant(), out var item) ? item : null;
    }

    public static Session? getByAccountId(string accountId)
    {
        if (string.IsNullOrEmpty(accountId))
        {
            return null;
        }
        return _byAccountId.TryGetValue(accountId, out var item) ? item : null;
    }

    public static bool isActive(string accountId)
    {
        return getByAccountId(accountId) is not null;
    }

    public static List<Session> all()
    {
        return _byClientId.Values.ToList();
    }

    public static int count => _byClientId.Count;

    /// <summary>
    /// Every put, including one reached through move, resets the seat timer, and each key is
    /// overwritten so the last session written wins.
    /// </summary>
    public static void put(Session session)
    {
        session.seatSinceTimer = wCommon.getTimerMsLong();
        if (!string.IsNullOrEmpty(session._accountId))
        {
            _byAccountId[session._accountId] = session;
        }
        if (!string.IsNullOrEmpty(session._clientId))
        {
            _byClientId[session._clientId.ToUpperInvariant()] = session;
        }
    }

    public static void move(Session session, string previousClientId)
    {
        // The old key is removed only when it differs ignoring case; an id differing just in case
        // maps to the same key, which put overwrites.
        if (!string.IsNullOrEmpty(previousClientId) && !string.Equals(previousClientId, session._clientId, StringComparison.OrdinalIgnoreCase))
        {
            _byClientId.TryRemove(previousClientId.ToUpperInvariant(), out _);
        }
        put(session);
    }

    /// <summary>
    /// Keys are removed by value alone, whichever session object is currently stored under them.
    /// </summary>
    public static void remove(Session session)
    {
        if (!string.IsNullOrEmpty(session._accountId))
        {
            _byAccountId.TryRemove(session._accountId, out _);
        }
        if (!string.IsNullOrEmpty(session._clientId))
        {
            _byClientId.TryRemove(session._clientId.ToUpperInvariant(), out _);
        }
    }
}
