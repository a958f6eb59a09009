using BelvoVex.Models;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using norveRio;

namespace BelvoVex.Utils;

/// <summary>
/// Charge requests known to this counter, keyed by id.
///
/// Open requests are loaded at startup and kept in line with what central reports. Resolved ones
/// are kept only until they age past the cutoff.
///
/// Thread-safe; the caller is responsible for raising changes on the UI thread.
/// </summary>
public static class ChargeRequestCache
{
    private static readonly ConcurrentDictionary<string, ChargeRequest> _byId = new();

    /// <summary>Raised when a newly created request is put. Fired on the thread that
    /// changed.</summary>
    public static event Action<ChargeRequest>? added;

    /// <summary>Raised for any change to the set.</summary>
    public static event Action? changed;

    /// <summary>
    /// Brings the cached requests in line with what central reports as open. Every open request
    /// is kept no matter how stale it is; one no longer open is dropped once it was requested
    /// before the cutoff.
    /// </summary>
    public static void syncOpen(List<ChargeRequest> list, DateTime cutoffUtc)
    {
        Dictionary<string, ChargeRequest> open = new Dictionary<string, ChargeRequest>(list.Count);
        foreach (ChargeRequest i in list)
        {
            if (!string.IsNullOrEmpty(i._id)) open[i._id] = i;
        }

        bool changedSet = false;
        foreach (string _id in _byId.Keys.ToList())
        {
            if (open.TryGetValue(_id, out ChargeRequest? fresh))
            {
                if (!_byId.TryGetValue(_id, out ChargeRequest? cached) || cached.state != fresh.state)
                {
                    _byId[_id] = fresh;
                    changedSet = true;
                }
                continue;
            }

            // Resolved upstream: recent ones are kept until they age past the cutoff.
            if (!_byId.TryGetValue(_id, out ChargeRequest? stale) || stale.requestedAt < cutoffUtc)
            {
                if (_byId.TryRemove(_id, out _)) changedSet = true;
            }
        }

        if (changedSet) notifyChanged();
    }

    public static async Task loadAsync()
    {
        List<ChargeRequest> list = await ChargeRequest.getOpenList();

        _byId.Clear();
        foreach (ChargeRequest i in list)
        {
            if (!string.IsNullOrEmpty(i._id)) _byId[i._id] = i;
        }

        wLogger.log($"[Charge] Loaded open charge requests. (count={list.Count})");
        notifyChanged();
    }

    public static ChargeRequest? getById(string _id)
    {
        if (string.IsNullOrEmpty(_id)) return null;
        return _byId.TryGetValue(_id, out ChargeRequest? i) ? i : null;
    }

    /// <summary>The oldest request for this client that this counter has heard about, or null.</summary>
    public static ChargeRequest? getByClientId(string clientId)
    {
        if (string.IsNullOrEmpty(clientId)) return null;

        string key = clientId.ToUpperInvariant();
        ChargeRequest? earliest = null;
        foreach (ChargeRequest i in _byId.Values)
        {
            if (string.IsNullOrEmpty(i._clientId)) continue;
            if (!string.Equals(i._clientId, key, StringComparison.OrdinalIgnoreCase)) continue;
            if (earliest == null || i.requestedAt < earliest.requestedAt) earliest = i;
        }
        return earliest;
    }

    /// <summary>The whole cached set, oldest first.</summary>
    public static List<ChargeRequest> all()
    {
        return _byId.Values.OrderBy(i => i.requestedAt).ToList();
    }

    public static int count => _byId.Count;

    /// <summary>True when this account has a request in the approving state.</summary>
    public static bool isApprovingByAccountId(string? accountId)
    {
        if (string.IsNullOrEmpty(accountId)) return false;

        foreach (ChargeRequest i in _byId.Values)
        {
            if (i.state != (int)Lanrenor.ChargeRequestState.Approving) continue;
            if (string.Equals(i._accountId, accountId, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>Adds or updates one request. <paramref name="isNew"/> is for a request just created
    /// locally, which is announced through <see cref="added"/>.</summary>
    public static void put(ChargeRequest request, bool isNew = false)
    {
        if (string.IsNullOrEmpty(request._id)) return;

        bool changedSet = !_byId.TryGetValue(request._id, out ChargeRequest? before)
            || before.state != request.state;

        _byId[request._id] = request;

        if (isNew)
        {
            try
            {
                added?.Invoke(request);
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[Charge] Failed to notify a new charge request.");
            }
        }

        if (changedSet) notifyChanged();
    }

    /// <summary>Removes one request. Used when the server reports it resolved.</summary>
    public static void remove(ChargeRequest request)
    {
        if (string.IsNullOrEmpty(request._id)) return;
        if (!_byId.TryRemove(request._id, out _)) return;

        notifyChanged();
    }

    /// <summary>Applies a response: an open one is kept, a resolved one is dropped.</summary>
    public static void putOrRemove(ChargeRequest request, bool isNew = false)
    {
        if (request.isOpen())
        {
            put(request, isNew);
        }
        else
        {
            remove(request);
        }
    }

    private static void notifyChanged()
    {
        try
        {
            changed?.Invoke();
        }
        catch (Exception ex)
        {
            wLogger.log(ex, "[Charge] Failed to notify a charge request change.");
        }
    }
}
