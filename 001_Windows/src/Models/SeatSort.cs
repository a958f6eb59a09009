/*
 * Lists the eight ways seats can be sorted (by IP, name, number or label, each ascending or
 * descending) and maps each one to a localized display name.
 */
namespace BelvoVex.Models
{
    /* 座位排序方式 */
    public enum SeatSort
    {
        IpAsc,
        IpDesc,
        NameAsc,
        NameDesc,
        NumberAsc,
        NumberDesc,
        LabelAsc,
        LabelDesc
    }

    public static class SeatSorts
    {
        /* 排序样式名（i18n 查表） */
        public static string getName(SeatSort sort)
        {
            // Each value looks up its own resource key. A value outside the eight, such as an int
            // cast to SeatSort, reaches the default and yields an empty string.
            switch (sort)
            {
                case SeatSort.IpAsc: return L.i["Main_SortIpAsc"];
                case SeatSort.IpDesc: return L.i["Main_SortIpDesc"];
                case SeatSort.NameAsc: return L.i["Main_SortNameAsc"];
                case SeatSort.NameDesc: return L.i["Main_SortNameDesc"];
                case SeatSort.NumberAsc: return L.i["Main_SortNumberAsc"];
                case SeatSort.NumberDesc: return L.i["Main_SortNumberDesc"];
                case SeatSort.LabelAsc: return L.i["Main_SortLabelAsc"];
                case SeatSort.LabelDesc: return L.i["Main_SortLabelDesc"];
                default: return "";
            }
        }
    }
}
