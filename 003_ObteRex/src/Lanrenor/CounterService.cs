using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Lanrenor;

// ------------------------------------------------------------
// The counter-service protocol: what BelvoVex (CounterServiceLink) and the ObteRex service
// (PipeServer) say to each other over the named pipe \\.\pipe\ObteRex.
// One request, one response per connection. Each message is a 4-byte little-endian length
// followed by that many bytes of UTF-8 JSON. This file is compiled into both programs.
// ------------------------------------------------------------

/// <summary>
/// A request to the service. Every request carries a fresh nonce and the time it was made
/// (<see cref="CounterServiceProtocol.nowMs"/>); the service refuses one older than 30 seconds
/// or a nonce it has seen. The answer echoes the nonce.
/// <para>op:
///   "status" (ensure: re-check the time zone and rights first),
///   "setTimeZone" (timeZoneId),
///   "checkUpdate",
///   "startDb" (force: re-enable a disabled database service),
///   "remoteSupport" (remoteSupportTicket, remoteSupportSignature),
///   "remoteSupportStatus" (remoteSupportJobId).
/// Every answer also carries the status and the events after sinceSeq.</para>
/// </summary>
public sealed class CounterServiceRequest
{
	public int v { get; set; }
	public string? op { get; set; }
	public long issuedAtMs { get; set; }
	public string? nonce { get; set; }
	public long sinceSeq { get; set; }

	public bool ensure { get; set; }
	public string? timeZoneId { get; set; }
	public bool force { get; set; }

	/// <summary>The ticket bytes exactly as the device signed them, base64.</summary>
	public string? remoteSupportTicket { get; set; }
	/// <summary>The device's signature over the ticket bytes, base64.</summary>
	public string? remoteSupportSignature { get; set; }
	public string? remoteSupportJobId { get; set; }
}

public sealed class CounterServiceResponse
{
	public int v { get; set; }
	public string? nonce { get; set; }
	/// <summary><see cref="CounterServiceResult"/></summary>
	public int result { get; set; }
	/// <summary>The seq of the event this request created (setTimeZone), 0 when none.</summary>
	public long createdSeq { get; set; }

	/// <summary>Identifies this service installation; the seqs of its events belong to it.</summary>
	public string? guardId { get; set; }
	public string? serviceVersion { get; set; }

	public string? desiredTimeZoneId { get; set; }
	public string? currentTimeZoneId { get; set; }
	public bool dstDisabled { get; set; }
	public bool isZoneOk { get; set; }
	public bool usersCanChangeZone { get; set; }
	public bool autoTimeZoneOn { get; set; }

	/// <summary><see cref="CounterServiceClockState"/></summary>
	public int clockState { get; set; }
	public long lastClockCheckMs { get; set; }
	public long lastClockOffsetMs { get; set; }
	public string? lastClockProvider { get; set; }

	/// <summary>Events newer than the request's sinceSeq, oldest first.</summary>
	public List<CounterServiceEvent>? events { get; set; }

	/// <summary><see cref="CounterServiceDbState"/> (startDb)</summary>
	public int dbServiceState { get; set; }
	/// <summary>The Win32 error of re-enabling the database service (startDb), 0 when none.</summary>
	public int dbStartError { get; set; }

	/// <summary>Remote support is on: RustDesk is set up for a session.</summary>
	public bool rustDeskActive { get; set; }
	/// <summary><see cref="CounterServiceRemoteResult"/> (remoteSupport, remoteSupportStatus)</summary>
	public int remoteSupportResult { get; set; }
	public string? remoteSupportJobId { get; set; }
	/// <summary><see cref="RemoteSupportState"/></summary>
	public byte remoteSupportState { get; set; }
	/// <summary><see cref="RemoteSupportError"/></summary>
	public ushort remoteSupportError { get; set; }
	/// <summary>0..100, 255 when there is none to report.</summary>
	public int remoteSupportProgress { get; set; }
	/// <summary>When ready: the RustDesk ID and password sealed for the device, base64.</summary>
	public string? remoteSupportSealed { get; set; }
	public string? rustDeskId { get; set; }
	/// <summary>The store's own RustDesk was borrowed (its settings are restored afterwards).</summary>
	public bool rustDeskBorrowed { get; set; }
}

/// <summary>One entry of the service's event log. Which fields are set depends on the kind.</summary>
public sealed class CounterServiceEvent
{
	public long seq { get; set; }
	public long atMs { get; set; }
	/// <summary><see cref="CounterServiceEventKind"/></summary>
	public int kind { get; set; }

	/// <summary>Time zone ids (ZonePinned, ZoneEnforced) or service versions (ServiceUpdated).</summary>
	public string? before { get; set; }
	public string? after { get; set; }
	/// <summary>Who pinned the zone: "counter" or "installer".</summary>
	public string? by { get; set; }
	/// <summary>The nonce of the request that caused the event.</summary>
	public string? nonce { get; set; }

	/// <summary>The clock's correction (ClockCorrected) or the change that was seen (ClockChanged).</summary>
	public long offsetMs { get; set; }
	/// <summary><see cref="CounterServiceClockSource"/></summary>
	public int source { get; set; }
	public string? provider { get; set; }

	/// <summary><see cref="CounterServiceEventItem"/> (AutoGuardRepaired)</summary>
	public int item { get; set; }
	/// <summary><see cref="CounterServiceUpdateResult"/> (ServiceUpdated)</summary>
	public int result { get; set; }
	/// <summary><see cref="CounterServiceRestoreReason"/> (RustDeskRestored, RustDeskRestoreFailed)</summary>
	public int reason { get; set; }
	/// <summary><see cref="CounterServiceRustDeskMode"/> (RustDeskRestored, RustDeskRestoreFailed)</summary>
	public int mode { get; set; }
}

public enum CounterServiceResult
{
	Ok = 0,
	/// <summary>Malformed, no nonce, or an op this service does not know.</summary>
	BadRequest = 1,
	/// <summary>Issued more than 30 seconds away from the service's clock, or a nonce seen before.</summary>
	RejectedStale = 2,
	Denied = 3,
	/// <summary>No time zone is pinned yet, so the status is not to be relied on.</summary>
	RejectedUntrusted = 4,
	InvalidZone = 5,
	ApplyFailed = 6,
}

/// <summary>The answer to remoteSupport and remoteSupportStatus.</summary>
public enum CounterServiceRemoteResult
{
	/// <summary>No such job (or no remote support answer at all).</summary>
	Unknown = 0,
	Ok = 1,
	Busy = 2,
	/// <summary>The ticket was refused; remoteSupportError says why.</summary>
	Rejected = 3,
}

/// <summary>The database service's state. The first four are the service manager's own values.</summary>
public enum CounterServiceDbState
{
	Unknown = 0,
	Stopped = 1,
	StartPending = 2,
	StopPending = 3,
	Running = 4,
	NotInstalled = 10,
	Disabled = 11,
}

public enum CounterServiceClockState
{
	/// <summary>Not checked yet.</summary>
	Unknown = 0,
	/// <summary>The time servers agreed and the clock was right.</summary>
	Ok = 1,
	Corrected = 2,
	/// <summary>No time server answered.</summary>
	Unreachable = 3,
	/// <summary>Servers answered but fewer than two operators agreed.</summary>
	SingleSource = 4,
}

public enum CounterServiceClockSource
{
	None = 0,
	/// <summary>Set from the agreed time servers.</summary>
	Network = 1,
	/// <summary>Set back without internet after a manual change.</summary>
	Revert = 2,
}

public enum CounterServiceEventKind
{
	None = 0,
	ZonePinned = 1,
	ZoneEnforced = 2,
	ClockCorrected = 3,
	ClockChanged = 4,
	AutoGuardRepaired = 5,
	ServiceUpdated = 6,
	RustDeskRestored = 7,
	RustDeskRestoreFailed = 8,
	Memo = 9,
	FileAccess = 10,
}

/// <summary>What a reopened protection was (AutoGuardRepaired).</summary>
public enum CounterServiceEventItem
{
	None = 0,
	TimeZonePrivilege = 1,
	AutoTimeZone = 2,
}

public enum CounterServiceUpdateResult
{
	None = 0,
	Updated = 1,
	/// <summary>The new version kept failing to start and the previous one was put back.</summary>
	RolledBack = 2,
}

public enum CounterServiceRestoreReason
{
	None = 0,
	/// <summary>The session ended and nobody stayed connected.</summary>
	Idle = 1,
	/// <summary>Nobody connected in time.</summary>
	Unused = 2,
	/// <summary>Left over from before a restart of the PC or the service.</summary>
	Reboot = 3,
	SetupFailed = 4,
}

public enum CounterServiceRustDeskMode
{
	None = 0,
	Owned = 1,
	Borrowed = 2,
}

/// <summary>The stages of a remote support request, as sent to the device.</summary>
public enum RemoteSupportState : byte
{
	None = 0,
	Accepted = 1,
	Installing = 2,
	Verifying = 3,
	RegisteringService = 4,
	Configuring = 5,
	Ready = 6,
	Failed = 7,
}

/// <summary>Why a remote support request failed, as sent to the device.</summary>
public enum RemoteSupportError : ushort
{
	None = 0,
	Busy = 1,
	Rejected = 2,
	WrongCounter = 3,
	TicketExpired = 4,
	ServiceUnavailable = 5,
	ServiceUnreachable = 6,
	ServiceOutdated = 7,
	WatchdogDenied = 8,
	DownloadFailed = 9,
	VerifyFailed = 10,
	InstallFailed = 11,
	ServiceFailed = 12,
	PasswordFailed = 13,
	ConfigFailed = 14,
	IdUnavailable = 15,
	UnsafeInstallPath = 16,
	Timeout = 17,
	PrepareSlow = 18,
	Internal = 19,
}

public static class CounterServiceProtocol
{
	public const string pipeName = "ObteRex";
	public const string serviceName = "ObteRex";
	/// <summary>HKLM key of the service's settings; "TimeZoneId" there is the pinned zone.</summary>
	public const string keyPath = @"SOFTWARE\LANRENOR\CounterService";
	public const int version = 1;
	public const int maxMessageBytes = 1024 * 1024;

	static readonly JsonSerializerOptions _options = new( )
	{
		DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
	};

	/// <summary>Unix time in milliseconds (UTC).</summary>
	public static long nowMs( )
	{
		return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds( );
	}

	public static string newNonce( )
	{
		return Convert.ToHexString( RandomNumberGenerator.GetBytes( 16 ) ).ToLowerInvariant( );
	}

	/// <summary>
	/// Reads one message. Null when the body is not the JSON of a <typeparamref name="T"/>.
	/// Throws <see cref="EndOfStreamException"/> when the other side left, and
	/// <see cref="InvalidDataException"/> on a length out of range.
	/// </summary>
	public static async Task<T?> readAsync<T>( Stream stream, CancellationToken token ) where T : class
	{
		var header = new byte[ 4 ];
		await stream.ReadExactlyAsync( header, token );
		var length = BinaryPrimitives.ReadInt32LittleEndian( header );
		if( length <= 0 || length > maxMessageBytes )
		{
			throw new InvalidDataException( $"Bad message length. ({length})" );
		}

		var body = new byte[ length ];
		await stream.ReadExactlyAsync( body, token );
		try
		{
			return JsonSerializer.Deserialize<T>( body, _options );
		}
		catch( JsonException )
		{
			return null;
		}
	}

	public static async Task writeAsync<T>( Stream stream, T message, CancellationToken token ) where T : class
	{
		var body = JsonSerializer.SerializeToUtf8Bytes( message, _options );
		if( body.Length > maxMessageBytes )
		{
			throw new InvalidDataException( $"The message is too long. ({body.Length})" );
		}

		var frame = new byte[ 4 + body.Length ];
		BinaryPrimitives.WriteInt32LittleEndian( frame, body.Length );
		body.CopyTo( frame, 4 );
		await stream.WriteAsync( frame, token );
		await stream.FlushAsync( token );
	}
}
