/*
 * Command-line entry point of the service executable. It lower-cases the first argument as a verb
 * and answers --version and --help before any argument handling. All other verbs are dispatched
 * inside one try block that maps argument errors and other failures to exit codes. Each verb that
 * writes a log initializes it first. The finally block deinitializes the log only if it was
 * initialized, since status, unknown verbs and admin refusals never start it.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using Lanrenor;
using norveRio;

namespace ObteRex;

internal static class Program
{
    /// <summary>
    /// Values match the exit-code table printed by printUsage.
    /// </summary>
    public const int exitOk = 0;
    public const int exitArgs = 10;
    public const int exitScm = 20;
    public const int exitIo = 30;
    public const int exitOther = 40;

    private const string _logName = "ObteRex";

    public static int Main(string[] rawArguments)
    {
        if (rawArguments.Length == 0)
        {
            printUsage();
            return exitArgs;
        }

        // Lower-cased, so verbs match regardless of case.
        var verb = rawArguments[0].ToLowerInvariant();
        if (verb is "--version" or "-v")
        {
            Console.WriteLine($"{_logName} {UpdateGuard.version} on .NET {Environment.Version}");
            return exitOk;
        }
        if (verb is "--help" or "-h" or "help")
        {
            printUsage();
            return exitOk;
        }

        var args = new Args(rawArguments.Skip(1));
        try
        {
            switch (verb)
            {
                case "run":
                    // The service run writes to the log only, not to the console.
                    initializeLog(UpdateGuard.installDirectory, printConsole: false);
                    wUnhandledException.@set();
                    // A false return is treated as a misuse of this verb and mapped to exitArgs.
                    if (ServiceHost.run())
                    {
                        return exitOk;
                    }

                    Console.Error.WriteLine("This verb is for the service manager. Use `console` to run in the foreground.");
                    return exitArgs;

                case "install":
                    // install, uninstall and console refuse to run without administrator rights
                    // and return exitIo before any log is opened.
                    if (!requireAdmin())
                    {
                        return exitIo;
                    }

                    initializeLog(UpdateGuard.installDirectory, printConsole: true);
                    return ServiceSetup.install(args);

                case "uninstall":
                    if (!requireAdmin())
                    {
                        return exitIo;
                    }

                    initializeLog(UpdateGuard.installDirectory, printConsole: true);
                    return ServiceSetup.uninstall();

                case "apply-update":
                    // Logs into the parent of the install directory under its own log name, not
                    // into the install directory's _logs.
                    initializeLog(Path.GetDirectoryName(UpdateGuard.installDirectory)!, printConsole: false, logName: $"{_logName}.update");
                    // pid must be present and numeric; int.Parse throws on anything else.
                    return UpdateGuard.apply(int.Parse(args.require("pid")));

                case "console":
                    if (!requireAdmin())
                    {
                        return exitIo;
                    }

                    initializeLog(UpdateGuard.installDirectory, printConsole: true);
                    return runConsole();

                case "status":
                {
                    // Needs no admin rights and opens no log; it asks the running service over the
                    // pipe with a 3 s budget.
                    var response = PipeServer.query("status", 3000);
                    if (response == null)
                    {
                        Console.Error.WriteLine("The service did not answer.");
                        return exitOther;
                    }

                    Console.WriteLine(wJson.serialize(response, true));
                    return exitOk;
                }

                default:
                    Console.Error.WriteLine($"Unknown verb: {verb}");
                    printUsage();
                    return exitArgs;
            }
        }
        catch (ArgumentException exception)
        {
            Console.Error.WriteLine(exception.Message);
            return exitArgs;
        }
        catch (Exception exception)
        {
            // Any other exception, such as the FormatException from int.Parse on a non-numeric
            // pid, is logged and returns exitOther.
            wLogger.log(exception, $"[Service] Unexpected failure. (verb={verb})");
            return exitOther;
        }
        finally
        {
            if (wLogger.isInitialized())
            {
                wLogger.deinitialize();
            }
        }
    }

    private static void initializeLog(string baseDirectory, bool printConsole, string logName = _logName)
    {
        wLogger.initialize(logName, Path.Combine(baseDirectory, "_logs"));
        wLogger.setPrintConsole(printConsole);
    }

    private static bool requireAdmin()
    {
        // Checks the current process token, so under UAC an administrator in an unelevated prompt
        // is refused.
        using var identity = WindowsIdentity.GetCurrent();
        if (new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
        {
            return true;
        }

        Console.Error.WriteLine("Run as administrator.");
        return false;
    }

    /// <summary>
    /// SCM 없이 포그라운드에서 같은 동작으로 시험한다. 서비스를 멈춘 뒤에만 허용한다.
    /// </summary>
    private static int runConsole()
    {
        // Any other holder of this Global mutex keeps the console run from starting.
        using var instanceMutex = new Mutex(false, @"Global\ObteRex", out _);
        bool ours;
        try
        {
            // The zero timeout means the check never waits for the current holder.
            ours = instanceMutex.WaitOne(0);
        }
        catch (AbandonedMutexException)
        {
            // An abandoned mutex is still acquired by this thread, so it counts as ours.
            ours = true;
        }

        if (!ours)
        {
            Console.Error.WriteLine("The service is running. Stop it first (net stop ObteRex).");
            return exitOther;
        }

        using var stop = new ManualResetEvent(false);
        Console.CancelKeyPress += (_, eventArgs) =>
        {
            // Keeps Ctrl+C from ending the process, so Guard.stop and ReleaseMutex below still
            // run.
            eventArgs.Cancel = true;
            stop.Set();
        };

        // The callback lets Guard end the foreground run the same way Ctrl+C does.
        Guard.start(false, () => stop.Set());
        Console.WriteLine("Running in the foreground. Press Ctrl+C to stop.");
        stop.WaitOne();
        Guard.stop();
        // Released on the thread that acquired it, and only after Guard.stop, so the mutex is held
        // for the whole run.
        instanceMutex.ReleaseMutex();
        return exitOk;
    }

    private static void printUsage()
    {
        Console.WriteLine("""
            ObteRex — LANRENOR 카운터 PC 서비스

              install    --tz <Windows 시간대 Id> --counter-dir <카운터 설치 폴더>
                  서비스를 등록하고 시작한다. 고정 시간대는 아직 없을 때만 --tz 로 정한다(업그레이드는 유지).
                  관리자 권한 필요.
              uninstall
                  서비스를 지우고 막아 둔 것(일반 사용자의 시간대 변경 권한·자동 시간대)을 되돌린다.
              console    시험용. 서비스를 멈춘 뒤 같은 동작을 포그라운드에서 돌린다(Ctrl+C로 끝).
              status     서비스에 상태를 물어 JSON 으로 찍는다.
              --version  판 번호.

              run / apply-update 는 서비스 관리자와 서비스 자신이 부른다.

            종료 코드: 0 성공 / 10 인자 / 20 서비스 관리자 / 30 권한·파일 / 40 그 밖
            """);
    }
}
