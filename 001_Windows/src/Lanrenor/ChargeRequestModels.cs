/*
 * Gives ChargeRequestState values an open-or-closed test and display names, each from Localize.t
 * with a resource key and a Korean default.
 */
namespace Lanrenor
{
    /// <summary>
    /// isOpen compares raw byte values, so any state numerically below Approved counts as open;
    /// this depends on the enum's declared order.
    /// </summary>
    public static class ChargeRequestStates
    {
        /// <summary>미처리(대기중, 처리중) 여부</summary>
        public static bool isOpen(ChargeRequestState state) => (byte)state < (byte)ChargeRequestState.Approved;

        /// <summary>화면 표시용 상태 이름</summary>
        public static string getName(ChargeRequestState state)
        {
            switch (state)
            {
                case ChargeRequestState.Pending: return Localize.t("State_ChargePending", "대기중");
                case ChargeRequestState.Approving: return Localize.t("State_ChargeApproving", "처리중");
                case ChargeRequestState.Approved: return Localize.t("State_ChargeApproved", "승인됨");
                case ChargeRequestState.Rejected: return Localize.t("State_ChargeRejected", "거절됨");
                case ChargeRequestState.Expired: return Localize.t("State_ChargeExpired", "만료됨");
                case ChargeRequestState.Canceled: return Localize.t("State_ChargeCanceled", "취소됨");
            }
            // Values not matched above, such as a number cast into the enum, get an empty name.
            return "";
        }
    }
}
