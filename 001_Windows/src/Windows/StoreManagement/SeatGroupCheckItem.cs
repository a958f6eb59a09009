namespace BelvoVex.Windows.StoreManagement;

/// <summary>지정 그룹 편집 화면에서 선택 대상이 되는 키오스크 그룹</summary>
public class SeatGroupCheckItem
{
    /// <summary>
    /// Only this changes after creation; _id and name are init-only.
    /// </summary>
    public bool isChecked { get; set; }

    public string _id { get; init; } = "";

    public string name { get; init; } = "";
}
