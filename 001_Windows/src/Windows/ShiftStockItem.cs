/*
 * Holds one product row for the shift stock view: preformatted text for opening, movement and
 * current quantities, the numeric current warehouse and display counts, the source Product, and a
 * pending flag. Every property is init-only, so a row is fixed once it is built.
 */
using BelvoVex.Models;

namespace BelvoVex.Windows
{
    public class ShiftStockItem
    {
        public string _id { get; init; } = "";
        public string name { get; init; } = "";
        public string categoryText { get; init; } = "";
        public bool isActive { get; init; }
        public string openingWarehouseText { get; init; } = "";
        public string openingDisplayText { get; init; } = "";
        public string receiveText { get; init; } = "";
        public string returnText { get; init; } = "";
        public string saleText { get; init; } = "";
        public string saleCancelText { get; init; } = "";
        public string giftText { get; init; } = "";
        public string giftCancelText { get; init; } = "";
        public string comboText { get; init; } = "";
        public string comboCancelText { get; init; } = "";
        public string currentWarehouseText { get; init; } = "";
        public string currentDisplayText { get; init; } = "";
        public long currentWarehouse { get; init; }
        public long currentDisplay { get; init; }
        public Product source { get; init; } = new Product();
        public bool isPending { get; init; }
        /// <summary>
        /// Unlike the other strings, this one has no initializer and is null unless set.
        /// </summary>
        public string beforeText { get; init; }
    }
}
