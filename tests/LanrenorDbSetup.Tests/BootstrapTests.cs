using LanrenorDbSetup;

namespace LanrenorDbSetup.Tests;

/// <summary>MongoDB 대역을 상대로 도는 동사들: bootstrap, writeconfig → verify.</summary>
public sealed class BootstrapTests : IDisposable
{
    private const string password = "Tq7wPz3kRm9vXc2hJd4fNb6s";

    private readonly string root = Path.Combine(Path.GetTempPath(), "lanrenor-dbsetup-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(root))
        {
            Directory.Delete(root, true);
        }
    }

    private int bootstrap(int port, params string[] more)
    {
        return Program.Main(["bootstrap", "--root", root, "--port", port.ToString(), "--user", "admin", "--password", password, .. more]);
    }

    [Fact]
    public void bootstrapInitiatesTheSetAndCreatesTheAdminFromPreparesConfig()
    {
        var port = MongodFixture.freePort();
        Assert.Equal(Program.exitOk, Program.Main(["prepare", "--root", root, "--port", port.ToString()]));

        using var mongod = new MongodFixture(port, "--config", Path.Combine(root, "mongod.cfg"));
        Assert.Equal(Program.exitOk, bootstrap(port));
        // 재설치: 셋은 이미 있고 localhost 예외는 닫혔다 — 같은 자격 증명이면 그대로 통과한다.
        Assert.Equal(Program.exitOk, bootstrap(port));
    }

    [Fact]
    public void bootstrapRefusesAnotherSetAndAnAbsentMongod()
    {
        using (var mongod = new MongodFixture("--replSet", "rsOther", "--auth"))
        {
            Assert.Equal(Program.exitOk, bootstrap(mongod.port, "--replset", "rsOther"));
            Assert.Equal(Program.exitOtherReplicaSet, bootstrap(mongod.port));
        }
        Assert.Equal(Program.exitMongodUnreachable, bootstrap(MongodFixture.freePort(), "--timeout", "1"));
    }

    [Fact]
    public void verifyConnectsAsTheWrittenConfigSaysAndRejectsWrongCredentials()
    {
        using var mongod = new MongodFixture("--replSet", "rs0", "--auth");
        Assert.Equal(Program.exitOk, bootstrap(mongod.port));

        var json = Path.Combine(root, "BelvoVex.json");
        string[] writeconfig = ["writeconfig", "--root", root, "--json", json, "--port", mongod.port.ToString(), "--user", "admin"];
        Assert.Equal(Program.exitOk, Program.Main([.. writeconfig, "--password", password]));
        Assert.Equal(Program.exitOk, Program.Main(["verify", "--root", root, "--json", json]));

        Assert.Equal(Program.exitOk, Program.Main([.. writeconfig, "--password", "wrong-" + password, "--force"]));
        Assert.Equal(Program.exitVerify, Program.Main(["verify", "--root", root, "--json", json]));
    }
}
