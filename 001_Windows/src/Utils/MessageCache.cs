using System.Collections.Concurrent;
using System.Threading;
using BelvoVex.Models;
using norveRio;

namespace BelvoVex.Utils;

/// <summary>
/// The in-memory cache of the messages.
/// </summary>
public static class MessageCache
{
    /// <summary>
    /// The thread _id is the key, and lookups use the account id, so a thread's _id is its account
    /// id.
    /// </summary>
    private static readonly ConcurrentDictionary<string, MessageThread> _byAccountId = new();
    private static readonly ConcurrentDictionary<string, long> _stampByAccount = new();

    /// <summary>
    /// One counter serves all accounts, so stamps rise across the whole cache and never repeat. The
    /// first stamp is 1, so 0 always means "no stamp".
    /// </summary>
    private static long _stampSeed;

    /// <summary>Occurs when a member message arrives.</summary>
    public static event Action<Message>? added;

    /// <summary>Occurs when the cache changes. The account id is null when everything changed.</summary>
    public static event Action<string?>? changed;

    /// <summary>
    /// Loads every thread into the cache.
    /// </summary>
    /// <returns>Task</returns>
    public static async Task loadAsync()
    {
        var list = await MessageThread.getAll();

        // Stamps are not cleared here. An account that is gone after the reload keeps its last
        // stamp.
        _byAccountId.Clear();
        foreach (var item in list)
        {
            if (string.IsNullOrEmpty(item._id))
                continue;

            _byAccountId[item._id] = item;
            bumpStamp(item._id);
        }

        wLogger.log("[Message] Loaded message threads. (count=" + list.Count + ")");

        // One null notification covers the whole reload, not one per thread.
        notifyChanged(null);
    }

    /// <summary>
    /// Returns the thread of an account.
    /// </summary>
    /// <param name="accountId">Account identifier</param>
    /// <returns>Thread. Null if not found.</returns>
    public static MessageThread? getByAccountId(string accountId)
    {
        if (string.IsNullOrEmpty(accountId))
            return null;

        return _byAccountId.TryGetValue(accountId, out var item) ? item : null;
    }

    /// <summary>
    /// Returns every thread.
    /// </summary>
    /// <returns>Threads, newest first</returns>
    public static List<MessageThread> all() =>
        _byAccountId.Values.OrderByDescending(i => i.lastAtUtc).ToList();

    /// <summary>
    /// Returns the unread message count of an account on the client side.
    /// </summary>
    /// <param name="accountId">Account identifier</param>
    /// <returns>Count</returns>
    public static int countUnreadByAccountId(string accountId)
    {
        var item = getByAccountId(accountId);
        return item?.clientUnread ?? 0;
    }

    /// <summary>
    /// Returns the version stamp of a thread. Changes whenever the thread is stored in the cache.
    /// </summary>
    /// <param name="accountId">Account identifier</param>
    /// <returns>Stamp. 0 if no stamp is recorded.</returns>
    public static long getStamp(string accountId)
    {
        if (string.IsNullOrEmpty(accountId))
            return 0;

        return _stampByAccount.TryGetValue(accountId, out var stamp) ? stamp : 0;
    }

    /// <summary>Total number of the messages unread at the counter.</summary>
    public static int unreadMessageCount
    {
        get
        {
            var count = 0;
            // This is the counter-side unread count. countUnreadByAccountId reads the client-side
            // count instead.
            foreach (var item in _byAccountId.Values)
                count += item.counterUnread;

            return count;
        }
    }

    /// <summary>Number of threads in the cache.</summary>
    public static int count => _byAccountId.Count;

    /// <summary>
    /// Stores a thread in the cache.
    /// </summary>
    /// <param name="thread">Thread</param>
    /// <param name="newMessage">Message that was just added. Null if not.</param>
    public static void put(MessageThread thread, Message? newMessage = null)
    {
        if (string.IsNullOrEmpty(thread._id))
            return;

        _byAccountId[thread._id] = thread;
        // The stamp is renewed before the events fire, so handlers that read getStamp see the new
        // value.
        bumpStamp(thread._id);

        // added fires only for member messages, and always before changed.
        if (newMessage != null && newMessage.isFromMember())
        {
            try
            {
                // A throwing handler is logged, so changed still fires. Handlers after it in the
                // invocation list are not called.
                added?.Invoke(newMessage);
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[Message] Failed to notify a new message.");
            }
        }

        notifyChanged(thread._id);
    }

    /// <summary>
    /// Renews the version stamp of an account.
    /// </summary>
    /// <param name="accountId">Account identifier</param>
    private static void bumpStamp(string accountId)
    {
        if (string.IsNullOrEmpty(accountId))
            return;

        _stampByAccount[accountId] = Interlocked.Increment(ref _stampSeed);
    }

    /// <summary>
    /// Notifies that the cache changed.
    /// </summary>
    /// <param name="accountId">Account identifier. Null if everything changed.</param>
    private static void notifyChanged(string? accountId)
    {
        try
        {
            changed?.Invoke(accountId);
        }
        catch (Exception ex)
        {
            wLogger.log(ex, "[Message] Failed to notify a message change.");
        }
    }
}
