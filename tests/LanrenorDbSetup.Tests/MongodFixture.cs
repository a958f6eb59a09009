using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace LanrenorDbSetup.Tests;

/// <summary>
/// 저장소의 MongoDB 대역(stubs/mongod/mongod.js)을 127.0.0.1 의 빈 포트에 띄우고, Dispose 에서 내린다.
/// 대역이 "waiting for connections" 줄을 찍을 때까지 기다린다.
/// </summary>
public sealed class MongodFixture : IDisposable
{
    private readonly Process process;

    public int port { get; }

    public MongodFixture(params string[] arguments) : this(freePort(), arguments)
    {
    }

    public MongodFixture(int port, params string[] arguments)
    {
        this.port = port;
        var start = new ProcessStartInfo("node")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        start.ArgumentList.Add(Path.Combine(repositoryRoot(), "stubs", "mongod", "mongod.js"));
        start.ArgumentList.Add("--port");
        start.ArgumentList.Add(port.ToString());
        foreach (var argument in arguments)
        {
            start.ArgumentList.Add(argument);
        }

        var listening = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var errors = new System.Text.StringBuilder();
        process = new Process { StartInfo = start };
        process.OutputDataReceived += (_, line) =>
        {
            if (line.Data?.Contains("waiting for connections") == true)
            {
                listening.TrySetResult();
            }
        };
        process.ErrorDataReceived += (_, line) =>
        {
            lock (errors)
            {
                errors.AppendLine(line.Data);
            }
        };
        process.Exited += (_, _) => listening.TrySetException(new InvalidOperationException($"The mongod stand-in exited. {errors}"));
        process.EnableRaisingEvents = true;
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        if (!listening.Task.Wait(TimeSpan.FromSeconds(20)))
        {
            Dispose();
            throw new TimeoutException($"The mongod stand-in did not start listening on port {port}. {errors}");
        }
    }

    public static int freePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        if (!process.HasExited)
        {
            process.Kill(true);
            process.WaitForExit();
        }
        process.Dispose();
    }

    private static string repositoryRoot()
    {
        for (var folder = new DirectoryInfo(AppContext.BaseDirectory); folder != null; folder = folder.Parent)
        {
            if (File.Exists(Path.Combine(folder.FullName, "stubs", "mongod", "mongod.js")))
            {
                return folder.FullName;
            }
        }
        throw new DirectoryNotFoundException("stubs/mongod/mongod.js was not found above " + AppContext.BaseDirectory);
    }
}
