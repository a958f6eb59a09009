namespace BelvoVex.Utils;

/// <summary>
/// Formatting rules for the seat hardware report, shared so hardware is displayed the same way everywhere.
/// </summary>
public static class HardwareFormat
{
    /// <summary>Joins parts with a separator, skipping empty ones. Returns null when nothing is left.</summary>
    public static string join(string separator, params string[] parts)
    {
        // Example: join(" ", "Kingston", null, "") gives "Kingston". A null result lets callers
        // fall back with ??.
        string result = string.Join(separator, parts.Where(i => !string.IsNullOrEmpty(i)));

        return result.Length == 0 ? null : result;
    }

    /// <summary>
    /// Human-readable binary size. Integer for under 1 GiB, a single decimal digit (invariant culture) for GiB and above. Returns null for a non-positive
    /// size.
    /// </summary>
    public static string formatBinarySize(long bytes)
    {
        if (bytes <= 0)
        {
            return null;
        }

        // Example: 536870912 gives "512 MB", 1610612736 gives "1.5 GB", and 17179869184 gives "16
        // GB". Rounding means 1073741823 bytes shows as "1024 MB".
        return bytes < 1024L * 1024L * 1024L
             ? (bytes / 1048576.0).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " MB"
             : (bytes / 1024.0 / 1024.0 / 1024.0).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " GB";
    }

    /// <summary>
    /// Human-readable decimal (storage-marketing) size. Integer for under 1 TB, a single decimal digit (invariant culture) for TB and above. Returns null
    /// for a non-positive size.
    /// </summary>
    public static string formatDecimalSize(long bytes)
    {
        if (bytes <= 0)
        {
            return null;
        }

        // Example: 500107862016 gives "500 GB", and 2000000000000 gives "2 TB".
        return bytes < 1_000_000_000_000L
             ? (bytes / 1_000_000_000.0).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " GB"
             : (bytes / 1_000_000_000_000.0).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " TB";
    }
}
