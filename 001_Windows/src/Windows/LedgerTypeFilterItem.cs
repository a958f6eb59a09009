using BelvoVex.Models;

namespace BelvoVex.Windows
{
    /// <summary>Single row of the result-type filter combo (e.g. "All", type-group names).</summary>
    public class LedgerTypeFilterItem
    {
        /// <summary>Localized name via L.i; takes precedence over ledgerType when both are set.</summary>
        public string? nameKey { get; init; }
        /// <summary>Specific ledger type whose name is shown when nameKey is null.</summary>
        public int? ledgerType { get; init; }
        /// <summary>Ledger types the filter row matches.</summary>
        public int[] types { get; init; }
        /// <summary>Displayed name, resolved by row kind: fixed key or ledger type name.</summary>
        public string name => (nameKey != null) ? L.i[nameKey] :
                              (ledgerType.HasValue == true) ? Ledger.getTypeName(ledgerType.Value) : "";
    }
}
