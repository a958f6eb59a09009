using System;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Driver;

namespace norveRio
{
    public static class wMongo
    {
        /// <summary>
        /// 주어진 설정으로 접속해 ping 한다. 접속·인증에 실패하면 예외를 던진다.
        /// </summary>
        public static async Task checkConnectionAsync(MongoClientSettings mongoClientSettings)
        {
            using (MongoClient client = new MongoClient(mongoClientSettings))
            {
                await client.GetDatabase("admin").RunCommandAsync<BsonDocument>(new BsonDocument("ping", 1));
            }
        }
    }
}
