using System.Windows;
using Lanrenor;
using BelvoVex.Controls;
using BelvoVex.Models;

namespace BelvoVex.Utils;

/// <summary>
/// Builds and formats the concrete order-product lines that back a combo.
/// </summary>
public static class ComboBundle
{
    /// <summary>
    /// Loads the referenced products in one query, keyed by id for lookup.
    /// </summary>
    public static async Task<Dictionary<string, Product>> loadProductsAsync(
        IEnumerable<Combo> combos)
    {
        // Blank ids are left out and duplicates collapse, so each product is fetched once.
        List<string> ids = combos
            .SelectMany(i => i.products)
            .Select(i => i._productId)
            .Where(i => !string.IsNullOrEmpty(i))
            .Distinct()
            .ToList();

        var map = new Dictionary<string, Product>(ids.Count);
        // An empty id list returns early without querying.
        if (ids.Count == 0)
        {
            return map;
        }

        var products = await Product.getList(
            Product.F.In(p => p._id, ids), null, null, 0, 0);
        foreach (Product i in products)
        {
            if (!string.IsNullOrEmpty(i._id))
            {
                map[i._id] = i;
            }
        }

        return map;
    }

    /// <summary>
    /// Turns a combo's current product list into bundle lines using the product
    /// definitions as they are now. A combo product whose product no longer exists
    /// is skipped.
    /// </summary>
    public static async Task<List<ProductOrderLine>> buildLinesAsync(Combo combo)
    {
        var lines = new List<ProductOrderLine>();
        if (combo.products.Count == 0)
        {
            return lines;
        }

        Dictionary<string, Product> products = await loadProductsAsync(new[] { combo });
        Dictionary<string, string> unitNames = await loadUnitNamesAsync();
        foreach (ComboProduct i in combo.products)
        {
            // At most 20 lines are produced. Combo products past that are dropped.
            if (lines.Count >= 20)
            {
                break;
            }

            // Non-positive quantities, blank ids and deleted products are skipped, and they do not
            // count toward the 20-line cap.
            if (i.quantity <= 0 ||
                string.IsNullOrEmpty(i._productId) ||
                !products.TryGetValue(i._productId, out Product? product))
            {
                continue;
            }

            lines.Add(new ProductOrderLine
            {
                _productId = product._id,
                name = product.name,
                unitName = !string.IsNullOrEmpty(product._unitId) &&
                    unitNames.TryGetValue(product._unitId, out string? unitName)
                        ? unitName
                        : null,
                unitPrice = product.getSalePrice(),
                quantity = Math.Min(i.quantity, 99)
            });
        }

        return lines;
    }

    /// <summary>
    /// Unit ids to their names, for the bundle lines' unit labels.
    /// </summary>
    public static async Task<Dictionary<string, string>> loadUnitNamesAsync()
    {
        var map = new Dictionary<string, string>();
        foreach (ProductUnit i in await ProductUnit.getListSorted())
        {
            if (!string.IsNullOrEmpty(i._id))
            {
                map[i._id] = i.name;
            }
        }

        return map;
    }

    /// <summary>
    /// Resolves a combo product to its current product's name if the product still
    /// exists, otherwise its snapshot.
    /// </summary>
    public static string getName(
        ComboProduct item,
        IReadOnlyDictionary<string, Product> products)
    {
        if (string.IsNullOrEmpty(item._productId) ||
            products == null ||
            !products.TryGetValue(item._productId, out Product? product))
        {
            // Falls back to the name snapshot stored on the combo item. This also applies when no
            // product map is given.
            return item.name;
        }

        return product.name;
    }

    /// <summary>
    /// "이름 ×개수" pairs joined with ", ".
    /// </summary>
    public static string format(IEnumerable<(string name, int quantity)> lines)
    {
        // E.g. ("A", 2) and ("B", 1) give "A ×2, B ×1". An empty sequence gives "".
        return string.Join(", ", lines.Select(i => $"{i.name} ×{i.quantity}"));
    }

    public static string format(
        Combo combo,
        IReadOnlyDictionary<string, Product> products)
    {
        return format(combo.products.Select(i => (
            getName(i, products),
            i.quantity)));
    }

    public static string format(IEnumerable<ProductOrderLine> lines)
    {
        return format(lines.Select(i => (i.name, i.quantity)));
    }

    /// <summary>
    /// Compact line for cramped spots: the first combo item, with a "+N more" tail
    /// when there are more.
    /// </summary>
    public static string formatShort(Combo combo, IReadOnlyDictionary<string, Product> products)
    {
        if (combo.products.Count == 0)
        {
            return "";
        }

        // The count passed is the items after the first, e.g. three combo products give the first
        // plus 2.
        string first = $"{getName(combo.products[0], products)} ×{combo.products[0].quantity}";
        return combo.products.Count == 1
            ? first
            : L.i.f("Order_SummaryMoreFormat", first, combo.products.Count - 1);
    }

    /// <summary>
    /// Sum of current <c>getSalePrice() * quantity</c> across combo products, skipping any
    /// whose product document no longer exists.
    /// </summary>
    public static long getListValue(
        IEnumerable<ComboProduct> items,
        IReadOnlyDictionary<string, Product>? products)
    {
        long value = 0;
        foreach (ComboProduct i in items)
        {
            if (!string.IsNullOrEmpty(i._productId) &&
                products != null &&
                products.TryGetValue(i._productId, out Product? product))
            {
                // Products missing from the map add nothing. E.g. a sale price of 5000 at quantity
                // 3 adds 15000.
                value += product.getSalePrice() * i.quantity;
            }
        }

        return value;
    }

    /// <summary>
    /// Alerts when a purchase went through but its bundle order failed.
    /// </summary>
    public static void warnIfFailed(Window? owner, ComboResult result)
    {
        if (!result.isBundleFailed)
        {
            return;
        }

        Alert.info(owner, L.i["ComboSell_BundleFailed"], L.i["ComboSell_CheckNeededTitle"]);
    }

    /// <summary>
    /// Alerts when a ticket was canceled but its bundle order was not.
    /// </summary>
    public static void warnIfBundleNotCanceled(Window? owner, ComboResult result)
    {
        if (!result.isBundleNotCanceled)
        {
            return;
        }

        Alert.info(
            owner,
            L.i["MemberCombo_BundleNotCanceled"],
            L.i["MemberCombo_CheckTitle"]);
    }

    /// <summary>
    /// Cancel confirm text, extended with a warning when the ticket's linked bundle order
    /// was delivered, or a note when it is still open.
    /// </summary>
    public static async Task<string> buildCancelConfirmAsync(ComboTicket ticket, string head)
    {
        string text = L.i.f("MemberCombo_CancelConfirmFormat", head);
        ProductOrder? order = await ComboService.getBundleOrderAsync(ticket);
        // No bundle order, or one without lines, leaves the plain confirm text.
        if (order == null || order.lines.Count == 0)
        {
            return text;
        }

        string contents = format(order.lines);
        // A delivered order's warning goes before the confirm text and an open order's note goes
        // after it. Any other state adds nothing.
        if (order.getState() == ProductOrderState.Delivered)
        {
            return L.i.f("MemberCombo_BundleDeliveredWarnFormat", contents) + "\n\n" + text;
        }

        if (order.isOpen())
        {
            return text + "\n\n" + L.i.f("MemberCombo_BundleOpenNoteFormat", contents);
        }

        return text;
    }
}
