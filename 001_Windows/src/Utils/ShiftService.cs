using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Lanrenor;
using BelvoVex.Models;
using norveRio;

namespace BelvoVex.Utils
{
    /// <summary>
    /// Counter shift. One counter unit is shared by all staff, so the counter drawer stays
    /// with whoever is on duty. Touching the counter while someone else is on duty hands
    /// the shift over.
    /// </summary>
    public static class ShiftService
    {
        /// <summary>
        /// Call right after a keyboard sign-in settles. Opens a shift when none is open.
        /// </summary>
        /// <returns>
        /// The account already on duty when it is someone else. Null when the sign-in may settle.
        /// </returns>
        public static async Task<string?> admitAsync(Account account)
        {
            if (Permission.isAdmin(account))
            {
                return null;
            }

            Shift? open = await Shift.getOpenAsync();
            if (open == null)
            {
                await Shift.openAsync(account._id, DateTime.UtcNow);
                wLogger.log("[Shift] Started a shift. (id=" + account._id + ")");
                return null;
            }

            return open._counterAccountId == account._id
                ? null
                : open._counterAccountId;
        }

        /// <summary>
        /// Closes the open shift with its totals, if there is one, and opens a shift for the next account.
        /// </summary>
        public static async Task handOverAsync(Shift? open, Account next, DateTime nowUtc, RevenueTotals totals)
        {
            if (open != null)
            {
                long cash = totals.getAmount(PayMethod.Cash);
                long card = totals.getAmount(PayMethod.Card);
                long bank = totals.getAmount(PayMethod.Bank);

                bool closed = await Shift.closeAsync(open._id, nowUtc, next._id, Global.currentAccount?._id, cash, card, bank, totals.total);

                if (closed)
                {
                    SystemLog.write(
                        SystemLogAction.ShiftHandover,
                        next._id,
                        new Dictionary<string, string> { ["from"] = open._counterAccountId },
                        new Dictionary<string, long>
                        {
                            ["cash"] = cash,
                            ["card"] = card,
                            ["bank"] = bank,
                            ["total"] = totals.total
                        });
                }

                wLogger.log($"[Shift] Handed over. (from={open._counterAccountId}, to={next._id}, " +
                    $"by={Global.currentAccount?._id}, closed={closed})");
            }

            await Shift.openAsync(next._id, nowUtc);
            wLogger.log("[Shift] Started a shift. (id=" + next._id + ")");
        }

        /// <summary>
        /// Cash, card and bank totals of one shift.
        /// </summary>
        public static Task<RevenueTotals> getTotalsAsync(Shift shift, DateTime toUtc)
        {
            return Revenue.getBetweenAsync(shift.startDate, toUtc);
        }

        /// <summary>
        /// Applies the shift's stock changes in order, removing each one that is done.
        /// Changes to deleted products are dropped. Returns the change that failed and its result,
        /// or null when all were applied.
        /// </summary>
        public static async Task<(ShiftStockEdit edit, InventoryResult result)?> applyStockEditsAsync(List<ShiftStockEdit> edits)
        {
            int count = 0;

            while (edits.Count > 0)
            {
                ShiftStockEdit edit = edits[0];
                InventoryResult result = await InventoryService.applyAsync(edit.type, edit._productId, edit.value, edit.note);

                if (result.reason == InventoryFailReason.ProductNotFound)
                {
                    wLogger.log($"[Shift] Dropped a stock edit for a deleted product. (productId={edit._productId}, type={edit.type})");
                    edits.RemoveAt(0);
                    continue;
                }

                if (!result.isOk)
                {
                    wLogger.log($"[Shift] Failed to apply a stock edit at handover. (productId={edit._productId}, " +
                        $"type={edit.type}, value={edit.value}, reason={result.reason}, applied={count})");
                    return (edit, result);
                }

                edits.RemoveAt(0);
                count++;
            }

            if (count > 0)
            {
                wLogger.log($"[Shift] Applied stock edits at handover. (count={count})");
            }

            return null;
        }

        /// <summary>
        /// Display name of the account that owns a shift. The id when it cannot be resolved.
        /// </summary>
        public static async Task<string> getOwnerNameAsync(Shift shift)
        {
            Account? account = await Account.getById(shift._counterAccountId);
            return account?.getDisplayName() ?? shift._counterAccountId;
        }
    }
}
