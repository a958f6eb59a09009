namespace BelvoVex.Windows.StoreLog;

/// <summary>
/// Row model of the system log grid.
/// </summary>
public class SystemLogItem
{
    /// <summary>The displayed sequence number.</summary>
    public string orderText      { get; init; } = "";
    /// <summary>The displayed date string.</summary>
    public string dateText       { get; init; } = "";
    /// <summary>The displayed severity name.</summary>
    public string typeText       { get; init; } = "";
    /// <summary>The severity background brush color string.</summary>
    public string typeBackground { get; init; } = "#EEF1F5";
    /// <summary>The severity foreground brush color string.</summary>
    public string typeForeground { get; init; } = "#5A6B82";
    /// <summary>The content text.</summary>
    public string contentText    { get; init; } = "";
    /// <summary>The content brush color string.</summary>
    public string contentForeground { get; init; } = "#1C2B4A";
    /// <summary>The staff name.</summary>
    public string staffText      { get; init; } = "-";
}
