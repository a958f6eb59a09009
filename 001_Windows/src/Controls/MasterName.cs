using System.Windows;
using System.Windows.Controls;

namespace BelvoVex.Controls;

/// <summary>
/// Bộ hàm truy cập dữ liệu của một loại danh mục đơn giản, kèm các khóa chuỗi
/// (<see cref="titleKey"/>, …) dùng để hiển thị trong dialog quản lý.
/// </summary>
public sealed class MasterNameSource {
    /// <summary>Danh sách (id, tên).</summary>
    public Func<Task<List<(string id, string name)>>> getList { get; init; }

    /// <summary>Số bản ghi đang dùng từng id.</summary>
    public Func<Task<Dictionary<string, int>>> getCountMap { get; init; }

    /// <summary>Kiểm tra tên đã tồn tại.</summary>
    public Func<string, string, Task<bool>> existsName { get; init; }

    public Func<string, string, Task> insert { get; init; }

    public Func<string, string, Task> updateName { get; init; }

    /// <summary>Số bản ghi đang tham chiếu đến id.</summary>
    public Func<string, Task<long>> countRefs { get; init; }

    public Func<string, Task> delete { get; init; }

    /// <summary>Lưu thứ tự sắp xếp mới.</summary>
    public Func<IEnumerable<string>, Task> updateSortOrders { get; init; }

    /// <summary>
    /// Keys default to an empty string, so an unset key is never null.
    /// </summary>
    public string titleKey { get; init; } = "";
    public string descriptionKey { get; init; } = "";
    public string emptyTextKey { get; init; } = "";
    public string placeholderKey { get; init; } = "";
    public string countFormatKey { get; init; } = "";
    public string entityNameKey { get; init; } = "";
    public string logCategory { get; init; } = "";
    /// <summary>
    /// This limit is used when a source does not set its own.
    /// </summary>
    public int maxNameLength { get; init; } = 32;
}
