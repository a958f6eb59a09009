namespace BelvoVex.Models
{
    /* 商品销售排行的一行 */
    public class ProductSaleRank
    {
        /* 商品编号 */
        public string _productId { get; set; }
        /* 商品名称 */
        public string name { get; set; } = "";
        /* 销售数量合计 */
        public long quantity { get; set; }
        /* 销售金额合计 */
        public long amount { get; set; }
        /* 最低单价 */
        public long minUnitPrice { get; set; }
        /* 最高单价 */
        public long maxUnitPrice { get; set; }
    }
}
