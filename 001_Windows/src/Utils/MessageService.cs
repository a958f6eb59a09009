using Lanrenor;
using BelvoVex.Models;
using MongoDB.Bson;
using MongoDB.Driver;
using norveRio;

namespace BelvoVex.Utils;

/// <summary>
/// Messages between the counter and a member. One thread per member account (thread _id = account _id)
/// keeps the last message and the unread counts of both sides; <see cref="MessageCache"/> holds the threads.
/// </summary>
public static class MessageService
{
    /// <summary>The longest message text.</summary>
    public const int maxTextLength = 500;
    /// <summary>At most this many messages go to a seat in one answer.</summary>
    private const int _seatPageLimit = 50;

    /// <summary>The answer to a seat's message request.</summary>
    public class SeatResult
    {
        public MessageResult result = MessageResult.DbError;
        public List<Message> list = new();
        public bool hasMore;
        public int unreadCount;
        public long stamp;
    }

    /// <summary>Loads the message threads into the cache on startup.</summary>
    public static void loadOnStartup()
    {
        try
        {
            Task.Run(MessageCache.loadAsync).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            wLogger.log(ex, "[Message] Failed to load message threads.");
        }
    }

    /// <summary>
    /// A seat asks for its member's messages: the latest page, or those after <paramref name="afterMs"/>.
    /// Read marks the counter's messages read first; Send stores the member's <paramref name="text"/> first.
    /// </summary>
    public static async Task<SeatResult> handleAsync(MessageMode mode, string clientId, string sessionToken, string sessionId, string loginId, long afterMs, string text = null)
    {
        if (!Global.isDbReady)
            return new SeatResult { result = MessageResult.DbError };

        string accountId = ClientSession.getAccountId(sessionToken);
        if (string.IsNullOrEmpty(accountId))
            return new SeatResult { result = MessageResult.InvalidRequest };

        try
        {
            if (mode == MessageMode.Read)
                await markReadAsync(accountId, MessageSender.Counter);
            else if (mode == MessageMode.Send)
            {
                text = (text ?? "").Trim();
                ClientAccount account = text.Length == 0 || text.Length > maxTextLength ? null : await ClientAccount.getById(accountId);
                if (account == null)
                    return new SeatResult { result = MessageResult.InvalidRequest };
                await storeAsync(account, text, MessageSender.Member);
                wLogger.log($"[Message] Received a member message. (loginId={account.loginId}, length={text.Length})");
            }
            else if (mode != MessageMode.List)
                return new SeatResult { result = MessageResult.InvalidRequest };

            List<Message> list;
            bool hasMore;
            if (afterMs > 0)
            {
                DateTime after = Billing.fromEpochMs(afterMs);
                list = await Message.getList(
                    Message.F.Eq(i => i._accountId, accountId) & Message.F.Gt(i => i.sentAtUtc, after),
                    Message.S.Ascending(i => i.sentAtUtc), null, 0, _seatPageLimit + 1);
                hasMore = list.Count > _seatPageLimit;
                if (hasMore)
                    list.RemoveRange(_seatPageLimit, list.Count - _seatPageLimit);
            }
            else
            {
                (list, hasMore) = await Message.getPage(accountId, null, _seatPageLimit);
            }

            return new SeatResult
            {
                result = MessageResult.Ok,
                list = list,
                hasMore = hasMore,
                unreadCount = MessageCache.countUnreadByAccountId(accountId),
                stamp = MessageCache.getStamp(accountId),
            };
        }
        catch (Exception ex)
        {
            wLogger.log(ex, "[Message] Failed to handle a seat message request. (accountId=" + accountId + ")");
            return new SeatResult { result = MessageResult.DbError };
        }
    }

    /// <summary>One page of an account's messages before <paramref name="beforeUtc"/> (the latest when null), oldest first.</summary>
    public static Task<(List<Message> list, bool hasMore)> getPageAsync(string accountId, DateTime? beforeUtc)
    {
        return Message.getPage(accountId, beforeUtc);
    }

    /// <summary>The counter has read the member's messages.</summary>
    public static Task markReadByCounterAsync(string accountId)
    {
        return markReadAsync(accountId, MessageSender.Member);
    }

    /// <summary>Sends a counter message to a member.</summary>
    public static async Task<MessageResult> sendFromCounterAsync(string accountId, string text)
    {
        text = (text ?? "").Trim();
        if (text.Length == 0)
            return MessageResult.EmptyText;
        if (text.Length > maxTextLength)
            return MessageResult.TooLong;
        if (!Global.isDbReady || string.IsNullOrEmpty(accountId))
            return MessageResult.DbError;

        try
        {
            ClientAccount account = await ClientAccount.getById(accountId);
            if (account == null)
                return MessageResult.InvalidRequest;

            await storeAsync(account, text, MessageSender.Counter);
            wLogger.log($"[Message] Sent a counter message. (loginId={account.loginId}, length={text.Length})");
            return MessageResult.Ok;
        }
        catch (Exception ex)
        {
            wLogger.log(ex, "[Message] Failed to send a counter message. (accountId=" + accountId + ")");
            return MessageResult.DbError;
        }
    }

    /// <summary>Stores a message of <paramref name="sender"/> on the account's thread and raises the other side's unread count.</summary>
    private static async Task storeAsync(ClientAccount account, string text, MessageSender sender)
    {
        Session session = SessionCache.getByAccountId(account._id);
        Message message = new Message
        {
            _id = ObjectId.GenerateNewId().ToString(),
            _storeId = string.IsNullOrEmpty(Global.settings.storeId) ? null : Global.settings.storeId,
            _accountId = account._id,
            _clientId = session?._clientId,
            text = text,
            sender = (int)sender,
            sentAtUtc = DateTime.UtcNow,
            _counterAccountId = sender == MessageSender.Counter ? Global.currentAccount?._id : null,
            seatNumber = session?.seatNumber ?? 0,
            seatName = session?.seatName,
            loginId = account.loginId,
        };
        await Message.insert(message);

        UpdateDefinition<MessageThread> update = MessageThread.U
            .Set(i => i._storeId, message._storeId)
            .Set(i => i.loginId, account.loginId)
            .Set(i => i.lastText, Message.summarize(text))
            .Set(i => i.lastAtUtc, message.sentAtUtc)
            .Set(i => i.lastSender, message.sender);
        update = sender == MessageSender.Member ? update.Inc(i => i.counterUnread, 1) : update.Inc(i => i.clientUnread, 1);
        if (session != null)
        {
            update = update
                .Set(i => i._clientId, session._clientId)
                .Set(i => i.seatNumber, session.seatNumber)
                .Set(i => i.seatName, session.seatName);
        }

        MessageThread thread = await MessageThread.updateAndGet(MessageThread.Fid(account._id), true, false, update);
        if (thread != null)
            MessageCache.put(thread, message);
    }

    /// <summary>Rebuilds a thread's last message and unread counts from its messages (after a purge).</summary>
    public static async Task rebuildThreadAsync(string threadId)
    {
        Message last = await Message.getLast(threadId);
        if (last == null)
            return;

        long counterUnread = await Message.countUnread(threadId, MessageSender.Member);
        long clientUnread = await Message.countUnread(threadId, MessageSender.Counter);

        UpdateDefinition<MessageThread> update = MessageThread.U
            .Set(i => i.lastText, Message.summarize(last.text))
            .Set(i => i.lastAtUtc, last.sentAtUtc)
            .Set(i => i.lastSender, last.sender)
            .Set(i => i.counterUnread, (int)counterUnread)
            .Set(i => i.clientUnread, (int)clientUnread);

        MessageThread thread = await MessageThread.updateAndGet(MessageThread.Fid(threadId), false, false, update);
        if (thread != null)
            MessageCache.put(thread);
    }

    /// <summary>Marks the messages from <paramref name="from"/> read and clears that side's unread count.</summary>
    private static async Task markReadAsync(string accountId, MessageSender from)
    {
        DateTime now = DateTime.UtcNow;
        UpdateResult marked = await Message.updateMany(
            Message.F.Eq(i => i._accountId, accountId) & Message.F.Eq(i => i.sender, (int)from) & Message.F.Eq(i => i.readAtUtc, null),
            false, Message.U.Set(i => i.readAtUtc, now));

        UpdateDefinition<MessageThread> update = from == MessageSender.Member
            ? MessageThread.U.Set(i => i.counterUnread, 0)
            : MessageThread.U.Set(i => i.clientUnread, 0);
        MessageThread thread = await MessageThread.updateAndGet(MessageThread.Fid(accountId), false, false, update);
        if (thread != null && (marked.ModifiedCount > 0 || MessageCache.getByAccountId(accountId) == null))
            MessageCache.put(thread);
    }
}
