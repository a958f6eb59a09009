using System.Collections.Generic;
using BelvoVex.Models;

namespace BelvoVex.Utils
{
    /// <summary>
    /// A stock change made during a shift. Applied to the database when the shift is handed over.
    /// </summary>
    public sealed class ShiftStockEdit
    {
        public string _productId { get; init; } = "";
        public string productName { get; init; } = "";
        public InventoryLogType type { get; init; }
        public long value { get; init; }
        public string? note { get; init; }

        /// <summary>
        /// Folds this change into a product's local stock.
        /// </summary>
        public void applyTo(ref long warehouse, ref long display)
        {
            switch (type)
            {
                case InventoryLogType.DisplaySet:
                    warehouse = warehouse + display - value;
                    display = value;
                    break;

                case InventoryLogType.StockTake:
                    warehouse = value;
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Adds a change. When the last change to the same product is of the same kind, it is overwritten.
        /// </summary>
        public static void push(List<ShiftStockEdit> edits, ShiftStockEdit edit)
        {
            int index = edits.FindLastIndex(i => i._productId == edit._productId);

            if (index >= 0 && edits[index].type == edit.type)
            {
                edits[index] = edit;
            }
            else
            {
                edits.Add(edit);
            }
        }

        /// <summary>
        /// What a product's stock would look like if the given changes were applied in order.
        /// </summary>
        public static (long warehouse, long display) simulate(IEnumerable<ShiftStockEdit> edits, string _productId, long warehouse, long display)
        {
            foreach (ShiftStockEdit edit in edits)
            {
                if (edit._productId == _productId)
                {
                    edit.applyTo(ref warehouse, ref display);
                }
            }

            return (warehouse, display);
        }
    }
}
