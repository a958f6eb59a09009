using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;
using BelvoVex.Utils;
using norveRio;

namespace BelvoVex.Models
{
	[BsonIgnoreExtraElements]
	[wCollectionBase2(collectionName = "HardwareChange")]
	public class HardwareChange : wCollectionBase2<HardwareChange>
	{
		[BsonId]
		[BsonRepresentation(BsonType.ObjectId)]
		public string _id { get; set; }

		[BsonRepresentation(BsonType.ObjectId)]
		public string _clientId { get; set; }

		/// 구모델 레코드에는 없음 → 0 (1번 자리)
		public int seatNumber { get; set; } = 0;

		/// PC명 — 보조 식별자. 구모델·미지정 자리는 null
		[BsonIgnoreIfNull]
		public string seatName { get; set; }

		public DateTime detectedAt { get; set; } = DateTime.MinValue;

		public string beforeJson { get; set; }

		public string afterJson { get; set; }

		public string afterHash { get; set; }

		/// 감지 시점 최근 세션 — 추정값 (단정 아님). 감지 시점에 미종료 세션이 없으면 null로 저장된다.
		/// 감지로 새로 시작된 세션은 제외한다.
		[BsonIgnoreIfNull]
		[BsonRepresentation(BsonType.ObjectId)]
		public string _lastSessionId { get; set; }

		/// 카운터와 정확히 일치하는 계정 — 보조 추정. 미터링 중에는 게스트 순환 때문에 거의 항상 null이 정상이다.
		[BsonIgnoreIfNull]
		[BsonRepresentation(BsonType.ObjectId)]
		public string _lastAccountId { get; set; }

		/// 카운터 직원 ID — 식별자 (프로그램 로그인 ID). null = 로그인 전이거나 카운터 미부착
		[BsonIgnoreIfNull]
		public string _lastStaffId { get; set; }

		/// 카운터가 잠금 해제 vs 재부팅 즉시 세션 시작을 구분한 값 — 보조 단서
		[BsonIgnoreIfDefault]
		public bool lastIsUnlock { get; set; } = false;

		/// 가장 최근에 닫힌 세션의 종료 시각 — 변경 추정 완화용 보조 단서. null = 세션 이력 없음
		[BsonIgnoreIfNull]
		public DateTime? lastClosedAtUtc { get; set; }

		/// 확인 완료 시각 — null이 아니면 확인 완료된 항목이다
		[BsonIgnoreIfNull]
		public DateTime? confirmedAt { get; set; }

		/// 확인한 StaffID — 누가 확인했는지 식별용
		[BsonIgnoreIfNull]
		public string _confirmedBy { get; set; }

		public bool isConfirmed() => confirmedAt != null;

		public string getSeatLabel() => Session.buildSeatLabel(seatNumber, seatName);

		/// <summary>
		/// Kept out of storage. It caches the diff computed from beforeJson and afterJson.
		/// </summary>
		[BsonIgnore]
		private List<HardwareDiffEntry> _entries;

		public List<HardwareDiffEntry> getEntries()
		{
			// The diff is computed on first call only. Later edits to beforeJson or afterJson on
			// the same instance are not reflected.
			return _entries ??= HardwareDiff.compute(beforeJson, afterJson);
		}

		/// "변경 건만" — 확인되지 않은 건
		public static FilterDefinition<HardwareChange> openFilter =>
			F.Eq(i => i.confirmedAt, null);

		/// 상단 영구 배너용 — 변경 건만(확인 안 된 것)
		public static async Task<List<HardwareChange>> getOpenList()
			=> await getList(openFilter, S.Descending(i => i.detectedAt), null, 0, 0);

		/// <summary>
		/// A null or empty clientId spans all clients. Any state other than Open or Confirmed adds
		/// no confirmation condition.
		/// </summary>
		public static FilterDefinition<HardwareChange> buildFilter(string clientId, HardwareChangeFilter state)
		{
			FilterDefinition<HardwareChange> filter = F.Empty;
			if (!string.IsNullOrEmpty(clientId))
			{
				filter &= F.Eq(i => i._clientId, clientId);
			}
			if (state == HardwareChangeFilter.Open)
			{
				filter &= openFilter;
			}
			else if (state == HardwareChangeFilter.Confirmed)
			{
				// Unconfirmed records have no confirmedAt field because of BsonIgnoreIfNull. Ne
				// null skips those, while Eq null in openFilter matches both a missing and a null
				// field.
				filter &= F.Ne(i => i.confirmedAt, null);
			}
			return filter;
		}

		/// 이미 확인되지 않은 같은 구성이 있는지 — 반복 저장 방지 확인용
		public static async Task<bool> existsOpen(string clientId, string afterHash)
			=> await exists(F.Eq(i => i._clientId, clientId) & F.Eq(i => i.afterHash, afterHash) & openFilter);

		public static async Task<bool> confirmAsync(string id, string staffId, DateTime nowUtc)
		{
			// openFilter keeps the first confirmation. Returns false when the id is unknown or the
			// item is already confirmed, and leaves the earlier confirmedAt and _confirmedBy as
			// they were.
			UpdateResult res = await updateOne(
				F.Eq(i => i._id, id) & openFilter, false,
				U.Set(i => i.confirmedAt, nowUtc).Set(i => i._confirmedBy, staffId));
			return res.ModifiedCount > 0;
		}

		public static async Task<long> confirmAllAsync(string clientId, string staffId, DateTime nowUtc)
		{
			// With a null or empty clientId, this confirms every open item for all clients.
			// Returns how many records changed.
			UpdateResult res = await updateMany(
				buildFilter(clientId, HardwareChangeFilter.Open), false,
				U.Set(i => i.confirmedAt, nowUtc).Set(i => i._confirmedBy, staffId));
			return res.ModifiedCount;
		}
	}
}
