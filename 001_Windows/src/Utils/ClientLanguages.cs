namespace BelvoVex.Utils;

/// <summary>
/// A fixed list of supported UI languages for the client app.
/// </summary>
public static class ClientLanguages
{
    public sealed class Item
    {
        public string code { get; init; } = "";
        public string name { get; init; } = "";
    }

    private static readonly Item[] _items =
    {
        new() { code = "en-us", name = "English (en-us)" },
        new() { code = "ko-kr", name = "한국어 (ko-kr)" },
        new() { code = "ru-ru", name = "Русский (ru-ru)" },
        new() { code = "vi-vn", name = "Tiếng Việt (vi-vn)" },
        new() { code = "zh-cn", name = "简体中文 (zh-cn)" },
        new() { code = "zh-tw", name = "繁體中文 (zh-tw)" },
    };

    public static List<Item> getList()
    {
        // A new list on each call, so callers can reorder or add to it without touching the shared
        // array. The Item objects themselves are shared.
        return _items.ToList();
    }

    public static Item? find(string? code)
    {
        // Exact, case-sensitive match. A null or unknown code gives null, which getName turns into
        // the raw code.
        return _items.FirstOrDefault(i => i.code == code);
    }

    /// <summary>
    /// Display name for a code, falling back to the raw code for unknown ones.
    /// </summary>
    public static string getName(string? code)
    {
        return find(code)?.name ?? code ?? "";
    }
}
