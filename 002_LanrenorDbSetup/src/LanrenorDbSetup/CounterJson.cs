using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Unicode;

namespace LanrenorDbSetup;

/// <summary>
/// 카운터(BelvoVex)의 설정 파일 BelvoVex.json 을 다룬다.
///
/// 카운터의 Global.loadSettings/saveSettings 와 같은 규칙을 따른다:
///  - 필드 이름은 BelvoVex.Settings/DbSettings 그대로(db.servers[{host, port}], authDb, authId, authPassword, replicaSet).
///  - authId/authPassword 는 같은 seed 와 key 의 norveRio.wEncDec 로 암호화한다.
///  - 읽을 때는 주석과 끝의 쉼표를 허용한다(norveRio.wJson.deserialize 와 같다).
/// 이 도구는 db 블록과 language 만 만진다. 나머지 필드는 카운터의 것이므로 읽은 그대로 되쓴다.
/// </summary>
internal static class CounterJson
{
    // Global.encDec 와 같은 seed 와 key. 하나라도 다르면 카운터가 계정을 풀지 못한다.
    private const int encryptionSeed = 20260715;
    private const string encryptionKey = "<SETTINGS_ENCRYPTION_KEY>";

    public const int inspectNone = 0;
    public const int inspectLocal = 1;
    public const int inspectRemote = 2;
    public const int inspectUnreadable = 3;

    private static readonly JsonDocumentOptions _readOptions = new()
    {
        AllowTrailingCommas = true,
        CommentHandling = JsonCommentHandling.Skip
    };

    // norveRio.wJson.serialize 와 같은 출력(들여쓰기, 한글 등을 이스케이프하지 않음).
    private static readonly JsonSerializerOptions _writeOptions = new()
    {
        Encoder = JavaScriptEncoder.Create(new TextEncoderSettings(UnicodeRanges.All)),
        WriteIndented = true
    };

    /// <summary>BelvoVex.DbSettings 와 같은 모양·같은 기본값.</summary>
    private sealed class DbBlock
    {
        public List<ServerEntry> servers { get; set; } = [new ServerEntry()];
        public string authDb { get; set; } = "admin";
        public string authId { get; set; } = "admin";
        public string authPassword { get; set; } = "";
        public string replicaSet { get; set; } = "rs0";
    }

    /// <summary>BelvoVex.MongoServerSetting 과 같은 모양.</summary>
    private sealed class ServerEntry
    {
        public string host { get; set; } = "";
        public int port { get; set; } = 27017;
    }

    public static int writeConfig(Args args)
    {
        var path = Path.GetFullPath(args.require("json"));
        var user = args.require("user");
        var password = args.require("password");

        JsonObject root = new();
        if (File.Exists(path))
        {
            if (!args.has("force"))
            {
                Log.write($"[WriteConfig] {path} already exists. Left untouched. (use --force to replace its db block)");
                return Program.exitOk;
            }
            try
            {
                root = JsonNode.Parse(File.ReadAllText(path), documentOptions: _readOptions)!.AsObject();
            }
            catch (Exception problem) when (problem is JsonException or InvalidOperationException or NullReferenceException)
            {
                // 카운터도 읽지 못하는 파일은 없는 것으로 보고 새로 만든다(Global.loadSettings 와 같다).
                Log.write(problem, $"[WriteConfig] {path} could not be read. Writing a new one.");
            }
        }

        var db = new DbBlock
        {
            servers = [new ServerEntry
            {
                host = args.get("host") is { Length: > 0 } host ? host : "127.0.0.1",
                port = args.getIntOr("port", 27017)
            }],
            authDb = args.get("authdb") is { Length: > 0 } authDb ? authDb : "admin",
            // 빈 값(--replset "")은 그대로 둔다 — 카운터는 비어 있으면 SetName 없이 붙는다.
            replicaSet = args.get("replset") ?? "rs0"
        };
        using (var encDec = new norveRio.wEncDec(encryptionSeed, encryptionKey))
        {
            db.authId = encDec.encryptStr(user) ?? "";
            db.authPassword = encDec.encryptStr(password) ?? "";
        }

        root["db"] = JsonSerializer.SerializeToNode(db);
        if (args.get("language") is { Length: > 0 } language)
        {
            root["language"] = language;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, root.ToJsonString(_writeOptions), Encoding.UTF8);
        Log.write($"[WriteConfig] Wrote the db block of {path}. (server={db.servers[0].host}:{db.servers[0].port}, replicaSet={db.replicaSet}, authDb={db.authDb}, user={user})");
        return Program.exitOk;
    }

    public static int verify(Args args)
    {
        var path = Path.GetFullPath(args.require("json"));
        var db = readDb(path);

        string user;
        string password;
        using (var encDec = new norveRio.wEncDec(encryptionSeed, encryptionKey))
        {
            // Global.loadSettings 처럼: 풀리지 않으면 평문으로 적힌 것으로 본다.
            user = encDec.decryptStr(db.authId) ?? db.authId;
            password = encDec.decryptStr(db.authPassword) ?? db.authPassword;
        }
        Log.addSecret(password);

        // Global.initializeDb 와 같은 서버 목록.
        var hostPorts = db.servers
            .Where(s => !string.IsNullOrWhiteSpace(s.host))
            .Select(s => $"{s.host}:{s.port}")
            .ToList();

        var failure = Verification.check(hostPorts, db.replicaSet, db.authDb, user, password);
        if (failure != null)
        {
            Log.write($"[Verify] Failed. ({string.Join(";", hostPorts)}) {failure}");
            return Program.exitVerify;
        }
        Log.write($"[Verify] Passed. ({string.Join(";", hostPorts)})");
        return Program.exitOk;
    }

    /// <summary>
    /// 종료 코드로만 답한다: 0 없음 / 1 로컬 DB / 2 원격 DB / 3 읽기 실패.
    /// 로컬 여부는 카운터의 Global.isDbLocal 과 같은 판단이다. 서버가 하나도 적혀 있지 않으면
    /// 카운터에게 DB 가 없는 것과 같으므로 0 이다.
    /// </summary>
    public static int inspect(Args args)
    {
        var path = Path.GetFullPath(args.require("json"));
        if (!File.Exists(path))
        {
            return inspectNone;
        }

        List<string> hosts;
        try
        {
            hosts = readDb(path).servers
                .Where(s => !string.IsNullOrWhiteSpace(s.host))
                .Select(s => s.host.Trim())
                .ToList();
        }
        catch (Exception)
        {
            return inspectUnreadable;
        }

        if (hosts.Count == 0)
        {
            return inspectNone;
        }
        return hosts.All(isLocalHost) ? inspectLocal : inspectRemote;
    }

    private static DbBlock readDb(string path)
    {
        var root = JsonNode.Parse(File.ReadAllText(path), documentOptions: _readOptions)!.AsObject();
        return root["db"]?.Deserialize<DbBlock>() ?? new DbBlock();
    }

    // Global.isLocalHost 와 같은 판단.
    private static bool isLocalHost(string host)
    {
        if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        if (string.Equals(host, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        if (!IPAddress.TryParse(host.Trim('[', ']'), out var ip))
        {
            return false;
        }
        if (IPAddress.IsLoopback(ip))
        {
            return true;
        }
        try
        {
            return Dns.GetHostAddresses(Dns.GetHostName()).Contains(ip);
        }
        catch (Exception)
        {
            return false;
        }
    }
}
