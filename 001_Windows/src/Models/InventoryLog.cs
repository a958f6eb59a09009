using norveRio;

using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;
using System.Text.RegularExpressions;

namespace BelvoVex.Models
{
	[BsonIgnoreExtraElements]
	[wCollectionBase2(collectionName = "InventoryLog")]
	public class InventoryLog : wCollectionBase2<InventoryLog>
	{
		public const int maxNoteLength = 200;		// 비고

		/// 수기 변동으로 간주하는 타입 — 미전송/히스토리 조회에 쓴다.
		/// 입력/교체/재고조정 (GUI 액션이 기록하는 값)
		public static readonly int[] manualTypes = [
		(int)InventoryLogType.DisplaySet,
		(int)InventoryLogType.ReceivePiece,
		(int)InventoryLogType.ReceiveBox,
		(int)InventoryLogType.Return,
		(int)InventoryLogType.StockTake
		];

		/// 전체 타입 — 수기 + 자동(판매/선물/콤보 등). 리포트 합산용.
		public static readonly int[] allTypes = [
		(int)InventoryLogType.DisplaySet,
		(int)InventoryLogType.ReceivePiece,
		(int)InventoryLogType.ReceiveBox,
		(int)InventoryLogType.Return,
		(int)InventoryLogType.StockTake,
		(int)InventoryLogType.Sale,
		(int)InventoryLogType.SaleCancel,
		(int)InventoryLogType.Gift,
		(int)InventoryLogType.GiftCancel,
		(int)InventoryLogType.ComboGift,
		(int)InventoryLogType.ComboGiftCancel
		];

		[BsonId]
		[BsonRepresentation(BsonType.ObjectId)]
		public string _id { get; set; }

		[BsonRepresentation(BsonType.ObjectId)]
		public string _storeId { get; set; }

		/// StockLog 문서 _id
		[BsonRepresentation(BsonType.ObjectId)]
		public string _productId { get; set; }

		/// 표시용 상품명 스냅샷 - 원본 변경과 무관하게 유지
		public string productName { get; set; } = "";

		/// InventoryLogType
		public int type { get; set; } = 0;

		/// 화면에 입력한 값 (박스 입력: 박스 수, 낱개 입력: 개수)
		public long inputValue { get; set; } = 0;

		[BsonIgnoreIfDefault]
		public int unitsPerBox { get; set; } = 0;

		[BsonIgnoreIfDefault]
		public long unitCost { get; set; } = 0;

		/// 장부 재고 변동 (+/-)
		[BsonIgnoreIfDefault]
		public long warehouseDelta { get; set; } = 0;

		/// 매장 잔량 변동 (+/-)
		[BsonIgnoreIfDefault]
		public long displayDelta { get; set; } = 0;

		/// 변경 후 장부 재고
		[BsonIgnoreIfDefault]
		public long warehouseAfter { get; set; } = 0;

		/// 변경 후 매장 잔량
		[BsonIgnoreIfDefault]
		public long displayAfter { get; set; } = 0;

		[BsonIgnoreIfDefault]
		public string _counterAccountId { get; set; }

		/// 보조 메모.
		[BsonIgnoreIfDefault]
		public string note { get; set; }

		/// 판매·선물 계열 로그만 해당. 재고조정·입고 로그는 null.
		[BsonIgnoreIfDefault]
		[BsonRepresentation(BsonType.ObjectId)]
		public string _orderId { get; set; }

		public DateTime recordDate { get; set; } = DateTime.MinValue;

		/// 총 변동
		public long getTotalDelta() => warehouseDelta + displayDelta;

		/// 총 잔량
		public long getTotalAfter() => warehouseAfter + displayAfter;

		/// <summary>
		/// Any value outside the known types is shown as "-".
		/// </summary>
		public static string getTypeName(int type)
		{
			return (InventoryLogType)type switch
			{
				InventoryLogType.DisplaySet => L.i["Inventory_TypeDisplaySet"],
				InventoryLogType.ReceivePiece => L.i["Inventory_TypeReceivePiece"],
				InventoryLogType.ReceiveBox => L.i["Inventory_TypeReceiveBox"],
				InventoryLogType.Return => L.i["Inventory_TypeReturn"],
				InventoryLogType.StockTake => L.i["Inventory_TypeStockTake"],
				InventoryLogType.Sale => L.i["Inventory_TypeSale"],
				InventoryLogType.SaleCancel => L.i["Inventory_TypeSaleCancel"],
				InventoryLogType.Gift => L.i["Inventory_TypeGift"],
				InventoryLogType.GiftCancel => L.i["Inventory_TypeGiftCancel"],
				InventoryLogType.ComboGift => L.i["Inventory_TypeComboGift"],
				InventoryLogType.ComboGiftCancel => L.i["Inventory_TypeComboGiftCancel"],
				_ => "-"
			};
		}

		public static FilterDefinition<InventoryLog> buildFilter(string nameKeyword, DateTime? fromDate, DateTime? toDate, IEnumerable<int> types)
		{
			List<FilterDefinition<InventoryLog>> filters = [];

			if (!string.IsNullOrEmpty(nameKeyword))
			{
				// The keyword is escaped so characters such as "+" or "(" match literally. The
				// match is a case-insensitive substring search.
				filters.Add(F.Regex(i => i.productName, new(Regex.Escape(nameKeyword), "i")));
			}
			if (fromDate != null)
			{
				// The start date is cut to midnight, and a date of unspecified kind is treated as
				// local time before converting to UTC.
				filters.Add(F.Gte(i => i.recordDate, fromDate.Value.Date.ToUniversalTime()));
			}
			if (toDate != null)
			{
				// This makes toDate inclusive. A toDate of the 3rd at 15:00 becomes "before the
				// 4th at 00:00" local time.
				filters.Add(F.Lt(i => i.recordDate, toDate.Value.Date.AddDays(1).ToUniversalTime()));
			}
			// Null types means no type condition. An empty collection matches no logs.
			if (types != null)
			{
				filters.Add(F.In(i => i.type, types));
			}

			// With no conditions, every log matches.
			return filters.Count == 0 ? F.Empty : F.And(filters);
		}

		/// 집계 기간 시작 이후 발생한 로그를 (상품, 타입) 단위로 묶어 변동량을 돌려준다.
		///
		/// 재고 현황 보고 전송에서 정확한 판매/선물 수를 구하는 데 쓴다.
		/// StockLog에 남는 lastTransDate만으로는 마지막 거래 이후의 연속된 행위(선물·콤보 등)가
		/// 전부 잡히지 않고, 취소는 덮어씌움이 아닌 별도 로그로 쌓이기 때문
		///
		/// tuple 의 Item1 은 창고, Item2 는 매장 잔량 변동이다
		/// [productId][type] -> (warehouse, display)
		public static async Task<Dictionary<string, Dictionary<int, (long warehouse, long display)>>> getSumsSinceAsync(DateTime sinceUtc)
		{
			Dictionary<string, Dictionary<int, (long, long)>> map = [];

			// Groups logs by (product, type) and sums both deltas. Zero deltas are omitted from
			// stored documents by BsonIgnoreIfDefault, and $sum counts a missing field as nothing,
			// so they still add 0.
			BsonDocument group = new()
			{
		{
			"_id",
			new BsonDocument
			{
				{ "p", "$_productId" },
				{ "t", "$type" }
			}
		},
		{ "warehouseDelta", new BsonDocument("$sum", "$warehouseDelta") },
		{ "displayDelta", new BsonDocument("$sum", "$displayDelta") }
			};

			// The lower bound is inclusive, so a log recorded exactly at sinceUtc is counted.
			List<BsonDocument> docs = await C.Aggregate()
				.Match(F.Gte(i => i.recordDate, sinceUtc))
				.Group(group)
				.ToListAsync();

			foreach (BsonDocument doc in docs)
			{
				BsonDocument key = doc["_id"].AsBsonDocument;
				// Logs without _productId produce a group key where p is missing or null. Both
				// cases are skipped.
				if (!key.TryGetValue("p", out BsonValue productId) || productId.IsBsonNull)
				{
					continue;	// 상품 _id 가 없는 로그
				}
				string productKey = productId.ToString();
				if (!map.TryGetValue(productKey, out Dictionary<int, (long, long)> byType))
				{
					byType = [];
					map[productKey] = byType;
				}
				// $sum may return Int32 or Int64 depending on the summed values, so ToInt64 reads
				// either. Each (product, type) pair occurs once in the grouped output, so nothing
				// is overwritten.
				byType[key["t"].ToInt32()] = (doc["warehouseDelta"].ToInt64(), doc["displayDelta"].ToInt64());
			}

			return map;
		}
	}
}
