/*
 * Loads per-language receipt strings from JSON files in the application's Languages folder, and
 * formats text and dates with the matching culture. load keeps only the last successfully loaded
 * language in a lock-guarded static field, so switching languages reads the file again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using norveRio;

namespace BelvoVex.Utils.Printing;

public sealed class ReceiptText
{
    private readonly Dictionary<string, string> _map;

    private static readonly object _lock = new();
    private static ReceiptText? _cached;

    public string code { get; }
    public CultureInfo culture { get; }

    private ReceiptText(string code, Dictionary<string, string> map)
    {
        this.code = code;
        this._map = map;

        // A code that is not a valid culture name falls back to the invariant culture for
        // formatting.
        try { culture = CultureInfo.GetCultureInfo(code); }
        catch { culture = CultureInfo.InvariantCulture; }
    }


    /// <summary>
    /// An empty code means "vi-vn", and a missing file also falls back to "vi-vn". After such a
    /// fallback the cached code is "vi-vn", so later requests for the missing code retry the file.
    /// If both files fail, an uncached empty map makes every key render as itself.
    /// </summary>
    public static ReceiptText load(string code)
    {
        var normalized = string.IsNullOrEmpty(code) ? "vi-vn" : code;
        lock (_lock)
        {
            if (_cached != null && _cached.code == normalized) return _cached;

            var loaded = tryLoad(normalized);
            if (loaded == null && normalized != "vi-vn")
            {
                wLogger.log($"[Printer] Failed to load the receipt language file. Falling back to the default. (code={normalized})");
                loaded = tryLoad("vi-vn");
            }

            if (loaded == null)
            {
                wLogger.log($"[Printer] Failed to load any receipt language file. (code={normalized})");
                return new ReceiptText(normalized, new Dictionary<string, string>());
            }

            _cached = loaded;
            return loaded;
        }
    }


    private static ReceiptText? tryLoad(string code)
    {
        var filePath = Path.Combine(wCommon.baseDirectory, "Languages", $"{code}.json");
        return wJson.deserializeFile<Dictionary<string, string>>(out var map, filePath) && map != null
            ? new ReceiptText(code, map)
            : null;
    }


    /// <summary>
    /// A missing key returns the key itself, so an absent translation stays visible instead of
    /// throwing.
    /// </summary>
    public string this[string key] => _map.TryGetValue(key, out var value) ? value : key;


    /// <summary>
    /// A format string that does not fit the arguments is logged and returned unformatted.
    /// </summary>
    public string f(string key, params object[] args)
    {
        var format = this[key];
        try { return string.Format(culture, format, args); }
        catch (Exception ex) { wLogger.log(ex, $"[Printer] Bad format string. (key={key})"); return format; }
    }


    /// <summary>
    /// Local values are kept, while Utc and Unspecified values go through ToLocalTime, which treats
    /// Unspecified as UTC. The time is always 24-hour and follows the culture's short date.
    /// </summary>
    public string formatDateTime(DateTime utc)
    {
        var local = utc.Kind == DateTimeKind.Local ? utc : utc.ToLocalTime();
        return local.ToString(culture.DateTimeFormat.ShortDatePattern + " HH:mm", culture);
    }
}
