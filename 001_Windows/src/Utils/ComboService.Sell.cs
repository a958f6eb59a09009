using BelvoVex.Models;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using norveRio;

namespace BelvoVex.Utils;

public static partial class ComboService
{
    /// <summary>
    /// The sale itself: writes the ticket unpaid, takes the payment (wallet or a counter method),
    /// links the ledger row to the ticket, then makes the bundle order and re-resolves a live session's combo.
    /// A refused payment removes the ticket again. A ticket id already paid is reported as done.
    /// </summary>
    private static async Task<ComboResult> sellCoreAsync(string accountId,
                                                         Combo combo,
                                                         Lanrenor.PayMethod method,
                                                         string? note,
                                                         string? ticketId,
                                                         bool isSelfService,
                                                         List<AutoNoteItem>? autoNotes,
                                                         ProductSellTarget? target)
    {
        if (!Global.isDbReady) return ComboResult.fail(ComboFailReason.DbError);
        if (combo == null || string.IsNullOrEmpty(combo._id) || string.IsNullOrEmpty(accountId))
            return ComboResult.fail(ComboFailReason.NotFound);

        DateTime nowUtc = DateTime.UtcNow;
        List<ProductOrderLine> bundleLines;
        string? loginId;
        try
        {
            if (!string.IsNullOrEmpty(ticketId))
            {
                // A retry of a sale that went through is done; an unpaid leftover of a failed try is removed.
                var paidTicket = await getPaidTicketAsync(ticketId, accountId);
                if (paidTicket != null)
                    return ComboResult.alreadyDone(paidTicket);
                var existing = await wCollectionBase2<ComboTicket>.getById(ticketId);
                if (existing != null)
                {
                    if (existing.isPaid() || !string.Equals(existing._accountId, accountId, StringComparison.Ordinal))
                        return ComboResult.fail(ComboFailReason.NotFound);
                    await deleteUnpaidTicketAsync(existing._id);
                }
            }

            var account = await ClientAccount.getById(accountId);
            if (account == null) return ComboResult.fail(ComboFailReason.NotFound);
            loginId = account.loginId;

            bundleLines = await ComboBundle.buildLinesAsync(combo);
            if (bundleLines.Count > 0)
            {
                var shortage = await ProductService.findShortageAsync(bundleLines);
                if (shortage != null)
                {
                    wLogger.log($"[Combo] Refused a sale. A bundle product is short. (combo={combo.name}, product={shortage.name}, blocked={shortage.isOrderBlocked})");
                    return new ComboResult
                    {
                        reason = shortage.isOrderBlocked ? ComboFailReason.OrderBlocked : ComboFailReason.SoldOut,
                        shortageName = shortage.name,
                    };
                }
            }
        }
        catch (Exception x)
        {
            wLogger.log(x, $"[Combo] Failed to load data for a sale. (combo={combo.name}, accountId={accountId})");
            return ComboResult.fail(ComboFailReason.DbError);
        }

        if (!combo.isSellableAt(nowUtc)) return ComboResult.fail(ComboFailReason.NotSellable);
        if (combo.price <= 0) return ComboResult.fail(ComboFailReason.InvalidAmount);

        if (method == Lanrenor.PayMethod.Wallet)
        {
            var room = await Wallet.checkSpendRoomAsync(accountId, combo.price);
            if (room != WalletFailReason.None) return ComboResult.fail(toComboReason(room));
        }

        var ticket = buildTicket(accountId, combo, nowUtc, ticketId, isSelfService, bundleLines);
        try
        {
            await wCollectionBase2<ComboTicket>.insert(ticket);
        }
        catch (MongoWriteException x) when (x.WriteError?.Category == ServerErrorCategory.DuplicateKey)
        {
            return ComboResult.fail(ComboFailReason.InProgress);
        }
        catch (Exception x)
        {
            wLogger.log(x, $"[Combo] Failed to write a ticket. (combo={combo.name}, accountId={accountId})");
            return ComboResult.fail(ComboFailReason.DbError);
        }

        var notes = autoNotes ?? new List<AutoNoteItem>();
        WalletResult paid = method == Lanrenor.PayMethod.Wallet
            ? await Wallet.applyAsync(accountId, LedgerType.ComboSale, Lanrenor.PayMethod.Wallet, -combo.price, 0,
                                      note, ticket._id, null, null, isSelfService, notes)
            : await Wallet.recordSaleAsync(accountId, LedgerType.ComboSale, method, combo.price, note, ticket._id, notes);
        if (!paid.isOk)
        {
            await deleteUnpaidTicketAsync(ticket._id);
            wLogger.log($"[Combo] Rejected a sale. (loginId={loginId}, combo={combo.name}, reason={paid.reason})");
            return ComboResult.fail(toComboReason(paid.reason));
        }

        bool isLinked;
        try
        {
            isLinked = (await ComboTicket.markPaid(ticket._id, paid.ledgerId!)).ModifiedCount > 0;
        }
        catch (Exception x)
        {
            wLogger.log(x, $"[Combo] Paid but failed to link the ledger row to the ticket. Check this ticket. (_id={ticket._id}, ledgerId={paid.ledgerId})");
            isLinked = false;
        }
        if (isLinked) ticket._ledgerId = paid.ledgerId;

        bool isBundleFailed = false;
        if (isLinked && ticket.products.Count > 0)
            isBundleFailed = !(await ProductOrderService.ensureComboGiftAsync(ticket, target, isSelfService)).isOk;

        SystemLog.write(SystemLogAction.ComboSold, loginId,
            new Dictionary<string, string> { ["combo"] = combo.name },
            new Dictionary<string, long> { ["amount"] = combo.price },
            new Dictionary<string, int> { ["method"] = (int)method },
            accountId, SystemLogRef.ComboTicket, ticket._id, note, notes.Count > 0 ? notes : null, isSelfService);

        wLogger.log($"[Combo] Sold. (loginId={loginId}, combo={combo.name}, price={combo.price}, method={method}, linked={isLinked}, bundleFailed={isBundleFailed})");

        if (isLinked)
            await SessionService.refreshComboAsync(accountId, ticket._id);

        return ComboResult.ok(ticket, paid.ledgerId!, !isLinked, isBundleFailed);
    }
}
