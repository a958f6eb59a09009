using System.Text.Json;
using System.Text.Json.Nodes;
using MongoDB.Bson;
using MongoDB.Driver;

namespace LanrenorDbSetup;

/// <summary>
/// 설치가 끝나 설정 파일이 자리 잡은 **다음에** 부른다. 여기를 통과하지 못하면 설치는 실패다.
///
/// 카운터가 붙는 바로 그 경로로 붙는다. 실제 드라이버로 붙으면:
///  - 인증/권한 문제가 여기서 드러난다.
///  - 쓰기는 WriteConcern.WMajority 로 한다 — 설치 스크립트가 "카운터가 거부하는
///    연결"을 성공으로 보고하는 위험이 없어진다.
///
/// replicaSet 이 비어 있으면 SetName 을 넘기지 않는다 — 카운터도 설정이 비면 넘기지 않는다.
/// </summary>
internal static class Verification
{
    public const string databaseName = "Lanrenor";

    // 실제 컬렉션 대신 표식 이름의 컬렉션에 쓰고, 끝나면 자기가 치운다.
    private const string probeCollection = "_installProbe";

    /// <summary>
    /// null 을 돌려주면 통과이고, 사람이 읽을 이유를 담은 문자열을 돌려주면 실패다.
    /// 예외를 돌려주지 않는 것은 원인(어느 단계에서, 어떤 메시지로)을 호출 쪽 로그에 남기려면
    /// 문자열이 더 단순하기 때문이다.
    /// </summary>
    public static string? check(
        IReadOnlyList<string> hostPorts,
        string replicaSet,
        string authDatabase,
        string user,
        string password)
    {
        if (hostPorts.Count == 0)
        {
            return "No database server is configured.";
        }

        // If no member answers, driver calls give up after about 10 seconds of server selection.
        // That ends up in the TimeoutException branch below.
        var settings = new MongoClientSettings
        {
            Servers = hostPorts.Select(MongoServerAddress.Parse).ToArray(),
            Credential = MongoCredential.CreateCredential(authDatabase, user, password),
            ConnectTimeout = TimeSpan.FromSeconds(3),
            ServerSelectionTimeout = TimeSpan.FromSeconds(10),
            WriteConcern = WriteConcern.WMajority
        };
        if (!string.IsNullOrEmpty(replicaSet))
        {
            // CounterDB 는 SetName 이 비어 있으면 넘기지 않는다. 이 호출도 그 조건을 따른다.
            settings.ReplicaSetName = replicaSet;
        }

        try
        {
            var client = new MongoClient(settings);

            // 1) 인증되지 않은 연결은 어떤 명령이든 거부하므로 이 한 번으로 자격 증명을 판정한다.
            client.GetDatabase("admin").RunCommand(new BsonDocumentCommand<BsonDocument>(new BsonDocument("ping", 1)));

            // 2) 카운터가 실제로 하는 일과 같은 종류의 기록.
            //    위의 ping 만으로는 "PRIMARY 는 있는데 이 계정에 카운터 DB 에 대한 쓰기 권한은 없는"
            //    설정을 놓친다 — 설치는 성공으로 끝나고 카운터만 나중에 죽는다.
            var database = client.GetDatabase(databaseName);
            var collection = database.GetCollection<BsonDocument>(probeCollection);
            var probe = new BsonDocument
            {
                { "_id", "__lanrenor_install_probe" },
                { "at", DateTime.UtcNow }
            };
            // The _id is fixed, so a probe left by an earlier interrupted run would make InsertOne
            // fail on a duplicate key. It is removed first.
            collection.DeleteOne(new BsonDocument("_id", "__lanrenor_install_probe"));
            collection.InsertOne(probe);
            // The second delete and the drop leave neither the document nor the collection in the
            // Lanrenor database.
            collection.DeleteOne(new BsonDocument("_id", "__lanrenor_install_probe"));
            database.DropCollection(probeCollection);
            return null;
        }
        catch (MongoAuthenticationException authProblem)
        {
            // The user and auth database are named to help diagnosis. The password is never
            // included.
            return $"The credentials were rejected. (user={user}, authDb={authDatabase}) {authProblem.Message}";
        }
        catch (TimeoutException timeout)
        {
            // replicaSet 이 이미 잡혀 있는 상태에서 여기로 왔다면 가장 흔한 원인은
            // "서버가 PRIMARY 를 낸 적이 없다"다 — 그 쪽 문구를 따로 붙인다(원인 단계 명시).
            var hint = string.IsNullOrEmpty(replicaSet)
                ? "The server did not answer in time."
                : $"No server reported itself as a member of '{replicaSet}'. "
                  + "Check the replica set name, or that rs.initiate() has run.";
            return $"{hint} ({timeout.Message})";
        }
        catch (MongoCommandException commandProblem)
        {
            return $"A command was refused. (code={commandProblem.Code} {commandProblem.CodeName}) "
                + commandProblem.Message;
        }
        catch (Exception other)
        {
            // Every other failure is also turned into text, so a failed connection or write comes
            // back as a string.
            return $"{other.GetType().Name}: {other.Message}";
        }
    }
}
