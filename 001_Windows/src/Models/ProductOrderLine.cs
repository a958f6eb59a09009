/*
 * Models the product lines embedded in an order and checks their layout. Each main line is
 * followed by its side-dish lines, and each side line's sideOf holds that main line's index.
 * isValid walks the list once, keeping the latest main line and the set of side products in its
 * section. getPerUnit and format read the same layout to give per-portion side quantities and a
 * one-line summary.
 */
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Bson;

namespace BelvoVex.Models
{
    /* 订单内嵌的一行商品（不是独立集合，不继承 wCollectionBase2）。
     * 主商品行：sideOf == null；配菜行：sideOf = 所属主行在列表中的下标（0起始）。 */
    [BsonIgnoreExtraElements]
    public class ProductOrderLine
    {
        /* 商品编号 */
        [BsonRepresentation(MongoDB.Bson.BsonType.ObjectId)] public string _productId { get; set; }
        /* 商品名称快照 */
        public string name { get; set; } = "";
        /* 品类名快照（可选） */
        [BsonIgnoreIfDefault] public string unitName { get; set; }
        /* 售价快照 */
        public long unitPrice { get; set; }
        /* 数量
         * 主商品：1～99
         * 配菜  ：至少 1、必须为所属主商品数量的整数倍（倍数最多 99） */
        public int quantity { get; set; }
        /* 配菜所属主商品在当前订单商品列表中的下标；主商品行为 null */
        [BsonIgnoreIfNull] public int? sideOf { get; set; }

        /* 小计（单价 × 数量） */
        public long getSubtotal()
        {
            // The product is computed as long, so unitPrice 1200 with quantity 3 gives 3600
            // without int overflow.
            return unitPrice * quantity;
        }

        /* 是否配菜行 */
        public bool isSide()
        {
            return sideOf.HasValue;
        }
    }

    /* 订单内嵌商品行的约束与查询。
     * 配菜紧跟其所属主行；配菜到下一个主行（或末尾）为止。
     * 约束：行数 1～255；主商品 1～20 行；每区段配菜商品不重复且最多 10 种。 */
    public static class ProductOrderLines
    {
        /* 主商品行数 */
        public static int countMain(System.Collections.Generic.IReadOnlyList<ProductOrderLine> lines)
        {
            int count = 0;
            foreach (ProductOrderLine line in lines) if (!line.isSide()) count++;
            return count;
        }

        /* 行列表形状与数量约束（保存前整行一遍过） */
        public static bool isValid(System.Collections.Generic.IReadOnlyList<ProductOrderLine> lines)
        {
            if (lines.Count == 0 || lines.Count > 255) return false;
            int mainCount = 0;
            // -1 means no main line has been seen yet, so a side line at the start of the list
            // fails the check below.
            int currentMain = -1;
            var group = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            for (int i = 0; i < lines.Count; i++)
            {
                ProductOrderLine line = lines[i];
                if (!line.isSide())
                {
                    if (line.quantity < 1 || line.quantity > 99) return false;
                    mainCount++;
                    currentMain = i;
                    // Clearing at each main line limits the duplicate check to one section, so the
                    // same side product may appear under different main lines.
                    group.Clear();
                    continue;
                }
                // A side line must point at the nearest preceding main line, not at any earlier
                // main line.
                if (currentMain < 0 || line.sideOf != currentMain) return false;
                ProductOrderLine main = lines[currentMain];
                // main.quantity is at least 1 here, so the modulo cannot divide by zero. With a
                // main quantity of 2, side quantity 6 passes (3 per unit) and 5 fails.
                if (line.quantity < 1 || line.quantity % main.quantity != 0) return false;
                if (line.quantity / main.quantity > 99) return false;
                if (string.IsNullOrEmpty(line._productId) || !group.Add(line._productId)) return false;
                if (group.Count > 10) return false;
            }
            // The main-line count can only be judged once the whole list has been seen.
            if (mainCount < 1 || mainCount > 20) return false;
            return true;
        }

        /* 配菜的每份数量（数量÷所属主商品数量）；非配菜或下标越界返回 0 */
        public static int getPerUnit(System.Collections.Generic.IReadOnlyList<ProductOrderLine> lines, ProductOrderLine line)
        {
            // Main lines and out-of-range indexes give 0. For a side line of quantity 9 under a
            // main line of quantity 3 the result is 3, and integer division drops any remainder.
            if (line.sideOf is not int idx || idx < 0 || idx >= lines.Count) return 0;
            int mainQty = lines[idx].quantity;
            return mainQty > 0 ? line.quantity / mainQty : 0;
        }

        /* 订单概要文本：「主1 1, 主2 2 (+配1 2, +配2 4), 主3 1」
         * 每个配菜区段写在其主商品之后。 */
        public static string format(System.Collections.Generic.IReadOnlyList<ProductOrderLine> lines)
        {
            var sb = new System.Text.StringBuilder();
            bool inSide = false;
            for (int i = 0; i < lines.Count; i++)
            {
                ProductOrderLine line = lines[i];
                if (line.isSide())
                {
                    // The first side line of a section opens the parenthesis and later ones are
                    // joined with a comma. For example, main B 2 with sides C 2 and D 4 yields "B
                    // 2 (+C 2, +D 4)".
                    sb.Append(inSide ? ", +" : " (+");
                    sb.Append(line.name).Append(' ').Append(line.quantity);
                    inSide = true;
                    continue;
                }
                // A main line closes any open side section before its own separator is written.
                if (inSide) sb.Append(')');
                inSide = false;
                if (i > 0) sb.Append(", ");
                sb.Append(line.name).Append(' ').Append(line.quantity);
            }
            // Closes a side section that the last line left open.
            if (inSide) sb.Append(')');
            return sb.ToString();
        }
    }
}
