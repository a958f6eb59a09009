/*
 * Defines the value objects that inventory operations return. InventoryResult holds either a
 * success with the warehouse and display quantities after the change, or a failure reason whose
 * display text comes from the L.i indexer by key. InventoryAudit compares inventory log sums with
 * the stored quantities.
 */
namespace BelvoVex.Utils;

/// <summary>
/// 입고·진열 조작의 ok/fail 결과. 호출자는 reason으로 원인을 구분하고 getMessage로 표시 문구를 얻는다.
/// </summary>
public class InventoryResult {
    public bool isOk { get; init; }
    public InventoryFailReason reason { get; init; }
    public long warehouseAfter { get; init; }
    public long displayAfter { get; init; }

    /// <summary>
    /// The reason field keeps its default value here, so callers should test isOk rather than
    /// reason to detect success.
    /// </summary>
    public static InventoryResult ok(long warehouseAfter, long displayAfter)
        => new InventoryResult { isOk = true, warehouseAfter = warehouseAfter, displayAfter = displayAfter };

    /// <summary>
    /// isOk stays false, and both quantities stay zero, so the quantities are only meaningful when
    /// isOk is true.
    /// </summary>
    public static InventoryResult fail(InventoryFailReason reason)
        => new InventoryResult { reason = reason };

    public string getMessage() {
        switch(reason) {
            case InventoryFailReason.ProductNotFound: return L.i["Inventory_FailProductNotFound"];
            case InventoryFailReason.NoUnitsPerBox: return L.i["Inventory_FailNoUnitsPerBox"];
            case InventoryFailReason.InvalidValue: return L.i["Inventory_FailInvalidValue"];
            case InventoryFailReason.Insufficient: return L.i["Inventory_FailInsufficient"];
            case InventoryFailReason.Overflow: return L.i["Inventory_FailOverflow"];
            case InventoryFailReason.DbError: return L.i["Inventory_FailDbError"];
            // Any reason not listed yields an empty string instead of throwing.
            default: return "";
        }
    }
}

/// <summary>재고 로그 합계와 창고·진열 수량의 정합 정보.</summary>
public class InventoryAudit {
    public string _productId { get; init; }
    public int logCount { get; init; }
    public long logWarehouseSum { get; init; }
    public long logDisplaySum { get; init; }
    public long warehouseQty { get; init; }
    public long displayQty { get; init; }

    /// <summary>
    /// Both pairs must match and logCount is ignored. For example, warehouse sums of 10 and 10 with
    /// display values of 5 and 4 give false.
    /// </summary>
    public bool isSumMatched() {
        return logWarehouseSum == warehouseQty && logDisplaySum == displayQty;
    }
}
