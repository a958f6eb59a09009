using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;
using norveRio;

namespace BelvoVex.Models;

[BsonIgnoreExtraElements]
[wCollectionBase2(collectionName = "Account")]
public class Account : wCollectionBase2<Account>
{
    [BsonId]
    [BsonRepresentation(BsonType.ObjectId)]
    public string _id { get; set; }
}
