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
    [Fact]
    public async Task A_request_written_to_a_stream_reads_back_the_same()
    {
        var request = new CounterServiceRequest
        {
            v = 1, op = "setTimeZone", issuedAtMs = CounterServiceProtocol.nowMs(), nonce = CounterServiceProtocol.newNonce(),
            sinceSeq = 42, timeZoneId = "SE Asia Standard Time",
        };
        using var stream = new MemoryStream();
        await CounterServiceProtocol.writeAsync(stream, request, CancellationToken.None);
        stream.Position = 0;

        var read = await CounterServiceProtocol.readAsync<CounterServiceRequest>(stream, CancellationToken.None);

        Assert.NotNull(read);
        Assert.Equal((request.op, request.issuedAtMs, request.nonce, request.sinceSeq, request.timeZoneId),
            (read.op, read.issuedAtMs, read.nonce, read.sinceSeq, read.timeZoneId));
    }

    [Fact]
    public async Task A_body_that_is_not_json_reads_as_null_and_a_bad_length_throws()
    {
        using var garbage = new MemoryStream([3, 0, 0, 0, .. "}{!"u8.ToArray()]);
        Assert.Null(await CounterServiceProtocol.readAsync<CounterServiceRequest>(garbage, CancellationToken.None));

        using var huge = new MemoryStream([0, 0, 0, 0x7F]);
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            CounterServiceProtocol.readAsync<CounterServiceRequest>(huge, CancellationToken.None));
    }

    /// <summary>Sends one request through PipeServer's own per-connection path and returns its answer.</summary>
    private static async Task<CounterServiceResponse?> serve(CounterServiceRequest request)
    {
        var name = "ObteRex.Tests." + Guid.NewGuid().ToString("N");
        var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var accepted = server.WaitForConnectionAsync();
        using var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        await client.ConnectAsync(5000);
        await accepted;

        var serveAsync = typeof(PipeServer).GetMethod("serveAsync", BindingFlags.NonPublic | BindingFlags.Static)!;
        var serving = (Task)serveAsync.Invoke(null, [server, CancellationToken.None])!;
        await CounterServiceProtocol.writeAsync(client, request, CancellationToken.None);
        var response = await CounterServiceProtocol.readAsync<CounterServiceResponse>(client, CancellationToken.None);
        await serving;
        return response;
    }

    [Fact]
    public async Task PipeServer_refuses_a_request_without_nonce_or_issued_long_ago()
    {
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
