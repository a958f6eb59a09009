using Lanrenor;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;
using norveRio;

namespace BelvoVex.Models
{
    [BsonIgnoreExtraElements]
    [wCollectionBase2(collectionName = "ChargeRequest")]
    public class ChargeRequest : wCollectionBase2<ChargeRequest>
    {
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        public string _id { get; set; }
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

    // 충전 요청 종류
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

    // 충전 요청 상태 (ChargeRequest.state). Approved 이전이 미처리
    public enum ChargeRequestState : byte
    {
        Pending,
        Approving,
        Approved,
        Rejected,
        Expired,
        Canceled,
    }

    // 메시지 보낸 쪽 (Message.sender)
    public enum MessageSender : byte
    {
        Member,
        Counter,
    }
}
