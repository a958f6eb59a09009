/*
 * Defines the values passed between the backup code and its callers. BackupResult classifies an
 * attempt, BackupOutcome carries the result with its details, and BackupProgress carries status
 * text and a percentage.
 */
namespace BelvoVex.Utils
{
    // ============================
    // === Results              ===
    // ============================

    public enum BackupResult
    {
        Success,
        Failed,
        AlreadyRunning,
        Canceled,
    }

    public class BackupOutcome
    {
        public BackupResult result { get; init; }
        /// <summary>
        /// BackupService sets this only on Success, together with bytes. Other results carry
        /// message instead.
        /// </summary>
        public string fileName { get; init; }
        public long bytes { get; init; }
        public TimeSpan elapsed { get; init; }
        public string message { get; init; }
    }

    // ============================
    // === Progress             ===
    // ============================

    public class BackupProgress
    {
        public string text { get; init; } = "";

        /// <summary>
        /// 0 to 100. Zero means indeterminate.
        /// </summary>
        public double value { get; init; }
    }
}
