/*
 * Plain init-only row pairing a pre-formatted caption and value with a negative flag.
 */
namespace BelvoVex.Windows
{
    /// <summary>Period-balance summary line (totals section).</summary>
    public class LedgerSummaryItem
    {
        public string caption { get; init; } = "";
        public string value { get; init; } = "";
        public bool isNegative { get; init; }
    }
}
