using System.IO.Pipes;
using System.Reflection;
using System.Text;
using Lanrenor;
using ObteRex;

// Console output, the event log and the pipe are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObteRex.Tests;

public class ProtocolTests
{
    /// <summary>Sends one request (or raw bytes) through PipeServer's own per-connection path and returns its answer.</summary>
    private static async Task<CounterServiceResponse?> serve(CounterServiceRequest? request, byte[]? raw = null)
    {
        var name = "ObteRex.Tests." + Guid.NewGuid().ToString("N");
        var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var accepted = server.WaitForConnectionAsync();
        using var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        await client.ConnectAsync(5000);
        await accepted;

        var serveAsync = typeof(PipeServer).GetMethod("serveAsync", BindingFlags.NonPublic | BindingFlags.Static)!;
        var serving = (Task)serveAsync.Invoke(null, [server, CancellationToken.None])!;
        if (raw != null) await client.WriteAsync(raw);
        else await CounterServiceProtocol.writeAsync(client, request!, CancellationToken.None);
        var response = await CounterServiceProtocol.readAsync<CounterServiceResponse>(client, CancellationToken.None);
        await serving;
        return response;
    }

    [Fact]
    public async Task PipeServer_refuses_a_request_not_json_without_nonce_or_issued_long_ago()
    {
        var notJson = await serve(null, [3, 0, 0, 0, .. "}{!"u8.ToArray()]);
        Assert.Equal((int)CounterServiceResult.BadRequest, notJson!.result);

        // A length past the limit is refused before its body is read.
        using var huge = new MemoryStream([0, 0, 0, 0x7F]);
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            CounterServiceProtocol.readAsync<CounterServiceRequest>(huge, CancellationToken.None));

        var noNonce = await serve(new CounterServiceRequest { v = 1, op = "status", issuedAtMs = CounterServiceProtocol.nowMs() });
        Assert.Equal((int)CounterServiceResult.BadRequest, noNonce!.result);

        var stale = await serve(new CounterServiceRequest
        {
            v = 1, op = "status", issuedAtMs = CounterServiceProtocol.nowMs() - 60_000, nonce = "stale-1",
        });
        Assert.Equal((int)CounterServiceResult.RejectedStale, stale!.result);
        Assert.Equal("stale-1", stale.nonce);
        Assert.Null(stale.events);
    }
}
