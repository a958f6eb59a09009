using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Driver;

namespace norveRio
{
    /// <summary>
    /// MongoDB 연결 (프로세스 당 하나)
    /// </summary>
    public static class wDB
    {
        static readonly object _lock = new object();
        static MongoClient _client;

        /// <summary>
        /// 컬렉션 특성에 DB 이름이 없을 때 쓰는 DB
        /// </summary>
        public static string defaultDatabaseName { get; private set; }

        /// <summary>
        /// 서버 목록("host:port")으로 연결을 만든다. replicaSet 이 null 이면 넘기지 않고, authId 가 비어 있으면 인증하지 않는다.
        /// </summary>
        public static void initialize(IEnumerable<string> servers, string replicaSet, ReadPreference readPreference, string authDb, string authId, string authPassword, string dbName)
        {
            MongoClientSettings settings = new MongoClientSettings
            {
                Servers = servers.Select(MongoServerAddress.Parse).ToArray(),
            };

            if (!string.IsNullOrEmpty(replicaSet))
                settings.ReplicaSetName = replicaSet;
            if (readPreference != null)
                settings.ReadPreference = readPreference;
            if (!string.IsNullOrEmpty(authId))
                settings.Credential = MongoCredential.CreateCredential(string.IsNullOrEmpty(authDb) ? "admin" : authDb, authId, authPassword ?? "");

            lock (_lock)
            {
                _client?.Dispose();
                _client = new MongoClient(settings);
                defaultDatabaseName = dbName;
            }
        }

        public static void deinitialize()
        {
            lock (_lock)
            {
                _client?.Dispose();
                _client = null;
            }
        }

        public static MongoClient client
        {
            get
            {
                lock (_lock)
                {
                    return _client ?? throw new InvalidOperationException("wDB is not initialized.");
                }
            }
        }

        public static IMongoDatabase getDatabase(string databaseName)
        {
            return client.GetDatabase(databaseName ?? defaultDatabaseName);
        }

        /// <summary>
        /// admin DB 에서 명령을 실행한다.
        /// </summary>
        public static Task<BsonDocument> runCommand(BsonDocument command)
        {
            return getDatabase("admin").RunCommandAsync<BsonDocument>(command);
        }
    }
}
