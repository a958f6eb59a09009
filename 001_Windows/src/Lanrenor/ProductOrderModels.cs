/*
 * Gives product-order states, order kinds, cancel reasons and message senders their display names,
 * plus a few classification helpers. Every name comes from Localize.t with a resource key and a
 * Korean default. An unmatched value gets an empty string instead of an exception. The open test
 * on order states and the counter-kind list both work on the enums' numeric values, so they follow
 * how those enums are numbered.
 */
using System.ComponentModel.DataAnnotations;

namespace Lanrenor
{
    /// <summary>
    /// isOpen treats every state whose byte value is below Delivered as open. Pending, Claiming and
    /// Preparing count as open only because they are numbered lower, and any state added below
    /// Delivered would count as open too.
    /// </summary>
    public static class ProductOrderStates
    {
        /// <summary>미완료 여부(대기중 ~ 준비중)</summary>
        public static bool isOpen(ProductOrderState state) => (byte)state < (byte)ProductOrderState.Delivered;

        /// <summary>목록 표시용 상태명</summary>
        public static string getName(ProductOrderState state)
        {
            switch (state)
            {
                case ProductOrderState.Pending: return Localize.t("State_OrderPending", "대기중");
                case ProductOrderState.Claiming: return Localize.t("State_OrderClaiming", "처리중");
                case ProductOrderState.Preparing: return Localize.t("State_OrderPreparing", "준비중");
                case ProductOrderState.Delivered: return Localize.t("State_OrderDelivered", "전달완료");
                case ProductOrderState.Canceled: return Localize.t("State_OrderCanceled", "취소됨");
            }
            return "";
        }
    }

    /// <summary>
    /// isGift is true for both CounterGift and ComboGift, while isComboGift is true only for
    /// ComboGift, so every combo item is also a gift. counterKinds holds the byte values of the
    /// three counter kinds widened to int, for comparing against stored numeric kinds; SeatOrder is
    /// the one listed kind left out.
    /// </summary>
    public static class ProductOrderKinds
    {
        /// <summary>주문 종류 표시명</summary>
        public static string getName(ProductOrderKind kind)
        {
            switch (kind)
            {
                case ProductOrderKind.SeatOrder: return Localize.t("Order_KindSeat", "좌석 주문");
                case ProductOrderKind.CounterSale: return Localize.t("Order_KindCounterSale", "카운터 판매");
                case ProductOrderKind.CounterGift: return Localize.t("Order_KindGift", "증정");
                case ProductOrderKind.ComboGift: return Localize.t("Order_KindComboGift", "콤보 포함");
            }
            // An unknown kind gets an empty label, so callers showing it see a blank cell rather
            // than an error.
            return "";
        }

        /// <summary>증정 여부(증정, 콤보 포함)</summary>
        public static bool isGift(ProductOrderKind kind) => kind == ProductOrderKind.CounterGift || kind == ProductOrderKind.ComboGift;

        /// <summary>콤보 구성 품목 건인지 여부</summary>
        public static bool isComboGift(ProductOrderKind kind) => kind == ProductOrderKind.ComboGift;

        /// <summary>카운터에서 생긴 주문 종류(카운터 판매, 증정, 콤보 포함)</summary>
        public static readonly int[] counterKinds = { (byte)ProductOrderKind.CounterSale, (byte)ProductOrderKind.CounterGift, (byte)ProductOrderKind.ComboGift };
    }

    /// <summary>
    /// Each cancel reason maps to one localized label. ComboCanceled sits beside reasons chosen by
    /// staff in the same list.
    /// </summary>
    public static class ProductOrderCancelReasons
    {
        /// <summary>취소 사유 표시명</summary>
        public static string getName(ProductOrderCancelReason reason)
        {
            switch (reason)
            {
                case ProductOrderCancelReason.OrderMistake: return Localize.t("Order_CancelReasonOrderMistake", "주문 실수");
                case ProductOrderCancelReason.LateCancel: return Localize.t("Order_CancelReasonLateCancel", "지연 취소");
                case ProductOrderCancelReason.SaleMistake: return Localize.t("Order_CancelReasonSaleMistake", "판매 실수");
                case ProductOrderCancelReason.ComboCanceled: return Localize.t("Order_CancelReasonComboCanceled", "콤보 취소");
                case ProductOrderCancelReason.Other: return Localize.t("Order_CancelReasonOther", "기타");
            }
            return "";
        }
    }

    /// <summary>
    /// Only Member and Counter have labels, and any other sender shows as blank.
    /// </summary>
    public static class MessageSenders
    {
        /// <summary>카운터 메시지 발신자 표시 이름(손님 / 카운터)</summary>
        public static string getName(MessageSender sender)
        {
            switch (sender)
            {
                case MessageSender.Member: return Localize.t("Message_SenderMember", "손님");
                case MessageSender.Counter: return Localize.t("Message_SenderCounter", "카운터");
            }
            return "";
        }
    }
}
