using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using LanrenorDbSetup;

// Log 와 Console 은 프로세스 하나에 하나다. 동사를 부르는 테스트끼리 섞이지 않게 한다.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanrenorDbSetup.Tests;

/// <summary>DB 없이 도는 동사들: prepare, writeconfig, inspect, probe, genpw, --version, --help.</summary>
public sealed class VerbTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "lanrenor-dbsetup-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(root))
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void prepareWritesFoldersConfigAndKeepsTheKeyfile()
    {
        Assert.Equal(Program.exitArgs, Program.Main(["prepare"]));
        Assert.Equal(Program.exitOk, Program.Main(["prepare", "--root", root, "--port", "27123", "--replset", "rsT", "--cache-gb", "0.5"]));

        Assert.True(Directory.Exists(Path.Combine(root, "data")));
        Assert.True(File.Exists(Path.Combine(root, "log", Log.fileName)));
        var config = File.ReadAllText(Path.Combine(root, "mongod.cfg"));
        Assert.Contains("port: 27123", config);
        Assert.Contains("replSetName: 'rsT'", config);
        Assert.Contains("cacheSizeGB: 0.5", config);
        Assert.Contains($"keyFile: '{Path.Combine(root, "keyfile")}'", config);
        Assert.Contains("authorization: enabled", config);

        var key = File.ReadAllText(Path.Combine(root, "keyfile"));
        Assert.Equal(Program.exitOk, Program.Main(["prepare", "--root", root]));
        Assert.Equal(key, File.ReadAllText(Path.Combine(root, "keyfile")));
    }

    [Fact]
    public void writeconfigReplacesOnlyTheDbBlockAndNeedsForce()
    {
        Directory.CreateDirectory(root);
        var json = Path.Combine(root, "BelvoVex.json");
        var original = """{ "language": "vi-vn", "counterId": "C1", "backup": { "hour": 3 }, "db": { "authId": "old" }, }""";
        File.WriteAllText(json, original);

        string[] arguments = ["writeconfig", "--json", json, "--host", "localhost", "--port", "27018", "--user", "admin", "--password", "p@ss word", "--language", "ko-kr"];
        Assert.Equal(Program.exitOk, Program.Main(arguments));
        Assert.Equal(original, File.ReadAllText(json));

        Assert.Equal(Program.exitOk, Program.Main([.. arguments, "--force"]));
        var written = JsonNode.Parse(File.ReadAllText(json))!;
        Assert.Equal("ko-kr", (string?)written["language"]);
        Assert.Equal("C1", (string?)written["counterId"]);
        Assert.Equal(3, (int?)written["backup"]!["hour"]);
        var db = written["db"]!;
        Assert.Equal("localhost", (string?)db["servers"]![0]!["host"]);
        Assert.Equal(27018, (int?)db["servers"]![0]!["port"]);
        Assert.Equal("admin", (string?)db["authDb"]);
        Assert.Equal("rs0", (string?)db["replicaSet"]);

        // 카운터(Global.encDec)와 같은 seed 와 key 로 풀려야 한다.
        using var encDec = new norveRio.wEncDec(20260715, "<SETTINGS_ENCRYPTION_KEY>");
        Assert.Equal("admin", encDec.decryptStr((string)db["authId"]!));
        Assert.Equal("p@ss word", encDec.decryptStr((string)db["authPassword"]!));
        Assert.NotEqual("p@ss word", (string?)db["authPassword"]);
    }

    [Fact]
    public void inspectAnswersByExitCode()
    {
        Directory.CreateDirectory(root);
        var json = Path.Combine(root, "BelvoVex.json");
        Assert.Equal(0, Program.Main(["inspect", "--json", json]));

        File.WriteAllText(json, """{ "db": { "servers": [ { "host": "127.0.0.1", "port": 27017 }, { "host": "localhost", "port": 27018 } ] } }""");
        Assert.Equal(1, Program.Main(["inspect", "--json", json]));

        File.WriteAllText(json, """{ "db": { "servers": [ { "host": "localhost", "port": 27017 }, { "host": "counter-db.example", "port": 27017 } ] } }""");
        Assert.Equal(2, Program.Main(["inspect", "--json", json]));

        File.WriteAllText(json, """{ "db": { "servers": [ { "host": "" } ] } }""");
        Assert.Equal(0, Program.Main(["inspect", "--json", json]));

        File.WriteAllText(json, """{ "db": { "servers": "127.0.0.1" } }""");
        Assert.Equal(3, Program.Main(["inspect", "--json", json]));
    }

    [Fact]
    public void probeTellsAFreePortFromATakenOne()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        Assert.Equal(1, Program.Main(["probe", "--port", port.ToString()]));
        listener.Stop();
        Assert.Equal(0, Program.Main(["probe", "--port", port.ToString()]));
        Assert.Equal(Program.exitArgs, Program.Main(["probe"]));
    }

    [Fact]
    public void genpwPrintsTwentyFourUnambiguousCharacters()
    {
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try
        {
            Assert.Equal(Program.exitOk, Program.Main(["genpw"]));
        }
        finally
        {
            Console.SetOut(console);
        }
        var password = output.ToString().Trim();
        Assert.Equal(24, password.Length);
        Assert.DoesNotContain(password, c => "0Oo1lIi".Contains(c) || !char.IsAsciiLetterOrDigit(c));
    }

    [Fact]
    public void versionAndHelpAnswerOkWithTheirFirstLine()
    {
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try
        {
            Assert.Equal(Program.exitOk, Program.Main(["--version"]));
            Assert.Equal(Program.exitOk, Program.Main(["--help"]));
        }
        finally
        {
            Console.SetOut(console);
        }
        var lines = new StringReader(output.ToString());
        Assert.Equal($"LanrenorDbSetup {typeof(Program).Assembly.GetName().Version} on .NET {Environment.Version}", lines.ReadLine());
        Assert.Equal("LanrenorDbSetup — LANRENOR 카운터 로컬 데이터베이스 준비 도구", lines.ReadLine());
    }
}
