using System.Globalization;
using System.Security.Cryptography;

namespace LanrenorDbSetup;

/// <summary>
/// 서비스를 띄우기 **전**에 부른다: 폴더, keyfile, mongod.cfg.
///
/// keyfile 은 이미 있으면 절대 덮지 않는다 — 재설치 때 새 키로 바꾸면 같은 레플리카셋의
/// 다른 멤버와 더 이상 인증되지 않는다. mongod.cfg 는 매번 인자대로 다시 쓴다.
/// </summary>
internal static class Prepare
{
    public const string keyFileName = "keyfile";
    public const string configFileName = "mongod.cfg";

    public static int run(Args args)
    {
        var root = Path.GetFullPath(args.require("root"));
        var data = Path.GetFullPath(valueOr(args, "data", Path.Combine(root, "data")));
        var logFile = Path.GetFullPath(valueOr(args, "log", Path.Combine(root, "log", "mongod.log")));
        var port = args.getIntOr("port", 27017);
        var replicaSet = valueOr(args, "replset", "rs0");
        var oplogMb = args.getIntOr("oplog-mb", 1024);
        // cacheSizeGB 는 mongod 가 소수(0.25 등)도 받는다.
        var cacheGb = double.TryParse(args.get("cache-gb"), NumberStyles.Float, CultureInfo.InvariantCulture, out var gb) ? gb : 1;

        Directory.CreateDirectory(root);
        Directory.CreateDirectory(data);
        Directory.CreateDirectory(Path.GetDirectoryName(logFile)!);

        var keyFile = Path.Combine(root, keyFileName);
        if (File.Exists(keyFile))
        {
            Log.write($"[Prepare] The keyfile already exists. Kept as it is. ({keyFile})");
        }
        else
        {
            // openssl rand -base64 756 과 같은 모양: mongod 가 받는 base64 문자 1008자.
            File.WriteAllText(keyFile, Convert.ToBase64String(RandomNumberGenerator.GetBytes(756)));
            Log.write($"[Prepare] Wrote a new keyfile. ({keyFile})");
        }

        // 경로는 작은따옴표로 감싼다 — Windows 경로의 ':' 와 '\' 를 YAML 이 그대로 받는다.
        var config =
$"""
# LanrenorDbSetup prepare 가 쓴 파일. 다시 prepare 하면 덮어쓴다.
net:
  port: {port}
  bindIp: 127.0.0.1
replication:
  replSetName: {quote(replicaSet)}
  oplogSizeMB: {oplogMb}
storage:
  dbPath: {quote(data)}
  wiredTiger:
    engineConfig:
      cacheSizeGB: {cacheGb.ToString(CultureInfo.InvariantCulture)}
security:
  keyFile: {quote(keyFile)}
  authorization: enabled
systemLog:
  destination: file
  path: {quote(logFile)}
  logAppend: true

""";
        var configFile = Path.Combine(root, configFileName);
        File.WriteAllText(configFile, config);
        Log.write($"[Prepare] Wrote {configFile}. (port={port}, replSet={replicaSet}, cacheGB={cacheGb.ToString(CultureInfo.InvariantCulture)}, oplogMB={oplogMb}, dbPath={data}, log={logFile})");
        return Program.exitOk;
    }

    private static string valueOr(Args args, string key, string fallback)
    {
        var value = args.get(key);
        return string.IsNullOrWhiteSpace(value) ? fallback : value;
    }

    private static string quote(string value)
    {
        return "'" + value.Replace("'", "''") + "'";
    }
}
