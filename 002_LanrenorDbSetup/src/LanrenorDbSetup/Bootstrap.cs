using MongoDB.Bson;
using MongoDB.Driver;

namespace LanrenorDbSetup;

/// <summary>
/// 서비스가 뜬 **다음에** 부른다: mongod 대기 → 레플리카셋 초기화 → PRIMARY 대기 → 첫 관리자 계정 → 최종 확인.
///
/// 초기화 전의 mongod 는 레플리카셋 멤버를 모르므로 directConnection 으로 그 한 대에만 붙는다.
/// 계정은 localhost 예외(사용자가 하나도 없을 때 localhost 에서만 열려 있는 창구)로 만든다 —
/// 그래서 --host 는 이 PC 여야 한다.
/// </summary>
internal static class Bootstrap
{
    private static readonly TimeSpan _retryInterval = TimeSpan.FromSeconds(1);

    public static int run(Args args)
    {
        var host = args.get("host") is { Length: > 0 } givenHost ? givenHost : "127.0.0.1";
        var port = args.getIntOr("port", 27017);
        var replicaSet = args.get("replset") is { Length: > 0 } givenSet ? givenSet : "rs0";
        var user = args.require("user");
        var password = args.require("password");
        var timeout = TimeSpan.FromSeconds(args.getIntOr("timeout", 180));
        var hostPort = $"{host}:{port}";

        var client = new MongoClient(new MongoClientSettings
        {
            Server = new MongoServerAddress(host, port),
            DirectConnection = true,
            ConnectTimeout = TimeSpan.FromSeconds(2),
            ServerSelectionTimeout = TimeSpan.FromSeconds(2)
        });
        var admin = client.GetDatabase("admin");

        // 1) mongod 가 응답할 때까지.
        Log.write($"[Bootstrap] Waiting for mongod at {hostPort}. (timeout={timeout.TotalSeconds}s)");
        var reply = waitForHello(admin, timeout, _ => true);
        if (reply == null)
        {
            Log.write($"[Bootstrap] mongod did not answer at {hostPort} in time.");
            return Program.exitMongodUnreachable;
        }

        // 2) 레플리카셋. 이미 같은 이름으로 초기화돼 있으면(재설치) 건너뛴다.
        if (reply.TryGetValue("setName", out var setName))
        {
            if (setName.AsString != replicaSet)
            {
                Log.write($"[Bootstrap] mongod already belongs to another replica set. (found={setName.AsString}, expected={replicaSet})");
                return Program.exitOtherReplicaSet;
            }
            Log.write($"[Bootstrap] The replica set '{replicaSet}' is already initiated.");
        }
        else
        {
            var initiate = new BsonDocument("replSetInitiate", new BsonDocument
            {
                { "_id", replicaSet },
                { "members", new BsonArray { new BsonDocument { { "_id", 0 }, { "host", hostPort } } } }
            });
            try
            {
                admin.RunCommand(new BsonDocumentCommand<BsonDocument>(initiate));
                Log.write($"[Bootstrap] Initiated the replica set '{replicaSet}'. (member={hostPort})");
            }
            catch (MongoCommandException problem) when (problem.CodeName == "AlreadyInitialized")
            {
                // hello 가 setName 을 아직 싣지 않은 사이에 다른 쪽이 초기화를 끝낸 경우.
                var name = waitForHello(admin, timeout, r => r.Contains("setName"))?["setName"].AsString;
                if (name != replicaSet)
                {
                    Log.write($"[Bootstrap] mongod already belongs to another replica set. (found={name}, expected={replicaSet})");
                    return Program.exitOtherReplicaSet;
                }
            }
        }

        // 3) PRIMARY 가 선출될 때까지. 계정 생성은 PRIMARY 에서만 된다.
        if (waitForHello(admin, timeout, r => r.GetValue("isWritablePrimary", false).ToBoolean()) == null)
        {
            Log.write($"[Bootstrap] No PRIMARY was elected in time. (replicaSet={replicaSet})");
            return Program.exitNoPrimary;
        }

        // 4) 첫 관리자 계정.
        var createUser = new BsonDocument
        {
            { "createUser", user },
            { "pwd", password },
            { "roles", new BsonArray { new BsonDocument { { "role", "root" }, { "db", "admin" } } } }
        };
        try
        {
            admin.RunCommand(new BsonDocumentCommand<BsonDocument>(createUser));
            Log.write($"[Bootstrap] Created the admin user '{user}'.");
        }
        catch (Exception problem) when (problem is MongoException or TimeoutException)
        {
            // 재실행이면 첫 계정이 이미 있어 localhost 예외가 닫혀 있다.
            // 같은 자격 증명으로 붙어진다면 그 계정을 그대로 쓴다.
            if (Verification.check([hostPort], replicaSet, "admin", user, password) != null)
            {
                Log.write(problem, $"[Bootstrap] Failed to create the admin user '{user}'.");
                return Program.exitCreateUser;
            }
            Log.write($"[Bootstrap] The admin user '{user}' already exists and accepts these credentials.");
        }

        // 5) 카운터와 똑같은 설정으로 다시 붙어 쓰기까지.
        var failure = Verification.check([hostPort], replicaSet, "admin", user, password);
        if (failure != null)
        {
            Log.write($"[Bootstrap] The final check failed. {failure}");
            return Program.exitVerify;
        }
        Log.write("[Bootstrap] Done. The database is ready for the counter.");
        return Program.exitOk;
    }

    /// <summary>
    /// hello 응답이 조건을 만족할 때까지 되묻는다. 시간 안에 못 얻으면 null.
    /// </summary>
    private static BsonDocument? waitForHello(IMongoDatabase admin, TimeSpan timeout, Func<BsonDocument, bool> isReady)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            try
            {
                var reply = admin.RunCommand(new BsonDocumentCommand<BsonDocument>(new BsonDocument("hello", 1)));
                if (isReady(reply))
                {
                    return reply;
                }
            }
            catch (Exception problem) when (problem is MongoException or TimeoutException)
            {
                // 아직 안 떴거나, 상태 전환(초기화, 선출) 중에 연결이 끊겼다. 다시 묻는다.
            }
            if (DateTime.UtcNow >= deadline)
            {
                return null;
            }
            Thread.Sleep(_retryInterval);
        }
    }
}
