namespace BelvoVex.Windows.Notification;

// 변경 내역 격자 한 줄
public class HardwareChangeLine
{
    /// <summary>
    /// All properties are init-only, so a line is fixed once created.
    /// </summary>
    public string text { get; init; } = "";    // 변경할 부품의 이름
    public string kindText { get; init; } = ""; // 부품 종류
    public bool isRemoved { get; init; }
    public bool isConfirmed { get; init; }
}
