using BelvoVex.Models;
using norveRio;

namespace BelvoVex.Utils;

/// <summary>
/// In-memory cache of the unconfirmed hardware changes. The badge and popup must not hit the database for every rendering, so changes are kept in
/// memory only — loaded once at startup and then updated as changes are recorded or confirmed.
/// </summary>
public static class HardwareChangeCache
{
    /// <summary>
    /// Keyed by the change _id. Changes with a null or empty _id are never stored, so count can be
    /// lower than the number of open changes fetched.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, HardwareChange> _byId = new();

    /// <summary>
    /// Fired when a NEW hardware change appears — the change alert popup must open only for newly arrived changes, never for ones already loaded at
    /// startup.
    /// </summary>
    public static event Action<HardwareChange> added;

    /// <summary>Fired after every cache update (new, removed, reloaded) so the badge and popup can refresh.</summary>
    public static event Action changed;

    /// <summary>The number of unconfirmed hardware changes in the cache.</summary>
    public static int count => _byId.Count;

    #region cache

    /// <summary>Loads every unconfirmed change. Called once at startup before the first badge rendering.</summary>
    public static async Task loadAsync()
    {
        List<HardwareChange> items = await HardwareChange.getOpenList();

        // The clear runs only after the fetch returns, so if getOpenList throws, the previous
        // cache contents stay in place.
        _byId.Clear();

        foreach (HardwareChange i in items)
        {
            if (!string.IsNullOrEmpty(i._id))
            {
                _byId[i._id] = i;
            }
        }

        // This count includes items skipped for an empty _id, so it can be larger than count.
        wLogger.log($"[Hardware] Loaded unconfirmed hardware changes. (count={items.Count})");

        notifyChanged();
    }

    /// <summary>Adds or refreshes a change in the cache. <param name="isNew">True only for a change that just appeared — fires the opening alert.</param></summary>
    public static void put(HardwareChange change, bool isNew = false)
    {
        if (string.IsNullOrEmpty(change._id))
        {
            return;
        }

        _byId[change._id] = change;

        if (isNew)
        {
            // A throwing alert subscriber must not stop the changed notification below; the cache
            // entry is already stored at this point.
            try
            {
                added?.Invoke(change);
            }
            catch (Exception e)
            {
                wLogger.log(e, "[Hardware] Failed to notify a new hardware change.");
            }
        }

        notifyChanged();
    }

    /// <summary>Removes a change from the cache (confirmed).</summary>
    public static void remove(string id)
    {
        // Removing an unknown or already-removed id raises no changed event.
        if (string.IsNullOrEmpty(id) || !_byId.TryRemove(id, out _))
        {
            return;
        }

        notifyChanged();
    }

    /// <summary>
    /// Reloads the list from the database. Entries no longer open are removed and the rest swapped in place; the badge and alert must not blink from a
    /// full cache reset.
    /// </summary>
    public static async Task reloadAsync()
    {
        // The cutoff is taken before the request is sent. Any change detected after that point has
        // detectedAt at or after the cutoff and survives the removal pass below.
        DateTime cutoffUtc = DateTime.UtcNow;

        Dictionary<string, HardwareChange> latest = (await HardwareChange.getOpenList()).Where(i => !string.IsNullOrEmpty(i._id))
                                                                                        .ToDictionary(i => i._id);

        // Iterates over a snapshot of the keys, because entries are removed inside the loop.
        foreach (string id in _byId.Keys.ToList())
        {
            if (!latest.ContainsKey(id))
            {
                // A change detected after the request started may be missing from the response. Such an entry was created no earlier than the request was
                // sent, so it is kept.
                if (!_byId.TryGetValue(id, out HardwareChange fresh) || fresh.detectedAt < cutoffUtc)
                {
                    // If another thread already removed the entry, TryGetValue fails and this
                    // TryRemove is a no-op.
                    _byId.TryRemove(id, out _);
                }
            }
        }

        // Raw insert rather than put(isNew: true) — these already existed, so they must not reopen the alert.
        foreach ((string id, HardwareChange change) in latest)
        {
            // TryAdd never overwrites. An id already cached keeps its existing object, and only
            // ids missing from the cache are inserted.
            _byId.TryAdd(id, change);
        }

        // Fires even when the reload changed nothing.
        notifyChanged();
    }

    /// <summary>
    /// Subscriber exceptions are logged and swallowed, so put, remove and the loaders never throw
    /// because of a listener.
    /// </summary>
    private static void notifyChanged()
    {
        try
        {
            changed?.Invoke();
        }
        catch (Exception e)
        {
            wLogger.log(e, "[Hardware] Failed to notify a hardware change update.");
        }
    }

    #endregion
}
