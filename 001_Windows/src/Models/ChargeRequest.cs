using Lanrenor;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;
using System.Text.RegularExpressions;
using norveRio;

namespace BelvoVex.Models
{
    // 좌석에서 올라온 충전/콤보 구매 요청
    [BsonIgnoreExtraElements]
    [wCollectionBase2(collectionName = "ChargeRequest")]
    public class ChargeRequest : wCollectionBase2<ChargeRequest>
    {
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        public string _id { get; set; }

        // 요청한 회원
        [BsonRepresentation(BsonType.ObjectId)]
        public string _accountId { get; set; }

        // 요청한 좌석
        public string _clientId { get; set; }

        // 요청 시점 스냅샷
        [BsonIgnoreIfNull]
        public string loginId { get; set; }
        public int seatNumber { get; set; }
        [BsonIgnoreIfNull]
        public string seatName { get; set; }

        // ChargeRequestKind
        public int kind { get; set; }

        // 요청 금액
        public long amount { get; set; }

        // 실제 충전된 금액 (승인 시)
        [BsonIgnoreIfDefault]
        public long chargedAmount { get; set; }

        // 결제 수단 (PayMethod)
        public int method { get; set; }

        // Combo일 때만
        [BsonIgnoreIfNull]
        [BsonRepresentation(BsonType.ObjectId)]
        public string _comboId { get; set; }
        [BsonIgnoreIfNull]
        public string comboName { get; set; }

        // ChargeRequestState
        public int state { get; set; } = (int)ChargeRequestState.Pending;

        public DateTime requestedAt { get; set; }

        // 처리 중으로 잡은 시각
        [BsonIgnoreIfNull]
        public DateTime? claimedAt { get; set; }

        // 승인/거절/만료/취소 시각
        [BsonIgnoreIfNull]
        public DateTime? resolvedAt { get; set; }

        // 처리한 직원 (Account._id)
        [BsonIgnoreIfNull]
        public string _counterAccountId { get; set; }

        // 승인으로 만든 원장 행
        [BsonIgnoreIfNull]
        public string _ledgerId { get; set; }

        public ChargeRequestKind getKind()
        {
            return (ChargeRequestKind)kind;
        }

        public bool isCombo()
        {
            return getKind() == ChargeRequestKind.Combo;
        }

        public bool isOpen()
        {
            return ChargeRequestStates.isOpen((ChargeRequestState)state);
        }

        public string getSeatLabel()
        {
            return Session.buildSeatLabel(seatNumber, seatName);
        }

        public static string getKindName(ChargeRequestKind kind)
        {
            return kind == ChargeRequestKind.Combo ? L.i["ChargeReq_KindCombo"] : L.i["ChargeReq_KindCharge"];
        }

        public static string getStateName(int state)
        {
            return ChargeRequestStates.getName((ChargeRequestState)state);
        }

        // 미처리(대기중, 처리중)
        public static FilterDefinition<ChargeRequest> openFilter => F.In(i => i.state, new[] { (int)ChargeRequestState.Pending, (int)ChargeRequestState.Approving });

        public static Task<List<ChargeRequest>> getOpenList()
        {
            return getList(openFilter, S.Ascending(i => i.requestedAt));
        }

        // 회원의 최근 요청: anchorUtc 이후 요청과 미처리 요청, 최근 순 limit개
        public static Task<List<ChargeRequest>> getRecent(string _accountId, DateTime anchorUtc, int limit)
        {
            return getList(F.Eq(i => i._accountId, _accountId) & (F.Gte(i => i.requestedAt, anchorUtc) | openFilter),
                S.Descending(i => i.requestedAt), null, 0, limit);
        }

        // 좌석 + loginId 키워드 + 날짜 범위(요청일, 로컬 날짜 단위) + 상태 집합
        public static FilterDefinition<ChargeRequest> buildFilter(string _clientId, string loginId, DateTime? fromDate, DateTime? toDate, IEnumerable<int> states)
        {
            List<FilterDefinition<ChargeRequest>> filters = new List<FilterDefinition<ChargeRequest>>();
            if (!string.IsNullOrEmpty(_clientId))
                filters.Add(F.Eq(i => i._clientId, _clientId));
            if (!string.IsNullOrEmpty(loginId))
                filters.Add(F.Regex(i => i.loginId, new BsonRegularExpression(Regex.Escape(loginId), "i")));
            if (fromDate.HasValue)
                filters.Add(F.Gte(i => i.requestedAt, fromDate.Value.Date.ToUniversalTime()));
            if (toDate.HasValue)
                filters.Add(F.Lt(i => i.requestedAt, toDate.Value.Date.AddDays(1).ToUniversalTime()));
            if (states != null)
                filters.Add(F.In(i => i.state, states));
            return filters.Count == 0 ? F.Empty : F.And(filters);
        }
    }
}

namespace Lanrenor
{
    // 충전 요청 처리 종류 (좌석 → 카운터)
    public enum ChargeRequestMode : byte
    {
        List,
        Ensure,
        Cancel,
    }

    // 충전 요청 종류 (ChargeRequest.kind)
    public enum ChargeRequestKind : byte
    {
        Charge,
        Combo,
    }

    // 충전 요청 처리 결과 (카운터 → 좌석)
    public enum ChargeRequestResult : byte
    {
        Ok,
        InvalidRequest,
        Forbidden,
        NotSellable,
        Throttled,
        AlreadyDone,
        NotActivated,
        Insufficient,
        NoRoomWhileInUse,
        NotCancelable,
        DbError,
    }
}
