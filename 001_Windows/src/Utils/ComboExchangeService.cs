using BelvoVex.Models;
using Lanrenor;
using norveRio;

namespace BelvoVex.Utils;

/// <summary>
/// Time-ticket exchange basis: the time value paid, the ticket's total and unused
/// time, and the exact exchange value.
/// </summary>
public sealed class ComboExchangeBasis
{
    /// <summary>
    /// Has to be set in the initializer. null! only quiets the nullable warning.
    /// </summary>
    public ComboTicket ticket { get; init; } = null!;
    /// <summary>Actual time-value denominator for the exchange fraction.</summary>
    public long timePrice { get; init; }
    /// <summary>Time packages on the ticket (denominator for min-1).</summary>
    public long totalMinutes { get; init; }
    /// <summary>Unused time packages on the ticket.</summary>
    public long remainMinutes { get; init; }
    public decimal valueExact { get; init; }
    /// <summary>
    /// Rounded on every read. valueExact keeps the unrounded amount for further arithmetic.
    /// </summary>
    public long value => ComboExchangeQuote.roundVnd(valueExact);
}
