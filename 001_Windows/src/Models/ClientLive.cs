/*
 * Keeps the latest live status of each client in a process-wide dictionary keyed by the
 * upper-cased client id, with every access locked on the dictionary. get creates an entry on first
 * use, and removeUnregistered drops entries for ids that are no longer registered. Update requests
 * and power commands work as one-shot mailboxes: one side posts and the next take clears them.
 * Online checks compare a millisecond timer against lastLiveTime.
 */
using norveRio;

namespace BelvoVex.Models;

/// <summary>클라이언트 라이브 상태 폴링으로 받은 메모리 스냅샷.</summary>
public class ClientLive
{
	/// <summary>
	/// Keys are always upper case, so ids differing only in case share one entry.
	/// </summary>
	private static readonly Dictionary<string, ClientLive> map = new();

	public string clientId = "";
	public string version = "";
	public string osVersion = "";
	public string machineName = "";
	public string mac = "";
	public string foregroundName = "";
	public string foregroundTitle = "";
	public string integrityError = "";
	public string heldSessionId = "";
	public long elapsedSec;

	/// <summary>Lanrenor.ClientSeatFeature 비트 플래그</summary>
	public int features;

	public long hardwareLiveWantedUntil;
	public Lanrenor.ClientHardwareLive? hardwareLive;
	public long hardwareLiveTime;
	public long lastLiveTime;

	public DateTime lastLiveUtc;
	public DateTime lastSessionUtc;

	public long notHoldingSinceTimer;

	public int logState;

	public long logStateSinceTicks;

	/// <summary>
	/// The value is 0 or 1 and is swapped atomically, so only one take sees each request.
	/// </summary>
	private int updateRequested;

	public long bootUpdateTimer;

	public const long powerCommandTtlMs = 10_000;
	private readonly object _powerLock = new object();
	private Lanrenor.SeatPowerCommand _powerCommand;
	private long _powerPostedTimer;

	/// <summary>
	/// isBillingOnline allows 10 s of silence, while isOnline allows only 2.5 s.
	/// </summary>
	public const long billingOfflineMs = 10_000;

	/// <summary>clientId(대문자)로 스냅샷을 찾고, 없으면 새로 만든다.</summary>
	public static ClientLive get(string clientId)
	{
		// A null id becomes the "" key.
		string key = (clientId ?? "").ToUpperInvariant();
		lock (map)
		{
			if (map.TryGetValue(key, out var c)) return c;
			return map[key] = new ClientLive { clientId = key };
		}
	}

	public static List<ClientLive> all()
	{
		// Returns a copy so callers can iterate outside the lock.
		lock (map) return [.. map.Values];
	}

	/// <summary>등록되지 않은 단말의 스냅샷 제거</summary>
	public static void removeUnregistered(IEnumerable<string> registeredIds)
	{
		// Registered ids are upper-cased to match the stored keys.
		HashSet<string> registered = new(registeredIds.Select(i => i.ToUpperInvariant()));
		lock (map)
		{
			foreach (var key in map.Keys.Where(i => !registered.Contains(i)).ToList())
				map.Remove(key);
		}
	}

	public bool hasFeature(Lanrenor.ClientSeatFeature feature) => (features & (int)feature) != 0;

	/// <summary>갱신 요청 표시</summary>
	public void postUpdateRequested() => Interlocked.Exchange(ref updateRequested, 1);

	/// <summary>갱신 요청을 꺼내고 지운다</summary>
	public bool takeUpdateRequested() => Interlocked.Exchange(ref updateRequested, 0) != 0;

	/// <summary>전원 명령 보관</summary>
	public void postPowerCommand(Lanrenor.SeatPowerCommand command)
	{
		lock (_powerLock) { _powerCommand = command; _powerPostedTimer = wCommon.getTimerMsLong(); }
	}

	/// <summary>보관한 전원 명령을 꺼낸다. 유효시간이 지났으면 None.</summary>
	public Lanrenor.SeatPowerCommand takePowerCommand(long timer)
	{
		lock (_powerLock)
		{
			var command = _powerCommand;
			_powerCommand = Lanrenor.SeatPowerCommand.None;
			// Posted at 1000 ms and taken at 12000 ms gives 11000 > 10000, so the result is None;
			// the command is cleared either way.
			return timer - _powerPostedTimer <= powerCommandTtlMs ? command : Lanrenor.SeatPowerCommand.None;
		}
	}

	/// <summary>마지막 라이브 수신 후 2.5초 이내면 온라인</summary>
	public bool isOnline(long timer) => lastLiveTime != 0 && timer - lastLiveTime < 2500;

	/// <summary>마지막 라이브 수신 후 billingOfflineMs 이내면 과금상 온라인</summary>
	public bool isBillingOnline(long timer) => lastLiveTime != 0 && timer - lastLiveTime < billingOfflineMs;
}
