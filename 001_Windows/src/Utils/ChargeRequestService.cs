/*
 * Handles charge requests raised from seats and their handling at the counter, storing them as
 * MongoDB documents through wCollectionBase2 and mirroring the open ones in ChargeRequestCache. On
 * the seat side, handleAsync takes the account from the session token and runs the cancel or
 * ensure path. It then returns that account's recent requests whatever the outcome. On the counter
 * side, claimAsync moves Pending to Approving, then releaseAsync moves it back, markApprovedAsync
 * links a ledger row, or rejectAsync closes it. Each step is a single filtered update, so only one
 * concurrent caller can win it. Startup and expireStaleAsync return claims left in Approving to
 * Pending, and expireStaleAsync also expires old Pending requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using norveRio;

using MongoDB.Driver;

using Lanrenor;
using BelvoVex.Models;

using wCommon		= norveRio.wCommon;
using static norveRio.wCollectionBase2<BelvoVex.Models.ChargeRequest>;
using State			= Lanrenor.ChargeRequestState;

namespace BelvoVex.Utils;

/// <summary>충전 요청 서비스</summary>
public static partial class ChargeRequestService
{
	// Members.
	private const int _createThrottleMs			= 3000;

	/// <summary>처리 결과</summary>
	public class Outcome
	{
		/// <summary>
		/// Defaults to DbError, so an Outcome whose result is never set reports a database failure.
		/// </summary>
		public ChargeRequestResult result			= ChargeRequestResult.DbError;
		/// <summary>
		/// Starts empty and stays empty when handleAsync cannot load the recent list.
		/// </summary>
		public List<ChargeRequest> list				= new List<ChargeRequest>();

		/// <summary>실패 결과를 만든다</summary>
		public static Outcome fail(ChargeRequestResult result)
		{
			// Only the result is set; the list stays empty because no account is known yet at
			// these failure points.
			return new Outcome { result = result };
		}
	}



	// Methods.
	/// <summary>충전 요청 하나를 처리한다</summary>
	/// <param name="mode">처리 종류.</param>
	/// <param name="kind">요청 종류.</param>
	/// <param name="clientId">좌석 ID.</param>
	/// <param name="sessionToken">손님 세션 토큰.</param>
	/// <param name="chargeId">요청 ID.</param>
	/// <param name="amount">충전 금액.</param>
	/// <param name="method">결제수단.</param>
	/// <param name="comboId">콤보 ID(Combo일 때만).</param>
	public static async Task<Outcome> handleAsync(ChargeRequestMode mode,
		ChargeRequestKind kind,
		string clientId,
		string sessionToken,
		string chargeId,
		long amount,
		PayMethod method,
		string comboId)
	{
		// Nothing is read, not even the session, while the database is unavailable.
		if (!Global.isDbReady) return Outcome.fail(ChargeRequestResult.DbError);

		// 계정 ID는 세션에서만 본다.
		// 좌석의 점유 계정을 믿으면 남의 좌석으로 요청을 내거나 취소할 수 있다.
		string? accountId												= ClientSession.getAccountId(sessionToken);
		// A missing or unknown token gives Forbidden; clientId is never used to find the account.
		if (string.IsNullOrEmpty(accountId)) return Outcome.fail(ChargeRequestResult.Forbidden);

		// List changes nothing and reports Ok, so the caller only gets the recent list below; an
		// unknown mode gives InvalidRequest but still gets the list.
		ChargeRequestResult result										= mode switch
		{
			ChargeRequestMode.Ensure									=> await ensureAsync(kind, clientId, accountId, chargeId, amount, method, comboId),
			ChargeRequestMode.Cancel									=> await cancelAsync(accountId, chargeId),
			ChargeRequestMode.List										=> ChargeRequestResult.Ok,
			_															=> ChargeRequestResult.InvalidRequest,
		};

		Outcome outcome													= new Outcome { result = result };
		try
		{
			// Loaded for every mode, including failed ones, so the seat sees current state after
			// any call; at most 5 requests, starting from the anchor time.
			outcome.list												= await ChargeRequest.getRecent(accountId, getAnchorUtc(accountId), 5);
		}
		catch (Exception ex)
		{
			// A failed load is only logged; the result from the switch is returned unchanged with
			// an empty list.
			wLogger.log(ex, "[Charge] Failed to load the recent list. (accountId=" + accountId + ")");
		}
		return outcome;
	}

	/// <summary>목록 기준 시점</summary>
	private static DateTime getAnchorUtc(string accountId)
	{
		// A running session anchors the list at its start, so earlier sessions' requests are left
		// out.
		Session? session												= SessionCache.getByAccountId(accountId);
		if (session != null) return session.startedAtUtc;

		// Without a session the window is the last hour, e.g. a call at 14:00 UTC lists requests
		// from 13:00 UTC.
		return DateTime.UtcNow.AddHours(-1);
	}

	/// <summary>이미 쓸 수 있는 입장권이 있는지 본다</summary>
	private static async Task<bool> hasUsableTicketAsync(string accountId, string comboId)
	{
		// With no comboId there is nothing to match, so no query is made.
		if (string.IsNullOrEmpty(comboId)) return false;

		try
		{
			DateTime nowUtc											= DateTime.UtcNow;
			// The same nowUtc is used for the query and for isUsableAt, so both checks judge
			// validity at one instant.
			List<ComboTicket> owned									= await ComboTicket.getUsableList(accountId, nowUtc);
			return owned.Any(i => i._comboId == comboId && i.isUsableAt(nowUtc));
		}
		catch (Exception ex)
		{
			wLogger.log(ex, $"[Combo] Failed to check a duplicate ticket. (accountId={accountId}, comboId={comboId})");
			// A failed lookup counts as owning no ticket, so the check never blocks on a database
			// error.
			return false;
		}
	}

	/// <summary>지금 판매 중이고 이 좌석이 받는 콤보를 읽는다</summary>
	private static async Task<(Combo? combo, ChargeRequestResult result)> loadSellableComboAsync(string clientId, string comboId)
	{
		Combo? combo;
		string seatGroupId;
		try
		{
			// The combo and the seat group are read in one try: a missing combo is NotSellable,
			// while a thrown exception is DbError.
			combo													= await wCollectionBase2<Combo>.getById<string>(comboId);
			if (combo == null) return (null, ChargeRequestResult.NotSellable);

			seatGroupId												= await ComboService.loadSeatGroupIdAsync(clientId);
		}
		catch (Exception ex)
		{
			wLogger.log(ex, $"[Combo] Failed to load a combo for a seat request. (comboId={comboId})");
			return (null, ChargeRequestResult.DbError);
		}

		// The time-window check and the seat-group check both give NotSellable, so the caller
		// cannot tell them apart.
		if (!combo.isSellableAt(DateTime.UtcNow)) return (null, ChargeRequestResult.NotSellable);
		if (!combo.hasSeatGroup(seatGroupId)) return (null, ChargeRequestResult.NotSellable);

		return (combo, ChargeRequestResult.Ok);
	}

	/// <summary>지갑으로 콤보를 사는 경로</summary>
	private static async Task<ChargeRequestResult> buyWithWalletAsync(ClientLocal client, string accountId, string chargeId, Combo combo)
	{
		// The key includes the seat id, so each seat is limited separately by _createThrottleMs
		// (3000 ms); a refused call makes no sale and writes no log.
		if (!wCommon.isTimedout("ChargeReq:" + client._id, _createThrottleMs))
		{
			return ChargeRequestResult.Throttled;
		}

		string seatLabel											= Session.buildSeatLabel(client.number, client.name);
		ComboResult result;
		try
		{
			// The chargeId is passed to the sale and logged as the ticket id, and the note carries
			// the seat label built above.
			result													= await ComboService.sellAsync(accountId, combo, PayMethod.Wallet, null,
																		chargeId, true,
																		AutoNotes.of(AutoNote.SeatPurchase, seatLabel),
																		ProductSellTarget.fromClient(client, accountId));
		}
		catch (Exception ex)
		{
			wLogger.log(ex, $"[Combo] Failed to sell from a seat. (seat={client.number}, combo={combo.name})");
			return ChargeRequestResult.DbError;
		}

		// isAlreadyDone and isTicketNotLinked are checked before isOk so they get their own
		// results instead of going through toRequestResult.
		if (result.isAlreadyDone)
		{
			wLogger.log($"[Combo] A seat purchase was already done. (seat={client.number}, combo={combo.name})");
			return ChargeRequestResult.AlreadyDone;
		}
		// 돈은 빠졌는데 입장권이 붙지 않았다.정상 확정으로 두지 않는다.
		if (result.isTicketNotLinked)
		{
			wLogger.log($"[Combo] Charged from a seat but the ticket is not usable. (seat={client.number}, combo={combo.name})");
			return ChargeRequestResult.NotActivated;
		}
		if (!result.isOk)
		{
			wLogger.log($"[Combo] Rejected a seat purchase. (seat={client.number}, combo={combo.name}, reason={result.reason})");
			// Any remaining failure reason is mapped to a seat-facing result here.
			return toRequestResult(result.reason);
		}

		// Reached only when the sale succeeded and the ticket is linked.
		wLogger.log($"[Combo] Sold from a seat. (seat={seatLabel}, combo={combo.name}, price={combo.price}, ticketId={chargeId})");
		return ChargeRequestResult.Ok;
	}

	/// <summary>
	/// Maps sale failures to seat results, merging several reasons: SoldOut and OrderBlocked become
	/// NotSellable, InProgress becomes Throttled, and any reason not listed becomes DbError.
	/// </summary>
	private static ChargeRequestResult toRequestResult(ComboFailReason reason)
	{
		return reason switch
		{
			ComboFailReason.NotSellable										=> ChargeRequestResult.NotSellable,
			ComboFailReason.SoldOut or ComboFailReason.OrderBlocked			=> ChargeRequestResult.NotSellable,
			ComboFailReason.Insufficient									=> ChargeRequestResult.Insufficient,
			ComboFailReason.NoRoomWhileInUse								=> ChargeRequestResult.NoRoomWhileInUse,
			ComboFailReason.InProgress										=> ChargeRequestResult.Throttled,
			ComboFailReason.NotFound or ComboFailReason.InvalidAmount		=> ChargeRequestResult.InvalidRequest,
			_																=> ChargeRequestResult.DbError,
		};
	}

	/// <summary>
	/// Cancels a seat's own Pending request and reports why it failed otherwise.
	/// </summary>
	private static async Task<ChargeRequestResult> cancelAsync(string accountId, string chargeId)
	{
		// A malformed id is rejected before any database call.
		if (!ObjectIdText.isValid(chargeId)) return ChargeRequestResult.InvalidRequest;

		try
		{
			// 본인 요청만 끊는다.좌석 ID만으로 다른 손님의 요청을 취소할 수 있게 두지 않는다.
			ChargeRequest? existing									= await wCollectionBase2<ChargeRequest>.getById<string>(chargeId);
			// An unknown id gives NotCancelable, not Forbidden.
			if (existing == null) return ChargeRequestResult.NotCancelable;
			// Ordinal comparison, so ids must match exactly, including case.
			if (!string.Equals(existing._accountId, accountId, StringComparison.Ordinal))
			{
				return ChargeRequestResult.Forbidden;
			}

			// 접수 상태만 취소한다.처리 중인 요청은 건드리지 않는다.
			ChargeRequest? request									= await wCollectionBase2<ChargeRequest>.updateAndGet(
				wCollectionBase2<ChargeRequest>.Fid<string>(chargeId) & F.Eq(i => i.state, (int)State.Pending),
				isUpsert: false,
				getBefore: false,
				U.Set(i => i.state, (int)State.Canceled)
					.Set(i => i.resolvedAt, DateTime.UtcNow));
			// Null here means the request left Pending after the ownership check, for example
			// because a counter claimed it, so it is no longer cancelable.
			if (request == null) return ChargeRequestResult.NotCancelable;

			// The cache is only changed after the database update succeeded.
			ChargeRequestCache.remove(request);

			wLogger.log("[Charge] The customer canceled a charge request. (seat=" + request.seatNumber +
				", loginId=" + request.loginId + ", amount=" + request.amount + ")");
			return ChargeRequestResult.Ok;
		}
		catch (Exception ex)
		{
			wLogger.log(ex, "[Charge] Failed to cancel a charge request. (chargeId=" + chargeId + ")");
			return ChargeRequestResult.DbError;
		}
	}



	#region Service.
	/// <summary>처리 권한 잡기 결과</summary>
	public class ClaimResult
	{
		/// <summary>
		/// A null request without isError means the claim lost: the request was already linked, no
		/// longer Pending, or not found.
		/// </summary>
		public ChargeRequest? request;
		/// <summary>
		/// Set only when the database is not ready or the update threw.
		/// </summary>
		public bool isError;
	}

	/// <summary>승인 완료 표시 결과</summary>
	public class ApproveMark
	{
		/// <summary>
		/// False when the database is unavailable, the request was already linked, or the update
		/// threw.
		/// </summary>
		public bool isOk;
		/// <summary>승인 돈이 들어오는 동안 손님이 접수를 취소했다</summary>
		public bool wasCanceled;
	}



	/// <summary>처리 권한을 잡는다</summary>
	public static async Task<ClaimResult> claimAsync(ChargeRequest request)
	{
		// An error here tells the caller the claim was never tried, not that another counter won
		// it.
		if (!Global.isDbReady) return new ClaimResult { isError = true };
		// 이미 장부 행에 연결된 요청은 잡지 않는다.
		if (!string.IsNullOrEmpty(request._ledgerId)) return new ClaimResult();

		try
		{
			// Matches only while Pending, so of two counters claiming at once only one gets a
			// document back; the update records the claim time and the current counter account.
			ChargeRequest? claimed									= await wCollectionBase2<ChargeRequest>.updateAndGet(
				wCollectionBase2<ChargeRequest>.Fid<string>(request._id) & F.Eq(i => i.state, (int)State.Pending),
				isUpsert: false,
				getBefore: false,
				U.Set(i => i.state, (int)State.Approving)
					.Set(i => i.claimedAt, DateTime.UtcNow)
					.Set(i => i._counterAccountId, Global.currentAccount?._id));
			// The cache is updated only when this call won the claim.
			if (claimed != null) ChargeRequestCache.put(claimed, false);

			return new ClaimResult { request = claimed };
		}
		catch (Exception ex)
		{
			wLogger.log(ex, "[Charge] Failed to claim a charge request. (chargeId=" + request._id + ")");
			return new ClaimResult { isError = true };
		}
	}

	/// <summary>권한을 풀고 기다리게 돌린다</summary>
	public static async Task releaseAsync(ChargeRequest request)
	{
		// Without the database the claim stays in place until startup or expireStaleAsync returns
		// it to Pending.
		if (!Global.isDbReady) return;

		try
		{
			// Matches only a claim held by the current counter account, so a claim held by another
			// counter, or one already swept back to Pending, is left unchanged.
			ChargeRequest? released										= await wCollectionBase2<ChargeRequest>.updateAndGet(
				wCollectionBase2<ChargeRequest>.Fid<string>(request._id) & F.Eq(i => i.state, (int)State.Approving)
					& F.Eq(i => i._counterAccountId, Global.currentAccount?._id),
				isUpsert: false,
				getBefore: false,
				U.Set(i => i.state, (int)State.Pending)
					.Unset(i => i.claimedAt)
					.Unset(i => i._counterAccountId));
			// The cache gets the returned Pending document only when the release matched.
			if (released != null) ChargeRequestCache.put(released, false);
		}
		catch (Exception ex)
		{
			wLogger.log(ex, "[Charge] Failed to release a charge request. (chargeId=" + request._id + ")");
		}
	}

	/// <summary>승인 처리하고 장부 행으로의 연결을 남긴다</summary>
	public static async Task<ApproveMark> markApprovedAsync(ChargeRequest request, string ledgerId, long chargedAmount)
	{
		// Returns isOk false, so the caller must not treat the ledger row as linked.
		if (!Global.isDbReady) return new ApproveMark();

		try
		{
			// The filter checks only that no ledger row is linked, not the state, so a request
			// canceled or expired during approval is still marked Approved; getBefore returns the
			// earlier document so its state can be read below.
			ChargeRequest? marked									= await wCollectionBase2<ChargeRequest>.updateAndGet(
				wCollectionBase2<ChargeRequest>.Fid<string>(request._id) & F.Eq(i => i._ledgerId, (string?)null),
				isUpsert: false,
				getBefore: true,
				U.Set(i => i.state, (int)State.Approved)
					.Set(i => i.resolvedAt, DateTime.UtcNow)
					.Set(i => i._ledgerId, ledgerId)
					.Set(i => i.chargedAmount, chargedAmount)
					.Set(i => i._counterAccountId, Global.currentAccount?._id));

			// Null means the request already has a ledger row or the id does not exist, so nothing
			// is linked to this ledgerId.
			if (marked == null)
			{
				wLogger.log($"[Charge] The charge request was already linked to a ledger row. (chargeId={request._id}, ledgerId={ledgerId})");
				return new ApproveMark();
			}

			ChargeRequestCache.remove(marked);
			// marked holds the state before the update, so Canceled here means the customer
			// canceled while the charge was being made.
			bool wasCanceled											= marked.state == (int)State.Canceled;
			if (wasCanceled)
			{
				wLogger.log("[Charge] Approved a request the customer had canceled. (seat=" + marked.seatNumber +
					", loginId=" + marked.loginId + ", charged=" + chargedAmount + ")");
			}
			else
			{
				wLogger.log("[Charge] Approved a charge request. (seat=" + marked.seatNumber +
					", loginId=" + marked.loginId + ", requested=" + marked.amount + ", charged=" + chargedAmount + ")");
			}
			// The caller gets wasCanceled to handle money charged for a request the customer had
			// withdrawn.
			return new ApproveMark { isOk = true, wasCanceled = wasCanceled };
		}
		catch (Exception ex)
		{
			wLogger.log(ex, $"[Charge] Failed to mark a charge request approved. (chargeId={request._id}, ledgerId={ledgerId})");
			return new ApproveMark();
		}
	}

	/// <summary>거부 처리한다</summary>
	public static async Task<bool> rejectAsync(ChargeRequest request)
	{
		// Reports failure without touching the request while the database is unavailable.
		if (!Global.isDbReady) return false;

		try
		{
			// Combined with ChargeRequest.openFilter, so a request that filter no longer accepts
			// is not overwritten and the call returns false.
			ChargeRequest? rejected									= await wCollectionBase2<ChargeRequest>.updateAndGet(
				wCollectionBase2<ChargeRequest>.Fid<string>(request._id) & ChargeRequest.openFilter,
				isUpsert: false,
				getBefore: false,
				U.Set(i => i.state, (int)State.Rejected)
					.Set(i => i.resolvedAt, DateTime.UtcNow)
					.Set(i => i._counterAccountId, Global.currentAccount?._id));
			if (rejected == null) return false;

			// Removed from the cache before logging, so a logging failure still leaves the cache
			// matching the database.
			ChargeRequestCache.remove(rejected);

			// 거부 기록을 남긴다.
			SystemLog.write(SystemLogAction.ChargeRejected, rejected.loginId, null,
				new Dictionary<string, long> { ["amount"] = rejected.amount },
				_accountId: rejected._accountId, refKind: SystemLogRef.ChargeRequest, _refId: rejected._id);

			wLogger.log("[Charge] Rejected a charge request. (seat=" + rejected.seatNumber +
				", loginId=" + rejected.loginId + ", amount=" + rejected.amount + ")");
			// True only when this call changed the request to Rejected.
			return true;
		}
		catch (Exception ex)
		{
			wLogger.log(ex, "[Charge] Failed to reject a charge request. (chargeId=" + request._id + ")");
			return false;
		}
	}

	/// <summary>시작할 때 켜둔 요청을 읽고 남은 처리를 푼다</summary>
	public static void loadOnStartup()
	{
		try
		{
			// Runs the async load on the thread pool and blocks until done, so startup continues
			// only after claims are released and the cache is loaded.
			Task.Run(loadOnStartupAsync).GetAwaiter().GetResult();
		}
		catch (Exception ex)
		{
			// A failure is logged and startup continues with whatever the cache holds.
			wLogger.log(ex, "[Charge] Failed to load charge requests.");
		}
	}

	private static async Task loadOnStartupAsync()
	{
		// Claims are released first, so the cache loads them as Pending instead of as claims held
		// by a run that has ended.
		await releaseAllApprovingAsync();
		await ChargeRequestCache.loadAsync();
	}

	/// <summary>이전 실행이 남긴 처리 표시를 모두 푼다</summary>
	private static async Task releaseAllApprovingAsync()
	{
		try
		{
			// Only claims without a ledger row go back to Pending; linked requests keep their
			// state.
			long released											= getModifiedCount(await wCollectionBase2<ChargeRequest>.updateMany(
				F.Eq(i => i.state, (int)State.Approving) & F.Eq(i => i._ledgerId, (string?)null),
				isUpsert: false,
				U.Set(i => i.state, (int)State.Pending)
					.Unset(i => i.claimedAt)
					.Unset(i => i._counterAccountId)));
			// Logs only when at least one claim was released.
			if (released > 0) wLogger.log($"[Charge] Released claims left by the previous run. (count={released})");
		}
		catch (Exception ex)
		{
			// A failure here is logged and startup still goes on to load the cache.
			wLogger.log(ex, "[Charge] Failed to release stale claims on startup.");
		}
	}

	/// <summary>오래된 요청을 만료시키고 남은 처리 표시를 푼다</summary>
	public static async Task expireStaleAsync(DateTime nowUtc)
	{
		// Nothing is expired or released while the database is unavailable.
		if (!Global.isDbReady) return;

		try
		{
			// Pending requests older than 30 minutes match, e.g. with nowUtc 12:00 every request
			// made before 11:30 expires.
			FilterDefinition<ChargeRequest> expireFilter				= F.Eq(i => i.state, (int)State.Pending)
				& F.Lt(i => i.requestedAt, nowUtc.AddMinutes(-30));
			// The requests are read before the update so an expiry log can be written for each one
			// afterwards.
			List<ChargeRequest> expiring								= await wCollectionBase2<ChargeRequest>.getList(expireFilter, null, null);

			// Uses the same filter as the read, and nowUtc as the resolve time so all requests
			// expired in one pass share it.
			long expired											= getModifiedCount(await wCollectionBase2<ChargeRequest>.updateMany(
				expireFilter,
				isUpsert: false,
				U.Set(i => i.state, (int)State.Expired).Set(i => i.resolvedAt, nowUtc)));

			// 만료되는 요청마다 기록을 남긴다.
			foreach (var item in expiring)
			{
				SystemLog.write(SystemLogAction.ChargeExpired, item.loginId, null,
					new Dictionary<string, long> { ["amount"] = item.amount },
					_accountId: item._accountId, refKind: SystemLogRef.ChargeRequest, _refId: item._id,
					isSelfService: true);
			}

			// 처리 중으로 30분 넘게 남은 요청을 다시 접수 상태로 돌린다.
			long swept												= getModifiedCount(await wCollectionBase2<ChargeRequest>.updateMany(
				F.Eq(i => i.state, (int)State.Approving) & F.Eq(i => i._ledgerId, (string?)null)
				& F.Lt(i => i.claimedAt, nowUtc.AddMinutes(-30)),
				isUpsert: false,
				U.Set(i => i.state, (int)State.Pending)
					.Unset(i => i.claimedAt)
					.Unset(i => i._counterAccountId)));
			// Nothing changed, so the cache reload is skipped.
			if (expired + swept == 0) return;

			wLogger.log($"[Charge] Swept stale charge requests. (expired={expired}, released={swept})");
			// Refreshes the cache so it drops expired requests and shows released claims as
			// Pending.
			await reloadCacheAsync();
		}
		catch (Exception ex)
		{
			// A failed pass is only logged; the next pass repeats the same filters.
			wLogger.log(ex, "[Charge] Failed to sweep stale charge requests.");
		}
	}


	/// <summary>변경된 개수를 읽는다</summary>
	private static long getModifiedCount(UpdateResult? result)
	{
		// Gives 0 when there is no result or the server reports no modified count, so callers can
		// add the counts safely.
		return result?.IsModifiedCountAvailable == true ? result.ModifiedCount : 0;
	}

	/// <summary>캐시를 다시 읽는다</summary>
	public static async Task reloadCacheAsync()
	{
		// The cache is left as it is while the database is unavailable.
		if (!Global.isDbReady) return;

		// 조회 전에 잡은 시각으로 캐시를 갱신한다.
		DateTime startedUtc												= DateTime.UtcNow;
		try
		{
			// startedUtc is taken before the query, so the cache is synced with a time no later
			// than the data it receives.
			ChargeRequestCache.syncOpen(await ChargeRequest.getOpenList(), startedUtc);
		}
		catch (Exception ex)
		{
			// A failed reload is only logged and the cache keeps its previous entries.
			wLogger.log(ex, "[Charge] Failed to reload the charge request cache.");
		}
	}
	#endregion
}
