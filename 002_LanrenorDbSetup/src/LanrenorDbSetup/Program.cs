/*
 * Turns the first command-line argument into a verb and returns the exit code of the handler it
 * picks. An empty argument list and the help flags print usage. The version flag prints the
 * assembly and .NET runtime versions. Every other verb gets the remaining arguments as an Args.
 * The password is passed to Log.addSecret before any handler or Log call runs. Exceptions that
 * escape a handler become exit codes 10, 30 or 40.
 */
namespace LanrenorDbSetup;

/// <summary>
/// 인스톨러의 손이자 발. Inno Setup 스크립트는 이 한 파일만 부른다.
///
/// 종료 코드는 bat 시절과 같은 숫자를 그대로 내보내서, 호출 쪽은 바꾸지 않아도 된다.
/// </summary>
internal static class Program
{
    /// <summary>
    /// These are the process exit codes that Main returns for its own outcomes; the usage text
    /// lists the same numbers.
    /// </summary>
    public const int exitOk                 = 0;
    public const int exitArgs               = 10;
    public const int exitMongodUnreachable  = 20;
    public const int exitOtherReplicaSet    = 21;
    public const int exitNoPrimary          = 22;
    public const int exitCreateUser         = 23;
    public const int exitVerify             = 24;
    public const int exitIo                 = 30;
    public const int exitOther              = 40;

    public static int Main(string[] rawArguments)
    {
        if (rawArguments.Length == 0)
        {
            printUsage();
            return exitArgs;
        }

        // These flags are matched case-sensitively, while the switch below lowercases the verb, so
        // "PREPARE" works but "-V" falls through to "Unknown verb".
        var verb = rawArguments[0];
        if (verb is "--version" or "-v")
        {
            // bat 이 verb 없이 넘어온 --root/--port 를 prepare 로 해석하던 것을 대체하면서,
            // 설치 후 런타임이 실제로 뜨는지 스모크할 수 있는 방법이 사라졌다(그런 호출은
            // 지금 인자 파싱에서 의도적으로 실패한다). 그래서 앱이 제 런타임을 보고한다 —
            // DLL 이 로드됐다는 것 = 런타임 골격이 온전하다는 것이다.
            Console.WriteLine($"LanrenorDbSetup {typeof(Program).Assembly.GetName().Version} on .NET {Environment.Version}");
            return exitOk;
        }
        if (verb is "--help" or "-h" or "help")
        {
            printUsage();
            return exitOk;
        }

        // Skip(1) drops the verb so Args sees only the options that follow it.
        var args = new Args(rawArguments.Skip(1));
        Log.addSecret(args.get("password"));
        try
        {
            switch (verb.ToLowerInvariant())
            {
                // The four verbs that write files or touch the database call Log.initialize with
                // the verb and --root before their handler runs.
                case "prepare":
                    Log.initialize(verb, args.get("root"));
                    return Prepare.run(args);

                case "bootstrap":
                    Log.initialize(verb, args.get("root"));
                    return Bootstrap.run(args);

                case "writeconfig":
                    Log.initialize(verb, args.get("root"));
                    return CounterJson.writeConfig(args);

                case "verify":
                    Log.initialize(verb, args.get("root"));
                    return CounterJson.verify(args);

                // inspect and probe skip Log.initialize, and their return values pass through
                // unchanged. inspect's codes 0–3 therefore share numbers with exitOk and do not
                // follow the table above.
                case "inspect":
                    return CounterJson.inspect(args);

                case "probe":
                    return Probe.port(args);

                // genpw writes only the password to stdout, with nothing else on that stream.
                case "genpw":
                    Console.WriteLine(Probe.generatePassword(24));
                    return exitOk;

                default:
                    Console.Error.WriteLine($"Unknown verb: {verb}");
                    printUsage();
                    return exitArgs;
            }
        }
        catch (ArgumentException problem)
        {
            Console.Error.WriteLine(problem.Message);
            return exitArgs;
        }
        catch (IOException ioProblem)
        {
            Log.write(ioProblem, "[Setup] Failed on a file operation.");
            return exitIo;
        }
        catch (UnauthorizedAccessException accessProblem)
        {
            Log.write(accessProblem, "[Setup] Access denied. Run as administrator.");
            return exitIo;
        }
        catch (Exception unexpected)
        {
            Log.write(unexpected, "[Setup] Unexpected failure.");
            return exitOther;
        }
    }

    /// <summary>
    /// Usage goes to stdout even when it follows an error on stderr.
    /// </summary>
    private static void printUsage()
    {
        Console.WriteLine(
"""
LanrenorDbSetup — LANRENOR 카운터 로컬 데이터베이스 준비 도구

  prepare      --root <dir> [--data <dir>] [--log <file>] [--port 27017]
               [--replset rs0] [--cache-gb 1] [--oplog-mb 1024]
      폴더를 만들고 keyfile 과 mongod.cfg 를 쓴다. 서비스를 띄우기 **전**에 부른다.
      keyfile 이 이미 있으면 절대 덮지 않는다.

  bootstrap    --root <dir> [--host 127.0.0.1] [--port 27017] [--replset rs0]
               --user <id> --password <pw> [--timeout 180]
      서비스가 뜨기를 기다렸다가 레플리카셋을 초기화하고 첫 관리자 계정을 만든 뒤,
      카운터와 똑같은 설정으로 다시 붙어 쓰기까지 확인한다.

  writeconfig  --json <BelvoVex.json> [--host] [--port] [--replset] [--authdb admin]
               --user <id> --password <pw> [--language ko-kr] [--force]
      설정 파일의 db 블록만 갈아 끼운다. 파일이 이미 있으면 --force 없이는 손대지 않는다.

  verify       --json <BelvoVex.json>
      설정 파일대로 실제 접속해 ping 과 쓰기를 해 본다. 설치가 성공했는지의 최종 판정.

  inspect      --json <BelvoVex.json>
      종료 코드로 답한다: 0 없음 / 1 로컬 DB / 2 원격 DB / 3 읽기 실패.

  probe        --port <n>        그 포트가 비어 있으면 0, 점유 중이면 1.
  genpw                          혼동하기 쉬운 글자를 뺀 24자 비밀번호 하나.
  --version                      런타임 스모크용.

종료 코드: 0 성공 / 10 인자 / 20 mongod 무응답 / 21 다른 레플리카셋 /
           22 PRIMARY 미선출 / 23 계정 생성 실패 / 24 최종 검증 실패 / 30 파일 / 40 그 밖
           (inspect 만 위 표를 따르지 않는다)
""");
    }
}
