namespace BelvoVex.Models
{
    /* 订单商品内容概要 */
    public class ProductOrderSummary
    {
        /* 件数 */
        public int count { get; set; }
        /* 商品行数 */
        public long lineCount { get; set; }
        /* 金额 */
        public long amount { get; set; }
        /* 赠送件数 */
        public int giftCount { get; set; }
        /* 赠送金额 */
        public long giftAmount { get; set; }
        /* 组合商品赠送件数 */
        public int comboGiftCount { get; set; }
        /* 组合商品赠送金额 */
        public long comboGiftAmount { get; set; }
    }
}
