using LanrenorDbSetup.Tests;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelvoVex.Tests;

/// <summary>
/// MongoDB 대역(stubs/mongod)을 빈 포트에 띄우고, 카운터가 하듯 Global.settings 의 db 블록을 그쪽으로 돌려
/// Global.initializeDb 로 붙는다. 서비스는 프로그램과 같은 길(norveRio.wDB, wCollectionBase2)로 돈다.
/// </summary>
public sealed class CounterDbFixture : IDisposable
{
    private readonly MongodFixture mongod = new();

    public CounterDbFixture()
    {
        Global.settings.db.servers = [new MongoServerSetting { host = "127.0.0.1", port = mongod.port }];
        Global.settings.db.replicaSet = "";
        Global.settings.db.authId = "";
        Global.settings.db.authPassword = "";
        Global.initializeDb();
        if (!Global.isDbReady)
        {
            throw new InvalidOperationException("BelvoVex could not connect to the mongod stand-in.");
        }
    }

    public void Dispose()
    {
        norveRio.wDB.deinitialize();
        Global.isDbReady = false;
        mongod.Dispose();
    }
}

/// <summary>DB 를 쓰는 테스트는 모두 이 한 모음에서 차례로 돈다 (Global 은 정적이다).</summary>
[CollectionDefinition("CounterDb")]
public sealed class CounterDbCollection : ICollectionFixture<CounterDbFixture>
{
}
