using System.Diagnostics;
using norveRio;

namespace ObteRex;

/// <summary>
/// Runs rustdesk.exe (or its installer) with arguments and collects what it prints.
/// RustDesk prints its answers on the standard output even though it is a GUI program.
/// </summary>
internal static class RustDeskCli
{
    public readonly struct Result
    {
        public int exitCode { get; init; }
        /// <summary>Everything printed, trimmed.</summary>
        public string output { get; init; }
        public bool timedOut { get; init; }
    }

    /// <summary>
    /// Runs and waits up to the timeout, killing the process after it.
    /// A non-zero exit is logged unless it is in <paramref name="quietExitCodes"/>,
    /// the codes the caller handles itself.
    /// </summary>
    public static Result run(string exe, string[] arguments, int timeoutMs, int[] quietExitCodes)
    {
        try
        {
            using Process process = Process.Start(createStartInfo(exe, arguments, redirect: true))!;
            Task<string> output = process.StandardOutput.ReadToEndAsync();
            Task<string> error = process.StandardError.ReadToEndAsync();

            if (!process.WaitForExit(timeoutMs))
            {
                kill(process);
                wLogger.log($"[RustDesk] The command did not finish in time. ({arguments.FirstOrDefault()})");
                return new Result { exitCode = -1, output = "", timedOut = true };
            }

            process.WaitForExit(); // lets the output readers finish
            string text = (output.Result + error.Result).Trim();
            if (process.ExitCode != 0 && !quietExitCodes.Contains(process.ExitCode))
            {
                wLogger.log($"[RustDesk] The command failed. ({arguments.FirstOrDefault()}, exit={process.ExitCode}, output={text})");
            }

            return new Result { exitCode = process.ExitCode, output = text };
        }
        catch (Exception ex)
        {
            wLogger.log(ex, $"[RustDesk] Failed to run rustdesk. ({arguments.FirstOrDefault()})");
            return new Result { exitCode = -1, output = "" };
        }
    }

    /// <summary>
    /// Runs without reading the output and waits for the exit code.
    /// Null when it could not be started, ran past the timeout, or the wait was canceled.
    /// </summary>
    public static int? runAndWait(string exe, string[] arguments, int timeoutMs, CancellationToken token)
    {
        try
        {
            using Process process = Process.Start(createStartInfo(exe, arguments, redirect: false))!;
            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(timeoutMs);
            try
            {
                process.WaitForExitAsync(timeout.Token).GetAwaiter().GetResult();
            }
            catch (OperationCanceledException)
            {
                kill(process);
                wLogger.log($"[RustDesk] {Path.GetFileName(exe)} did not finish. ({arguments.FirstOrDefault()}, canceled={token.IsCancellationRequested})");
                return null;
            }

            if (process.ExitCode != 0)
            {
                wLogger.log($"[RustDesk] {Path.GetFileName(exe)} exited with {process.ExitCode}. ({arguments.FirstOrDefault()})");
            }

            return process.ExitCode;
        }
        catch (Exception ex)
        {
            wLogger.log(ex, $"[RustDesk] Failed to run {Path.GetFileName(exe)}.");
            return null;
        }
    }

    private static ProcessStartInfo createStartInfo(string exe, string[] arguments, bool redirect)
    {
        ProcessStartInfo start = new(exe)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = redirect,
            RedirectStandardError = redirect,
            WorkingDirectory = Path.GetDirectoryName(exe) ?? "",
        };
        foreach (string argument in arguments) start.ArgumentList.Add(argument);
        return start;
    }

    private static void kill(Process process)
    {
        try { process.Kill(entireProcessTree: true); }
        catch (Exception ex) { wLogger.log($"[RustDesk] Failed to end a process. ({ex.Message})"); }
    }
}
