/*
 * Plain report rows for ledger aggregates: totals per type and method, dated and
 * per-counter-account variants, product revenue lines, charge amount ranks and refund stats, with
 * small helpers that derive amounts from the stored deltas.
 */
using System;
using MongoDB.Bson.Serialization.Attributes;

namespace BelvoVex.Models
{
    public class LedgerSummary
    {
        public int type { get; set; }
        public int method { get; set; }

        public int count { get; set; }
        public long mainDelta { get; set; }
        public long bonusDelta { get; set; }

        public long amount { get; set; }

        /// <summary>
        /// Falls back to the delta sum only when amount is zero: amount 0, mainDelta 300 and
        /// bonusDelta 50 give 350, while amount 200 returns 200 whatever the deltas are.
        /// </summary>
        public long getAmount()
        {
            if (amount == 0)
            {
                return mainDelta + bonusDelta;
            }
            return amount;
        }

        /// <summary>
        /// Unlike getAmount, this always adds all three values, so amount 200 with deltas 300 and
        /// 50 gives 550.
        /// </summary>
        public long getCashFlow()
        {
            return amount + mainDelta + bonusDelta;
        }
    }

    public class LedgerDatedSummary : LedgerSummary
    {
        public DateTime date { get; set; }
        public string _counterAccountId { get; set; }

        public DateTime firstAt { get; set; }
    }

    public class ProductRevenueLine
    {
        public DateTime date { get; set; }
        public string _counterAccountId { get; set; }
        public int method { get; set; }
        public string _productId { get; set; }
        public bool isSide { get; set; }
        public long lineAmount { get; set; }
        public long ledgerAmount { get; set; }
        public DateTime firstAt { get; set; }
    }

    public class ChargeAmountRank
    {
        public long unitAmount { get; set; }
        public int count { get; set; }
        public long total { get; set; }
    }
    public class LedgerRefundStat
    {
        public int count { get; set; }

        public long mainDelta { get; set; }

        /// <summary>
        /// Negating yields a positive figure, so a mainDelta of -500 is reported as 500.
        /// </summary>
        public long getAmount()
        {
            //mainDelta is currency negative value
            return -mainDelta;
        }
    }
}
