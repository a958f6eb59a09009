/*
 * Maps documents of the MongoDB "Counter" collection to this class, skipping unknown stored fields
 * on read; ids are stored as ObjectId but handled as strings here.
 */
using norveRio;

using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace BelvoVex.Models
{
	[BsonIgnoreExtraElements]
	[wCollectionBase2(collectionName = "Counter")]
	public class CounterLocal : wCollectionBase2<CounterLocal>
	{
		[BsonId]
		[BsonRepresentation(BsonType.ObjectId)]
		public string _id { get; set; }

		[BsonRepresentation(BsonType.ObjectId)]
		public string _storeId { get; set; }

		public string name { get; set; }

		public bool isDisabled { get; set; } = false;

		/// <summary>
		/// A null list is left out of the stored document.
		/// </summary>
		[BsonIgnoreIfDefault]
		public List<long> bindIpSet { get; set; }

		public long revision { get; set; } = 0;

		public string authMac { get; set; }

		public DateTime lastAuthDate { get; set; } = DateTime.MinValue;

		public string leaseToken { get; set; }
	}
}
