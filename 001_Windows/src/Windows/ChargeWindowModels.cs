/*
 * Plain data records for the charging UI: quick-amount buttons, the target being charged, an
 * original charge that can be refunded, and saved charge presets. ChargeTarget is the only type
 * with logic: two factory methods build it from either a member list item or a client account. All
 * properties are init-only, so each instance is fixed once it is created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace BelvoVex.Windows
{
    public class QuickAmountItem
    {
        public string text { get; init; } = "";
        public long value { get; init; }
    }

    // 카페 금액 충전 대상 정보 (회원 피킹 or 좌석 로그인 계정)
    public class ChargeTarget
    {
        public string _id { get; init; } = "";
        public string displayName { get; init; } = "";
        public string groupName { get; init; } = "";
        /// <summary>
        /// Copies the member item's id, display name and group name straight across, with no null
        /// substitution.
        /// </summary>
        public static ChargeTarget from(BelvoVex.Windows.MemberManagement.MemberItem item)
        {
            return new ChargeTarget {
                _id = item._id,
                displayName = item.displayName,
                groupName = item.groupName,
            };
        }
        /// <summary>
        /// A null account id becomes an empty string. The group name is not read from the account;
        /// it comes from the caller and defaults to empty.
        /// </summary>
        public static ChargeTarget from(BelvoVex.Models.ClientAccount account, string groupName = "")
        {
            return new ChargeTarget {
                _id = account._id ?? "",
                displayName = account.getDisplayName(),
                groupName = groupName,
            };
        }
    }

    // 충전금/보너스 환급 원본 충전 1건
    public class RefundSource
    {
        public string _refLedgerId { get; init; } = "";
        public long refundableAmount { get; init; }
        public Lanrenor.PayMethod originalMethod { get; init; }
        public DateTime recordDate { get; init; }
        public long amount { get; init; }
    }

    // 충전 프리셋
    public class ChargePreset
    {
        public string note { get; init; } = "";
        public long amount { get; init; }
        /// <summary>
        /// This has no initializer, so it stays null unless the creator sets it. The string
        /// properties in these classes default to empty instead.
        /// </summary>
        public System.Collections.Generic.List<BelvoVex.Models.AutoNoteItem> autoNotes { get; init; }
        public Lanrenor.PayMethod method { get; init; }
    }
}
