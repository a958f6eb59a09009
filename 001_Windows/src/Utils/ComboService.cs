using BelvoVex.Models;
using MongoDB.Driver;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using norveRio;
using static Lanrenor.Billing;

namespace BelvoVex.Utils;

public static partial class ComboService
{
    private const int _reconcileDays = 7;
    private static readonly ConcurrentDictionary<string, byte> _sellingTickets = new();
    private static readonly ConcurrentDictionary<string, byte> _exchangingSessions = new();

    /// <summary>
    /// Sells a combo. Debits the wallet and creates the ticket together.
    /// </summary>
    public static async Task<ComboResult> sellAsync(string accountId,
                                                    Combo combo,
                                                    Lanrenor.PayMethod method,
                                                    string? note,
                                                    string? ticketId = null,
                                                    bool isSelfService = false,
                                                    List<AutoNoteItem>? autoNotes = null,
                                                    ProductSellTarget? target = null)
    {
        if (string.IsNullOrEmpty(ticketId))
            return await sellCoreAsync(accountId, combo, method, note, ticketId,
                                       isSelfService, autoNotes, target);

        if (!_sellingTickets.TryAdd(ticketId, 0))
        {
            wLogger.log($"[Combo] A sale for the same ticket id is already in progress. (_id={ticketId})");
            return ComboResult.fail(ComboFailReason.InProgress);
        }
        try
        {
            return await sellCoreAsync(accountId, combo, method, note, ticketId,
                                       isSelfService, autoNotes, target);
        }
        finally
        {
            _sellingTickets.TryRemove(ticketId, out _);
        }
    }

    // An unpaid ticket is never a valid ticket; remove it so a failed purchase
    // doesn't linger in users' combo views. Best-effort + logged on failure.
    private static async Task deleteUnpaidTicketAsync(string _id)
    {
        try
        {
            await wCollectionBase2<ComboTicket>.deleteOneById(_id);
        }
        catch (Exception x)
        {
            wLogger.log(x, $"[Combo] Failed to clean up an unpaid ticket. (_id={_id})");
        }
    }

    private static ComboTicket buildTicket(string accountId, Combo combo, DateTime nowUtc, string? ticketId, bool isSelfService, List<ProductOrderLine> bundleLines)
    {
        var type = combo.getType();
        bool isDuration = type == Lanrenor.ComboType.Duration;
        DateTime validUntilUtc = getValidUntilUtc(nowUtc, combo.validDays, combo);
        var ticket = new ComboTicket
        {
            _id = string.IsNullOrEmpty(ticketId) ? MongoDB.Bson.ObjectId.GenerateNewId().ToString() : ticketId,
            _storeId = string.IsNullOrEmpty(Global.settings.storeId) ? null : Global.settings.storeId,
            _accountId = accountId,
            _comboId = combo._id,
            comboName = combo.name,
            price = combo.price,
            timePrice = combo.products.Count > 0 ? combo.timePrice : null,
            type = combo.type,
            durationMinutes = combo.durationMinutes,
            fromMinute = combo.fromMinute,
            toMinute = combo.toMinute,
            seatGroups = combo.seatGroups.Select(i => new ComboSeatGroup
            {
                _seatGroupId = i._seatGroupId,
                name = i.name
            }).ToList(),
            products = bundleLines,
            issuedAtUtc = nowUtc,
            validUntilUtc = validUntilUtc,
            usableUntilUtc = ComboTicket.computeUsableUntilUtc(combo.fromMinute, combo.toMinute, validUntilUtc),
            remainMinutes = isDuration ? combo.durationMinutes : 0,
            state = (int)ComboTicketState.Active,
            _issuedByAccountId = (isSelfService) ? null : Global.currentAccount?._id
        };
        return ticket;
    }

    /// <summary>
    /// The ticket <see cref="ComboResolver.resolve"/> scores under a hypothetical purchase.
    /// </summary>
    internal static ComboTicket buildProbeTicket(string accountId, Combo combo, DateTime nowUtc)
    {
        var ticket = buildTicket(accountId, combo, nowUtc, ticketId: null, isSelfService: false,
                                 bundleLines: []);
        ticket._ledgerId = ticket._id;
        return ticket;
    }

    /// <summary>
    /// Date until which the ticket is valid. A Window combo anchors on its window's local day,
    /// every other type on today's local date; at least one day is always granted.
    /// </summary>
    public static DateTime getValidUntilUtc(DateTime nowUtc, int validDays, Combo combo)
    {
        DateTime anchorLocalDate;

        if (combo.getType() != Lanrenor.ComboType.Window)
        {
            anchorLocalDate = DateTime.SpecifyKind(nowUtc, DateTimeKind.Utc)
                                      .ToLocalTime().Date;
        }
        else
        {
            anchorLocalDate = ComboResolver.getAnchorLocalDate(combo.fromMinute, combo.toMinute, nowUtc);
        }

        var validUntilUtc = anchorLocalDate.AddDays(validDays < 1 ? 1 : validDays).ToUniversalTime();
        return validUntilUtc;
    }

    private static ComboFailReason toComboReason(WalletFailReason reason)
    {
        return reason switch
        {
            WalletFailReason.NotFound => ComboFailReason.NotFound,
            WalletFailReason.Insufficient => ComboFailReason.Insufficient,
            WalletFailReason.InvalidAmount => ComboFailReason.InvalidAmount,
            WalletFailReason.InUse => ComboFailReason.InUse,
            WalletFailReason.NoRoom => ComboFailReason.NoRoomWhileInUse,
            _ => ComboFailReason.DbError,
        };
    }

    /// <summary>
    /// Client startup. Fills usableUntilUtc only on tickets sold by the old scheme that lack it.
    /// Safe to run every launch since the filter is a miss once it's filled.
    /// </summary>
    public static void backfillUsableUntil()
    {
        try
        {
            Task.Run(backfillUsableUntilAsync).GetAwaiter().GetResult();
        }
        catch (Exception x)
        {
            wLogger.log(x, "[Combo] Failed to backfill usableUntilUtc.");
        }
    }

    private static async Task backfillUsableUntilAsync()
    {
        List<ComboTicket> tickets;
        try
        {
            tickets = await ComboTicket.getWithoutUsableUntil();
        }
        catch (Exception x)
        {
            wLogger.log(x, "[Combo] Failed to read tickets for backfill.");
            return;
        }

        if (tickets.Count == 0) return;

        // Formula matches what buildTicket stamps, so the back-filled data never drifts from it.
        int done = 0;
        foreach (var ticket in tickets)
        {
            try
            {
                await ComboTicket.setUsableUntil(
                    ticket._id,
                    ComboTicket.computeUsableUntilUtc(ticket.fromMinute, ticket.toMinute, ticket.validUntilUtc));
                done++;
            }
            catch (Exception x)
            {
                wLogger.log(x, $"[Combo] Failed to backfill a ticket. (_id={ticket._id})");
            }
        }
        wLogger.log($"[Combo] Backfilled usableUntilUtc. (done={done}/{tickets.Count})");
    }

    /// <summary>
    /// Client startup. Makes sure every recently paid ticket with a bundle has its bundle order.
    /// </summary>
    public static void reconcileBundles()
    {
        try
        {
            Task.Run(reconcileBundlesAsync).GetAwaiter().GetResult();
        }
        catch (Exception x)
        {
            wLogger.log(x, "[Combo] Failed to reconcile combo bundle orders.");
        }
    }

    private static async Task reconcileBundlesAsync()
    {
        List<ComboTicket> stales;
        try
        {
            stales = await ComboTicket.getPaidWithProductsSince(DateTime.UtcNow.AddDays(-_reconcileDays));
        }
        catch (Exception x)
        {
            wLogger.log(x, "[Combo] Failed to read tickets for the bundle reconcile.");
            return;
        }

        if (stales.Count == 0) return;

        int created = 0;
        foreach (var ticket in stales)
        {
            ProductOrder order;
            try
            {
                order = await ProductOrder.getByComboTicketId(ticket._id);
            }
            catch (Exception x)
            {
                wLogger.log(x, $"[Combo] Failed to look up a bundle order. (ticketId={ticket._id})");
                continue;
            }

            // A missing or still open bundle order is repaired; any other state is left alone.
            bool isNeeded = order == null
                         || order.getState() == Lanrenor.ProductOrderState.Pending
                         || order.getState() == Lanrenor.ProductOrderState.Claiming;

            if (!isNeeded) continue;

            var r = await ProductOrderService.ensureComboGiftAsync(ticket, null, false);
            if (r.isOk) created++;
        }

        if (created > 0)
            wLogger.log($"[Combo] Reconciled combo bundle orders. (fixed={created})");
    }

    /// <summary>
    /// The combos a seat can sell and the member's wallet, loaded for one open.
    /// </summary>
    public class SeatComboList
    {
        public long walletMain;
        public long walletBonus;
        public List<Combo> combos = [];
        public List<ComboTicket> tickets = [];

        /// <summary>
        /// The bundle products, keyed by product id, for building the detail. Empty when no
        /// combo carries a bundle.
        /// </summary>
        public Dictionary<string, Product> products = [];

        /// <summary>
        /// Each product's unit name, keyed by product id.
        /// </summary>
        public Dictionary<string, string> unitNames = [];
    }

    /// <summary>
    /// Combos selectable at a seat and the member's wallet, for the seat menu. Null when the
    /// database is not ready or the read fails.
    /// </summary>
    public static async Task<SeatComboList?> getSeatListAsync(string clientId, string accountId)
    {
        if (!Global.isDbReady) return null;

        var result = new SeatComboList();
        DateTime nowUtc = DateTime.UtcNow;

        try
        {
            string? seatGroupId = await loadSeatGroupIdAsync(clientId);

            foreach (var combo in (await Combo.getListSorted()))
            {
                if (!combo.isSellableAt(nowUtc)) continue;
                if (!combo.hasSeatGroup(seatGroupId)) continue;

                result.combos.Add(combo);
            }

            // Bundle products and unit names are only loaded when some combo carries a bundle.
            if (result.combos.Any(i => i.products.Count > 0))
            {
                result.products = await ComboBundle.loadProductsAsync(result.combos);
                result.unitNames = await ComboBundle.loadUnitNamesAsync();
            }

            // Only tickets usable right now are listed.
            result.tickets = (await ComboTicket.getUsableList(accountId, nowUtc))
                .Where(i => i.isUsableAt(nowUtc))
                .ToList();

            var account = await wCollectionBase2<ClientAccount>.getById(accountId);
            if (account != null)
            {
                result.walletMain = account.walletMain;
                result.walletBonus = account.walletBonus;
            }
        }
        catch (Exception x)
        {
            wLogger.log(x, $"[Combo] Failed to load the seat combo list. (clientId={clientId}, accountId={accountId})");
            return null;
        }

        return result;
    }

    /// <summary>
    /// The paid ticket <paramref name="ticketId"/> if it is theirs. Null when it doesn't exist,
    /// isn't paid, or belongs to someone else.
    /// </summary>
    public static async Task<ComboTicket?> getPaidTicketAsync(string ticketId, string accountId)
    {
        if (string.IsNullOrEmpty(ticketId) || string.IsNullOrEmpty(accountId)) return null;

        try
        {
            var ticket = await wCollectionBase2<ComboTicket>.getById(ticketId);
            if (ticket == null || !ticket.isPaid()) return null;

            return string.Equals(ticket._accountId, accountId, StringComparison.Ordinal) ? ticket : null;
        }
        catch (Exception x)
        {
            wLogger.log(x, $"[Combo] Failed to read a ticket for a retry check. (_id={ticketId})");
            return null;
        }
    }

    /// <summary>
    /// The seat's seatGroupId. Null means "applies anywhere" (a general combo).
    /// </summary>
    public static async Task<string?> loadSeatGroupIdAsync(string clientId)
    {
        if (string.IsNullOrEmpty(clientId)) return null;

        try
        {
            var client = await wCollectionBase2<ClientLocal>.getById(clientId);
            return client?._seatGroupId;
        }
        catch (Exception x)
        {
            wLogger.log(x, $"[Combo] Failed to load the seat group. (clientId={clientId})");
            return null;
        }
    }

    /// <summary>
    /// Cancels an unused ticket and refunds its sale.
    ///
    /// The ticket state flips to Canceled first, and <see cref="ComboTicket.cancel"/> refuses a
    /// ticket that has already been used - that guard is what keeps a cancel and a seat start
    /// from racing. The refund then reverses the original sale's ledger.
    /// </summary>
    public static async Task<ComboResult> cancelAsync(ComboTicket ticket, string? note = null)
    {
        if (!Global.isDbReady) return ComboResult.fail(ComboFailReason.DbError);

        // Fail fast while the member's cached session still holds the ticket. The DB recheck
        // below still owns correctness.
        if (isAttached(ticket))
            return ComboResult.fail(ComboFailReason.InUse);

        Ledger? sale = null;
        ComboTicket fresh;
        try
        {
            fresh = await wCollectionBase2<ComboTicket>.getById(ticket._id);
            if (fresh == null) return ComboResult.fail(ComboFailReason.NotFound);

            // Re-read state at this moment so a concurrent seat start can't race past us.
            if (fresh.getState() != ComboTicketState.Active || !fresh.isUnused())
                return ComboResult.fail(ComboFailReason.NotCancelable);

            // A ticket that came in by exchange is not cancelled on its own.
            if (fresh.isExchangedIn())
                return ComboResult.fail(ComboFailReason.NotCancelable);

            if (fresh.isPaid())
                sale = await wCollectionBase2<Ledger>.getById(fresh._ledgerId);
        }
        catch (Exception x)
        {
            wLogger.log(x, $"[Combo] Failed to load a ticket for cancellation. (_id={ticket._id})");
            return ComboResult.fail(ComboFailReason.DbError);
        }

        DateTime nowUtc = DateTime.UtcNow;
        ComboTicket? canceled;
        try
        {
            canceled = await ComboTicket.cancel(fresh._id, null, nowUtc);
        }
        catch (Exception x)
        {
            wLogger.log(x, $"[Combo] Failed to cancel a ticket. (_id={fresh._id})");
            return ComboResult.fail(ComboFailReason.DbError);
        }

        if (canceled == null)
        {
            // The ticket changed between the read above and here. Leave it to the seat flow.
            return ComboResult.fail(ComboFailReason.NotCancelable);
        }

        // The seat binding and cancel live on different documents, so the bind may have won the
        // race between our first guard and this point. Refund only after a fresh session read
        // proves the binding is gone; otherwise restore the ticket and leave the refund untouched
        // so the seat usage and the refund can never both happen.
        if (await isAttachedInDbAsync(fresh))
        {
            await revertCancelAsync(fresh);
            return ComboResult.fail(ComboFailReason.InUse);
        }

        bool isBundleNotCanceled = !await cancelBundleOrderAsync(fresh);

        // Refresh the member's combo view so the seat list drops the ticket.
        await SessionService.refreshComboAsync(fresh._accountId, null);

        string? loginId;

        // An unpaid ticket has no sale to reverse.
        if (sale == null)
        {
            loginId = await getLoginIdAsync(fresh._accountId);
            SystemLog.write(SystemLogAction.ComboCanceled, loginId,
                new Dictionary<string, string> { ["combo"] = fresh.comboName },
                new Dictionary<string, long> { ["amount"] = 0 },
                null, fresh._accountId, SystemLogRef.ComboTicket, fresh._id,
                null, AutoNotes.of(AutoNote.ComboUnpaidTicket));

            wLogger.log($"[Combo] Canceled an unpaid ticket. (_id={fresh._id})");
            return new ComboResult { isOk = true, ticket = canceled, isBundleNotCanceled = isBundleNotCanceled };
        }

        var cancelNotes = AutoNotes.of(AutoNote.ComboCancel, fresh.comboName);
        var refund = await Wallet.cancelComboSaleAsync(fresh._accountId, sale, note, cancelNotes);

        if (!refund.isOk)
        {
            // Ticket is canceled but money wasn't returned. Return ComboResult so the counter can
            // surface a warning.
            wLogger.log($"[Combo] Canceled the ticket but failed to refund. Check the ledger. (_id={fresh._id}, reason={refund.reason})");
            return new ComboResult
            {
                reason = ComboFailReason.NotRefunded,
                ticket = canceled,
                isBundleNotCanceled = isBundleNotCanceled
            };
        }

        try
        {
            await wCollectionBase2<ComboTicket>.updateOneById(fresh._id, false,
                wCollectionBase2<ComboTicket>.U.Set(i => i._cancelLedgerId, refund.ledgerId));
        }
        catch (Exception x)
        {
            wLogger.log(x, $"[Combo] Failed to link the cancel ledger. (_id={fresh._id}, ledgerId={refund.ledgerId})");
        }

        loginId = await getLoginIdAsync(fresh._accountId);
        SystemLog.write(SystemLogAction.ComboCanceled, loginId,
            new Dictionary<string, string> { ["combo"] = fresh.comboName },
            new Dictionary<string, long> { ["amount"] = sale.getAmount() },
            null, fresh._accountId, SystemLogRef.ComboTicket, fresh._id,
            note, cancelNotes);

        wLogger.log($"[Combo] Canceled. (_id={fresh._id}, combo={fresh.comboName}, amount={sale.getAmount()})");
        return new ComboResult { isOk = true, ticket = canceled, ledgerId = refund.ledgerId, isBundleNotCanceled = isBundleNotCanceled };
    }

    /// <summary>
    /// Cancels the ticket's open bundle order along with the combo. True when there is nothing
    /// left to cancel or the cancel went through.
    /// </summary>
    private static async Task<bool> cancelBundleOrderAsync(ComboTicket ticket)
    {
        if (ticket.products.Count == 0) return true;

        try
        {
            var order = await ProductOrder.getByComboTicketId(ticket._id);
            if (order == null || !order.isOpen()) return true;

            var canceled = await ProductOrderService.cancelByCounterAsync(order,
                Lanrenor.ProductOrderCancelReason.ComboCanceled, null,
                AutoNotes.of(AutoNote.ComboCancel, ticket.comboName));

            if (!canceled.isOk)
                wLogger.log($"[Combo] Failed to cancel the bundle order with the combo. (ticketId={ticket._id}, orderId={order._id}, reason={canceled.walletReason})");

            return canceled.isOk;
        }
        catch (Exception x)
        {
            wLogger.log(x, $"[Combo] Failed to cancel the bundle order with the combo. (ticketId={ticket._id})");
            return false;
        }
    }

    /// <summary>
    /// Whether the member's cached session currently holds the ticket.
    /// </summary>
    public static bool isAttached(ComboTicket ticket)
    {
        if (string.IsNullOrEmpty(ticket._id)) return false;

        return string.Equals(SessionCache.getByAccountId(ticket._accountId)?._comboTicketId,
                             ticket._id, StringComparison.Ordinal);
    }

    // A failed read counts as attached, so no refund happens on doubt.
    private static async Task<bool> isAttachedInDbAsync(ComboTicket ticket)
    {
        var cached = SessionCache.getByAccountId(ticket._accountId);
        if (cached == null) return false;

        try
        {
            var session = await wCollectionBase2<Session>.getById(cached._id);
            return string.Equals(session?._comboTicketId, ticket._id, StringComparison.Ordinal);
        }
        catch (Exception x)
        {
            wLogger.log(x, $"[Combo] Failed to recheck the session before a cancellation. (ticketId={ticket._id})");
            return true;
        }
    }

    private static async Task revertCancelAsync(ComboTicket ticket)
    {
        try
        {
            await wCollectionBase2<ComboTicket>.updateOneById(ticket._id, false,
                wCollectionBase2<ComboTicket>.U.Set(i => i.state, (int)ComboTicketState.Active)
                    .Unset(i => i.canceledAtUtc));
            wLogger.log($"[Combo] Reverted a cancellation; the ticket was attached meanwhile. (_id={ticket._id})");
        }
        catch (Exception x)
        {
            wLogger.log(x, $"[Combo] Failed to revert a cancellation of an attached ticket. Check this session. (_id={ticket._id})");
        }
    }

    /// <summary>
    /// The bundle order of a ticket. Null when the ticket has no bundle, no order exists, or the
    /// read fails.
    /// </summary>
    public static async Task<ProductOrder?> getBundleOrderAsync(ComboTicket ticket)
    {
        if (ticket.products.Count == 0) return null;

        try
        {
            return await ProductOrder.getByComboTicketId(ticket._id);
        }
        catch (Exception x)
        {
            wLogger.log(x, $"[Combo] Failed to read the bundle order. (ticketId={ticket._id})");
            return null;
        }
    }

    private static async Task<string?> getLoginIdAsync(string accountId)
    {
        if (string.IsNullOrEmpty(accountId)) return null;
        try
        {
            var account = await wCollectionBase2<ClientAccount>.getById(accountId);
            return account?.loginId;
        }
        catch (Exception x)
        {
            wLogger.log(x, $"[Combo] Failed to read a login id for the system log. (accountId={accountId})");
            return null;
        }
    }

    // ========== Usage ==========

    /// <summary>
    /// Best ticket for the member at this seat, right now. Never applies usage.
    /// </summary>
    public static async Task<ComboResolution> resolveAsync(string accountId, string? seatGroupId,
        long seatRate, DateTime atUtc, string? preferTicketId = null)
    {
        List<ComboTicket> candidates;
        try
        {
            candidates = await ComboTicket.getUsableList(accountId, atUtc);
        }
        catch (Exception x)
        {
            wLogger.log(x, $"[Combo] Failed to load tickets. (accountId={accountId})");
            candidates = [];
        }

        // A deliberate pick ("start in seat") must win a rate tie instead of the first listed.
        if (!string.IsNullOrEmpty(preferTicketId))
        {
            int i = candidates.FindIndex(t => t._id == preferTicketId);
            if (i > 0)
            {
                var preferred = candidates[i];
                candidates.RemoveAt(i);
                candidates.Insert(0, preferred);
            }
        }

        return ComboResolver.resolve(candidates, seatGroupId, seatRate, atUtc);
    }

    /// <summary>
    /// Accumulates usage into the ticket. A Duration ticket loses minutes, a Window ticket only
    /// attributes the spend.
    /// </summary>
    public static async Task<bool> applyUsageAsync(string? _ticketId, Lanrenor.ComboType type,
        long minutes, string _sessionId, DateTime endUtc)
    {
        if (string.IsNullOrEmpty(_ticketId)) return true;
        if (minutes <= 0) return true;

        // Key the usage by the session and its run's end, not by when this request fired, so a
        // repeated request for the same run is recognised as already applied.
        string key = $"{_sessionId}:{toEpochMs(endUtc)}";

        bool isDuration = type == Lanrenor.ComboType.Duration;

        try
        {
            ComboTicket? applied = await ComboTicket.applyUsage(_ticketId, minutes, isDuration, key, endUtc);
            if (applied != null)
            {
                wLogger.log($"[Combo] Applied usage. (_id={_ticketId}, minutes={minutes}, remain={applied.remainMinutes})");
                return true;
            }

            // Already applied is fine. Anything else (a race, or the ticket is gone) needs a look.
            ComboTicket? ticket = await wCollectionBase2<ComboTicket>.getById(_ticketId);

            if (ticket == null)
            {
                wLogger.log($"[Combo] The ticket is gone. Nothing to apply. (_id={_ticketId})");
                return true;
            }

            if (ticket.lastAppliedKey == key)
                return true;

            wLogger.log($"[Combo] Failed to apply usage for an unknown reason. (_id={_ticketId}, key={key})");
            return false;
        }
        catch (Exception x)
        {
            wLogger.log(x, $"[Combo] Failed to apply usage. (_id={_ticketId}, minutes={minutes})");
            return false;
        }
    }

    // ========== Exchange ==========

    /// <summary>
    /// Exchanges the seat's combo for a different one and moves to <paramref name="toClientId"/>.
    /// </summary>
    public static async Task<ComboExchangeResult> exchangeAsync(Session session, ComboExchangeQuote confirmed,
        string toClientId, Lanrenor.PayMethod method, string? note)
    {
        if (!Global.isDbReady) return ComboExchangeResult.fail(ComboExchangeFail.DbError);

        if (string.IsNullOrEmpty(session._id))
            return ComboExchangeResult.fail(ComboExchangeFail.NotInUse);

        // Two running exchanges for one session would quote against the same remain and could
        // both pass.
        if (!_exchangingSessions.TryAdd(session._id, 0))
        {
            wLogger.log($"[Combo] An exchange for the same session is already in progress. (loginId={session.loginId})");
            return ComboExchangeResult.fail(ComboExchangeFail.InProgress);
        }
        try
        {
            return await exchangeCoreAsync(session, confirmed, toClientId, method, note);
        }
        finally
        {
            _exchangingSessions.TryRemove(session._id, out _);
        }
    }

    private static async Task<ComboExchangeResult> exchangeCoreAsync(Session session,
        ComboExchangeQuote confirmed, string toClientId, Lanrenor.PayMethod method, string? note)
    {
        string _oldTicketId = confirmed.basis.ticket._id;
        string accountId = session._accountId;

        // The caller's session handle may be stale. Re-read the cached session so the ticket id
        // cannot have changed since the quote.
        var cached = SessionCache.getByAccountId(accountId);
        if (cached == null
         || cached._id != session._id
         || cached.isStaff()
         || cached.getState() != Lanrenor.SessionState.Active
         || cached._comboTicketId != _oldTicketId)
        {
            return ComboExchangeResult.fail(ComboExchangeFail.NotInUse);
        }
        session = cached;

        string? blockKey = StaffSeatMove.getBlockReasonKey(session);
        if (blockKey != null)
            return new ComboExchangeResult { reason = ComboExchangeFail.Blocked, blockKey = blockKey };

        if (session.segments.Count >= 20)
            return ComboExchangeResult.fail(ComboExchangeFail.TooManySegments);

        // Validate the landing seat before any ticket state moves.
        if (string.Equals(session._clientId, toClientId, StringComparison.OrdinalIgnoreCase)
         || !StaffSeatMove.isTargetIdle(toClientId))
            return ComboExchangeResult.fail(ComboExchangeFail.TargetNotIdle);

        ComboTicket? oldTicket;
        Combo? newCombo;
        long? targetRate;
        string? targetSeatGroupId;
        try
        {
            oldTicket = await wCollectionBase2<ComboTicket>.getById(_oldTicketId);
            newCombo = await wCollectionBase2<Combo>.getById(confirmed.newCombo._id);
            targetRate = await SessionService.loadSeatRateAsync(accountId, toClientId);
            targetSeatGroupId = await loadSeatGroupIdAsync(toClientId);
        }
        catch (Exception x)
        {
            wLogger.log(x, $"[Combo] Failed to load data for an exchange. (loginId={session.loginId})");
            return ComboExchangeResult.fail(ComboExchangeFail.DbError);
        }

        if (oldTicket == null
         || oldTicket.getState() != ComboTicketState.Active
         || !oldTicket.isPaid()
         || !string.Equals(oldTicket._accountId, accountId, StringComparison.Ordinal))
        {
            return ComboExchangeResult.fail(ComboExchangeFail.Conflict);
        }

        if (targetRate == null)
            return ComboExchangeResult.fail(ComboExchangeFail.DbError);
        if (targetRate <= 0)
            return ComboExchangeResult.fail(ComboExchangeFail.FeeNotConfigured);  // the landing seat has no rate to price the exchange with

        DateTime atUtc = DateTime.UtcNow;

        if (newCombo == null || newCombo._id == oldTicket._comboId
         || !newCombo.isSellableAt(atUtc))
            return ComboExchangeResult.fail(ComboExchangeFail.NotAttachable);

        var basis = ComboExchangeQuote.computeBasis(session, oldTicket, atUtc);
        if (basis == null)
            return ComboExchangeResult.fail(ComboExchangeFail.NotExchangeable);

        var quote = ComboExchangeQuote.build(basis, newCombo, targetSeatGroupId,
                                             targetRate.Value, confirmed.mode, atUtc);
        if (quote == null)
            return ComboExchangeResult.fail(ComboExchangeFail.NotAttachable);

        // What was shown must be what is charged. Any drift (the seat rate, the remain,
        // a price edit between the two requests) makes the member confirm again.
        if (quote.diff != confirmed.diff)
        {
            wLogger.log($"[Combo] The exchange amount changed since it was confirmed. (loginId={session.loginId}, confirmed={confirmed.diff}, now={quote.diff})");
            return new ComboExchangeResult { reason = ComboExchangeFail.AmountChanged, quote = quote };
        }

        if (quote.diff > 0)
        {
            if (!Lanrenor.PayMethods.isSelectable(method, true))
                return ComboExchangeResult.fail(ComboExchangeFail.DbError);

            // Check the wallet before any ticket state moves.
            if (method == Lanrenor.PayMethod.Wallet)
            {
                var room = await Wallet.checkSpendRoomAsync(accountId, quote.diff);
                if (room != WalletFailReason.None)
                    return ComboExchangeResult.fail(toExchangeFail(room));
            }
        }

        var newTicket = buildExchangeTicket(oldTicket, quote, atUtc);
        try
        {
            await wCollectionBase2<ComboTicket>.insert(newTicket);
        }
        catch (Exception x)
        {
            wLogger.log(x, $"[Combo] Failed to create an exchange ticket. (loginId={session.loginId}, combo={newCombo.name})");
            return ComboExchangeResult.fail(ComboExchangeFail.DbError);
        }

        ComboTicket? exchanged;
        try
        {
            exchanged = await ComboTicket.markExchanged(oldTicket._id, newTicket._id, atUtc);
        }
        catch (Exception x)
        {
            wLogger.log(x, $"[Combo] Failed to mark a ticket as exchanged. (_id={oldTicket._id})");

            await deleteUnpaidTicketAsync(newTicket._id);
            return ComboExchangeResult.fail(ComboExchangeFail.DbError);
        }

        if (exchanged == null)
        {
            await deleteUnpaidTicketAsync(newTicket._id);
            return ComboExchangeResult.fail(ComboExchangeFail.Conflict);
        }

        var notes = AutoNotes.of(AutoNote.ComboExchange, oldTicket.comboName, newCombo.name);
        WalletResult? payment = null;
        if (quote.diff > 0)
        {
            payment = method == Lanrenor.PayMethod.Wallet
                ? await Wallet.applyAsync(accountId, LedgerType.ComboExchange, Lanrenor.PayMethod.Wallet,
                                          -quote.diff, 0, note, oldTicket._ledgerId, null, null, false, notes)
                : await Wallet.recordSaleAsync(accountId, LedgerType.ComboExchange, method,
                                               quote.diff, note, oldTicket._ledgerId, notes);
        }
        else if (quote.diff < 0)
        {
            payment = await Wallet.applyAsync(accountId, LedgerType.ComboExchange, Lanrenor.PayMethod.Wallet,
                                              -quote.diff, 0, note, oldTicket._ledgerId, null, null, false, notes);
        }

        if (payment != null && !payment.isOk)
        {
            await revertExchangeAsync(oldTicket, newTicket);
            wLogger.log($"[Combo] Rejected an exchange. (loginId={session.loginId}, diff={quote.diff}, reason={payment.reason})");
            return ComboExchangeResult.fail(toExchangeFail(payment.reason));
        }

        string? ledgerId = payment?.ledgerId;
        bool isTicketNotLinked = false;

        try
        {
            await ComboTicket.markPaid(newTicket._id, ledgerId ?? oldTicket._ledgerId);
            newTicket._ledgerId = ledgerId ?? oldTicket._ledgerId;
        }
        catch (Exception x)
        {
            // The money is settled; a paid ledger no ticket references can't be told apart from
            // a real sale in reports. Log it distinctly.
            wLogger.log(x, $"[Combo] Exchanged but failed to activate the new ticket. (_id={newTicket._id}, ledgerId={ledgerId})");
            isTicketNotLinked = true;
        }

        string fromSeat = session.getSeatLabel();
        string toSeat = Session.buildSeatLabel(Prirafen.getClient(toClientId)?.number ?? 0,
                                               Prirafen.getClient(toClientId)?.name);

        var extraInt = new Dictionary<string, int>();
        if (quote.diff > 0) extraInt["method"] = (int)method;
        if (quote.isDurationTarget) extraInt["mode"] = (int)quote.mode;

        // The values and minutes ride along so the row can be re-derived later.
        SystemLog.write(SystemLogAction.ComboExchanged, session.loginId,
            new Dictionary<string, string>
            {
                ["fromCombo"] = oldTicket.comboName,
                ["toCombo"] = newCombo.name,
                ["fromSeat"] = fromSeat,
                ["toSeat"] = toSeat
            },
            new Dictionary<string, long>
            {
                ["amount"] = quote.diff,
                ["oldValue"] = basis.value,
                ["newValue"] = quote.newValue,
                ["oldRemain"] = basis.remainMinutes,
                ["oldTotal"] = basis.totalMinutes,
                ["newRemain"] = quote.newRemainMinutes,
                ["newTotal"] = quote.newTotalMinutes,
            },
            extraInt, accountId, SystemLogRef.ComboTicket, newTicket._id, note, notes);

        wLogger.log($"[Combo] Exchanged. (loginId={session.loginId}, {oldTicket.comboName}({basis.remainMinutes}/{basis.totalMinutes}m, {basis.value}) "
            + $"→ {newCombo.name}({quote.newRemainMinutes}/{quote.newTotalMinutes}m, {quote.newValue}), diff={quote.diff}, "
            + $"method={(quote.diff > 0 ? method.ToString() : "-")}, mode={quote.mode}, from={fromSeat}, to={toSeat}, ticketId={newTicket._id})");

        // Re-check the live cache before moving: a seat reassigned since the guards above, or a
        // landing seat taken meanwhile, must not be moved.
        Lanrenor.SessionStartResult moveResult = Lanrenor.SessionStartResult.AlreadyInUse;
        {
            var live = SessionCache.getByClientId(session._clientId);
            bool isLiveInUse = live?._id == session._id
                            && session.getState() == Lanrenor.SessionState.Active
                            && StaffSeatMove.isTargetIdle(toClientId);

            if (isLiveInUse)
                (moveResult, _) = await SessionService.moveSeatAsync(
                    session, toClientId, atUtc, false, newTicket._id, false);
        }

        if (moveResult == Lanrenor.SessionStartResult.Ok)
        {
            // Point the session at the new ticket if the move did not already do so.
            if (session._comboTicketId != newTicket._id && !isTicketNotLinked)
                await SessionService.refreshComboAsync(accountId, newTicket._id);
        }
        else
        {
            wLogger.log($"[Combo] Exchanged but failed to move. (loginId={session.loginId}, to={toSeat}, result={moveResult})");

            // The session stays on its seat but must carry the new ticket.
            await SessionService.replaceComboAsync(session, atUtc, oldTicket._id, newTicket._id);
        }

        return new ComboExchangeResult
        {
            isOk = true,
            quote = quote,
            ticket = newTicket,
            ledgerId = ledgerId,
            isTicketNotLinked = isTicketNotLinked,
            isMoved = moveResult == Lanrenor.SessionStartResult.Ok,
            moveResult = moveResult,
            isComboAttached = session._comboTicketId == newTicket._id,
        };
    }

    private static ComboTicket buildExchangeTicket(ComboTicket from, ComboExchangeQuote quote, DateTime atUtc)
    {
        var combo = quote.newCombo;
        var ticket = buildTicket(from._accountId, combo, atUtc, ticketId: null, isSelfService: false,
                                 bundleLines: []);
        ticket._exchangedFromTicketId = from._id;

        if (combo.getType() == Lanrenor.ComboType.Duration)
        {
            ticket.remainMinutes = quote.newRemainMinutes;
            // A prorated exchange keeps the old ticket's later expiry.
            if (quote.mode == ComboExchangeMode.Prorated && from.validUntilUtc > ticket.validUntilUtc)
            {
                ticket.validUntilUtc = from.validUntilUtc;
                ticket.usableUntilUtc = ComboTicket.computeUsableUntilUtc(combo.fromMinute, combo.toMinute, from.validUntilUtc);
            }
        }
        else
        {
            // A time window is valid for one day and usable until the quoted end.
            ticket.validUntilUtc = getValidUntilUtc(atUtc, 1, combo);
            ticket.usableUntilUtc = quote.newEndUtc;
        }

        return ticket;
    }

    private static async Task revertExchangeAsync(ComboTicket oldTicket, ComboTicket newTicket)
    {
        try
        {
            var t = await ComboTicket.revertExchanged(oldTicket._id, newTicket._id);
            if (t == null)
            {
                wLogger.log($"[Combo] Nothing to revert for an exchange. Check this ticket. (_id={oldTicket._id}, to={newTicket._id})");
            }
        }
        catch (Exception x)
        {
            wLogger.log(x, $"[Combo] Failed to revert an exchange. Check this ticket. (_id={oldTicket._id}, to={newTicket._id})");
        }

        await deleteUnpaidTicketAsync(newTicket._id);
    }

    private static ComboExchangeFail toExchangeFail(WalletFailReason reason)
    {
        return reason switch
        {
            WalletFailReason.Insufficient => ComboExchangeFail.Insufficient,
            WalletFailReason.NoRoom => ComboExchangeFail.NoRoom,
            WalletFailReason.InUse => ComboExchangeFail.NoRoom,
            _ => ComboExchangeFail.DbError,
        };
    }
}
