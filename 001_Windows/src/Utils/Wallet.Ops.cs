using System.Security.Cryptography;
using System.Text;
using BelvoVex.Models;
using Lanrenor;
using MongoDB.Bson;
using MongoDB.Driver;
using norveRio;

namespace BelvoVex.Utils;

/// <summary>
/// 회원 지갑(main/bonus)의 모든 변동. 지갑 본문과 원장 행은 HMAC으로 서명한다.
/// 지갑은 이전 값이 그대로일 때만 바뀐다(낙관적 갱신) — 동시에 바뀌면 다시 읽어 재시도한다.
/// 지갑을 먼저 바꾸고 원장을 쓴다. 원장 쓰기가 실패하면 지갑을 되돌린다.
/// </summary>
public static class Wallet {
	const int _retries = 5;

	static readonly Lazy<byte[]> _key = new(() =>
		SHA256.HashData(Global.encDec.encrypt(Encoding.UTF8.GetBytes("LANRENOR|wallet")) ?? Encoding.UTF8.GetBytes("LANRENOR|wallet")));

	// ============================
	// === 서명                 ===
	// ============================

	/// <summary>지갑 본문 서명 (계정 _id, main, bonus)</summary>
	public static string signWallet(ClientAccount account) =>
		hmac($"W|{account._id}|{account.walletMain}|{account.walletBonus}");

	/// <summary>지갑 서명 검증. 한 번도 움직이지 않은 빈 지갑(서명 없음, 0/0)은 정상.</summary>
	public static bool verifyWallet(ClientAccount account) {
		if (string.IsNullOrEmpty(account.walletSig))
			return account.walletMain == 0 && account.walletBonus == 0;
		return fixedEquals(account.walletSig, signWallet(account));
	}

	/// <summary>원장 행 서명 (금액·수단·시각·연결 포함)</summary>
	public static string signLedger(Ledger ledger) =>
		hmac($"L|{ledger._id}|{ledger._accountId}|{ledger.type}|{ledger.method}|{ledger.mainDelta}|{ledger.bonusDelta}|" +
			$"{ledger.mainAfter}|{ledger.bonusAfter}|{ledger.amount}|{ledger._refId}|{ledger._peerAccountId}|{Billing.toEpochMs(ledger.recordDate)}");

	public static bool verifyLedger(Ledger ledger) =>
		!string.IsNullOrEmpty(ledger.sig) && fixedEquals(ledger.sig, signLedger(ledger));

	static string hmac(string text) =>
		Convert.ToBase64String(HMACSHA256.HashData(_key.Value, Encoding.UTF8.GetBytes(text)));

	static bool fixedEquals(string a, string b) =>
		CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(a), Encoding.ASCII.GetBytes(b));

	// ============================
	// === 조회                 ===
	// ============================

	/// <summary>진행 중 세션이 아직 지갑에서 가져가지 않은 요금 — 회수·지출이 침범할 수 없는 몫</summary>
	public static long getSessionReserve(string accountId) {
		Session? session = SessionCache.getByAccountId(accountId);
		if (session == null || session.isStaff())
			return 0L;
		return session.getPendingCostAt(session.getBillingNowMs(Billing.nowMs()));
	}

	/// <summary>amount를 지갑에서 쓸 수 있는지. 잔액 부족은 Insufficient, 세션 몫 때문이면 NoRoom.</summary>
	public static async Task<WalletFailReason> checkSpendRoomAsync(string accountId, long amount) {
		if (amount <= 0)
			return WalletFailReason.None;
		ClientAccount? account;
		try { account = await ClientAccount.getById(accountId); }
		catch (Exception ex) {
			wLogger.log(ex, $"[Wallet] Failed to read a wallet. (accountId={accountId})");
			return WalletFailReason.DbError;
		}
		if (account == null)
			return WalletFailReason.NotFound;
		long balance = account.walletMain + account.walletBonus;
		if (balance < amount)
			return WalletFailReason.Insufficient;
		if (balance - amount < getSessionReserve(accountId))
			return WalletFailReason.NoRoom;
		return WalletFailReason.None;
	}

	// ============================
	// === 카운터 조작          ===
	// ============================

	public static async Task<WalletResult> chargeAsync(string accountId, PayMethod method, long amount, string? note, List<AutoNoteItem>? autoNotes = null) {
		if (amount <= 0) return WalletResult.fail(WalletFailReason.InvalidAmount);
		WalletResult r = await applyAsync(accountId, LedgerType.Charge, method, amount, 0, note, null, null, null, false, autoNotes);
		writeLog(r, SystemLogAction.Charge, accountId, amount, method);
		return r;
	}

	public static async Task<WalletResult> chargeRevokeAsync(string accountId, PayMethod method, long amount, string? note, List<AutoNoteItem>? autoNotes = null) {
		if (amount <= 0) return WalletResult.fail(WalletFailReason.InvalidAmount);
		WalletResult r = await applyAsync(accountId, LedgerType.ChargeRevoke, method, -amount, 0, note, null, null, null, false, autoNotes);
		writeLog(r, SystemLogAction.ChargeRevoke, accountId, amount, method);
		return r;
	}

	public static async Task<WalletResult> bonusAsync(string accountId, long amount, string? note) {
		if (amount <= 0) return WalletResult.fail(WalletFailReason.InvalidAmount);
		WalletResult r = await applyAsync(accountId, LedgerType.Bonus, PayMethod.None, 0, amount, note, null, null, null, false, null);
		writeLog(r, SystemLogAction.Bonus, accountId, amount, PayMethod.None);
		return r;
	}

	public static async Task<WalletResult> bonusRevokeAsync(string accountId, long amount, string? note) {
		if (amount <= 0) return WalletResult.fail(WalletFailReason.InvalidAmount);
		WalletResult r = await applyAsync(accountId, LedgerType.BonusRevoke, PayMethod.None, 0, -amount, note, null, null, null, false, null);
		writeLog(r, SystemLogAction.BonusRevoke, accountId, amount, PayMethod.None);
		return r;
	}

	/// <summary>충전 한 건에서 돈을 돌려준다 — 그 충전의 남은 환불 가능액까지만.</summary>
	public static async Task<WalletResult> refundAsync(string accountId, PayMethod method, long amount, string? note, string refLedgerId, List<AutoNoteItem>? autoNotes) {
		if (amount <= 0) return WalletResult.fail(WalletFailReason.InvalidAmount);
		try {
			Ledger? charge = await Ledger.getById(refLedgerId);
			if (charge == null || charge._accountId != accountId || charge.type != (int)LedgerType.Charge)
				return WalletResult.fail(WalletFailReason.NotFound);
			if (amount > await Ledger.getRefundableById(refLedgerId))
				return WalletResult.fail(WalletFailReason.RefundExceeded);
		}
		catch (Exception ex) {
			wLogger.log(ex, $"[Wallet] Failed to check a refund. (ledgerId={refLedgerId})");
			return WalletResult.fail(WalletFailReason.DbError);
		}
		WalletResult r = await applyAsync(accountId, LedgerType.Refund, method, -amount, 0, note, refLedgerId, null, null, false, autoNotes);
		writeLog(r, SystemLogAction.Refund, accountId, amount, method);
		return r;
	}

	/// <summary>main을 다른 회원에게 옮긴다. 입금이 실패하면 출금을 되돌린다.</summary>
	public static async Task<TransferResult> transferAsync(string fromId, string toId, long amount, string? note) {
		if (amount <= 0) return TransferResult.fail(WalletFailReason.InvalidAmount);
		if (string.Equals(fromId, toId, StringComparison.Ordinal)) return TransferResult.fail(WalletFailReason.SameAccount);

		WalletResult from = await applyAsync(fromId, LedgerType.TransferOut, PayMethod.Wallet, -amount, 0, note, null, null, toId, false, null);
		if (!from.isOk)
			return TransferResult.fail(from.reason);

		WalletResult to = await applyAsync(toId, LedgerType.TransferIn, PayMethod.Wallet, amount, 0, note, from.ledgerId, null, fromId, false, null);
		if (to.isOk)
			return TransferResult.ok(from, to);

		WalletResult back = await applyAsync(fromId, LedgerType.TransferCancel, PayMethod.Wallet, amount, 0, note, from.ledgerId, null, toId, false, null);
		if (!back.isOk)
			wLogger.log($"[Wallet] Failed to return a transfer whose deposit failed. Fix the wallet by hand. (from={fromId}, to={toId}, amount={amount}, ledgerId={from.ledgerId})");
		return TransferResult.fail(to.reason, from, isRollbackFailed: !back.isOk);
	}

	// ============================
	// === 판매·세션            ===
	// ============================

	/// <summary>
	/// 지갑을 mainDelta/bonusDelta만큼 바꾸고 원장 한 행을 쓴다. 지출은 잔액과 진행 중 세션 몫을 넘을 수 없다.
	/// </summary>
	public static async Task<WalletResult> applyAsync(string accountId, LedgerType type, PayMethod method, long mainDelta, long bonusDelta,
		string? note, string? refId, string? sessionId, string? peerAccountId, bool isSelfService, List<AutoNoteItem>? autoNotes) {
		if (string.IsNullOrEmpty(accountId)) return WalletResult.fail(WalletFailReason.NotFound);
		if (mainDelta == 0 && bonusDelta == 0) return WalletResult.fail(WalletFailReason.InvalidAmount);

		long reserve = mainDelta + bonusDelta < 0 ? getSessionReserve(accountId) : 0L;
		var (reason, account) = await moveAsync(accountId, mainDelta, bonusDelta, reserve, type);
		if (reason != WalletFailReason.None)
			return WalletResult.fail(reason);

		Ledger ledger = newLedger(accountId, type, method, note, autoNotes, isSelfService);
		ledger.mainDelta = mainDelta;
		ledger.bonusDelta = bonusDelta;
		ledger.mainAfter = account!.walletMain;
		ledger.bonusAfter = account.walletBonus;
		ledger._refId = refId;
		ledger._sessionId = sessionId;
		ledger._peerAccountId = peerAccountId;

		if (!await insertLedgerAsync(ledger)) {
			await moveAsync(accountId, -mainDelta, -bonusDelta, 0L, type, isRevert: true);
			return WalletResult.fail(WalletFailReason.DbError);
		}

		await SessionService.syncWalletAsync(accountId, account.walletMain, account.walletBonus);
		return WalletResult.ok(ledger._id, account.walletMain, account.walletBonus);
	}

	/// <summary>지갑을 거치지 않은 판매(현금·카드 등)의 원장 행. 금액은 amount에만 남는다.</summary>
	public static async Task<WalletResult> recordSaleAsync(string accountId, LedgerType type, PayMethod method, long amount, string? note,
		string? refId, List<AutoNoteItem>? autoNotes) {
		if (amount <= 0) return WalletResult.fail(WalletFailReason.InvalidAmount);
		ClientAccount? account = null;
		try {
			if (!string.IsNullOrEmpty(accountId)) account = await ClientAccount.getById(accountId);
		}
		catch (Exception ex) {
			wLogger.log(ex, $"[Wallet] Failed to read a wallet for a sale. (accountId={accountId})");
			return WalletResult.fail(WalletFailReason.DbError);
		}

		Ledger ledger = newLedger(string.IsNullOrEmpty(accountId) ? null : accountId, type, method, note, autoNotes, false);
		ledger.amount = amount;
		ledger.mainAfter = account?.walletMain ?? 0;
		ledger.bonusAfter = account?.walletBonus ?? 0;
		ledger._refId = refId;
		if (!await insertLedgerAsync(ledger))
			return WalletResult.fail(WalletFailReason.DbError);
		return WalletResult.ok(ledger._id, ledger.mainAfter, ledger.bonusAfter);
	}

	/// <summary>판매 한 건을 되돌린다. 지갑으로 낸 몫은 지갑으로, 나머지는 음수 금액 행으로. 이미 되돌린 판매는 그 행을 돌려준다.</summary>
	public static Task<WalletResult> cancelSaleAsync(string accountId, Ledger paid, LedgerType cancelType, string? note) =>
		reverseAsync(accountId, paid, cancelType, note, null);

	public static Task<WalletResult> cancelComboSaleAsync(string accountId, Ledger sale, string? note, List<AutoNoteItem>? autoNotes) =>
		reverseAsync(accountId, sale, LedgerType.ComboSaleCancel, note, autoNotes);

	static async Task<WalletResult> reverseAsync(string accountId, Ledger paid, LedgerType cancelType, string? note, List<AutoNoteItem>? autoNotes) {
		try {
			Ledger? done = await Ledger.get(Ledger.F.Eq(i => i._refId, paid._id) & Ledger.F.Eq(i => i.type, (int)cancelType));
			if (done != null)
				return WalletResult.ok(done._id, done.mainAfter, done.bonusAfter);
		}
		catch (Exception ex) {
			wLogger.log(ex, $"[Wallet] Failed to check a sale reversal. (ledgerId={paid._id})");
			return WalletResult.fail(WalletFailReason.DbError);
		}

		if (paid.mainDelta != 0 || paid.bonusDelta != 0) {
			WalletResult back = await applyAsync(accountId, cancelType, (PayMethod)paid.method, -paid.mainDelta, -paid.bonusDelta,
				note, paid._id, paid._sessionId, null, false, autoNotes);
			return back;
		}

		ClientAccount? account = null;
		try {
			if (!string.IsNullOrEmpty(accountId)) account = await ClientAccount.getById(accountId);
		}
		catch (Exception ex) {
			wLogger.log(ex, $"[Wallet] Failed to read a wallet for a reversal. (accountId={accountId})");
			return WalletResult.fail(WalletFailReason.DbError);
		}
		Ledger ledger = newLedger(paid._accountId, cancelType, (PayMethod)paid.method, note, autoNotes, false);
		ledger.amount = -paid.getAmount();
		ledger.mainAfter = account?.walletMain ?? 0;
		ledger.bonusAfter = account?.walletBonus ?? 0;
		ledger._refId = paid._id;
		if (!await insertLedgerAsync(ledger))
			return WalletResult.fail(WalletFailReason.DbError);
		return WalletResult.ok(ledger._id, ledger.mainAfter, ledger.bonusAfter);
	}

	/// <summary>세션 요금 한 틱 — 지갑만 줄이고 원장은 나중에 <see cref="writeUseLedgerAsync"/>로 모아 쓴다.</summary>
	public static async Task<WalletResult> consumeTickAsync(string accountId, long mainUse, long bonusUse) {
		if (mainUse < 0 || bonusUse < 0 || mainUse + bonusUse == 0) return WalletResult.fail(WalletFailReason.InvalidAmount);
		var (reason, account) = await moveAsync(accountId, -mainUse, -bonusUse, 0L, LedgerType.Use);
		if (reason != WalletFailReason.None)
			return WalletResult.fail(reason);
		return WalletResult.ok(null, account!.walletMain, account.walletBonus);
	}

	/// <summary>이미 지갑에서 빠진 세션 사용분을 원장 한 행으로 남긴다. 실패 시 null.</summary>
	public static async Task<string?> writeUseLedgerAsync(string accountId, long mainUsed, long bonusUsed, string? note, string? sessionId, List<AutoNoteItem>? autoNotes) {
		ClientAccount? account;
		try { account = await ClientAccount.getById(accountId); }
		catch (Exception ex) {
			wLogger.log(ex, $"[Wallet] Failed to read a wallet for a use row. (accountId={accountId})");
			return null;
		}
		if (account == null)
			return null;

		Ledger ledger = newLedger(accountId, LedgerType.Use, PayMethod.Wallet, note, autoNotes, true);
		ledger.mainDelta = -mainUsed;
		ledger.bonusDelta = -bonusUsed;
		ledger.mainAfter = account.walletMain;
		ledger.bonusAfter = account.walletBonus;
		ledger._sessionId = sessionId;
		return await insertLedgerAsync(ledger) ? ledger._id : null;
	}

	/// <summary>원장 한 행의 결제 수단을 바꾼다(금액은 그대로). 같은 수단이면 그대로 돌려준다.</summary>
	public static async Task<MethodChangeResult> changeMethodAsync(string ledgerId, PayMethod to) {
		if (!PayMethods.realMethods.Contains((int)to))
			return MethodChangeResult.fail(MethodChangeFailReason.InvalidMethod);
		Ledger? before;
		try { before = await Ledger.getById(ledgerId); }
		catch (Exception ex) {
			wLogger.log(ex, $"[Wallet] Failed to read a ledger row. (ledgerId={ledgerId})");
			return MethodChangeResult.fail(MethodChangeFailReason.DbError);
		}
		if (before == null) return MethodChangeResult.fail(MethodChangeFailReason.LedgerNotFound);
		if (!before.isMethodChangeable()) return MethodChangeResult.fail(MethodChangeFailReason.NotChangeable, before);
		if (!verifyLedger(before)) return MethodChangeResult.fail(MethodChangeFailReason.Tampered, before);
		if (before.method == (int)to) return MethodChangeResult.ok(before, before);

		try {
			if (await Ledger.isReversed(ledgerId)) return MethodChangeResult.fail(MethodChangeFailReason.Reversed, before);

			Ledger after = copyOf(before);
			after.method = (int)to;
			if (!before.isMethodChanged()) after.methodOrigin = before.method;
			after.methodChangedAt = DateTime.UtcNow;
			after._methodChangedBy = Global.currentAccount?._id;
			after.sig = signLedger(after);

			UpdateDefinition<Ledger> update = Ledger.U
				.Set(i => i.method, after.method)
				.Set(i => i.methodOrigin, after.methodOrigin)
				.Set(i => i.methodChangedAt, after.methodChangedAt)
				.Set(i => i._methodChangedBy, after._methodChangedBy)
				.Set(i => i.sig, after.sig);
			UpdateResult r = await Ledger.updateOne(Ledger.Fid(ledgerId) & Ledger.F.Eq(i => i.method, before.method) & Ledger.F.Eq(i => i.sig, before.sig), false, update);
			if (r.ModifiedCount == 0) return MethodChangeResult.fail(MethodChangeFailReason.Conflict, before);
			return MethodChangeResult.ok(before, after);
		}
		catch (Exception ex) {
			wLogger.log(ex, $"[Wallet] Failed to change a pay method. (ledgerId={ledgerId}, to={to})");
			return MethodChangeResult.fail(MethodChangeFailReason.DbError, before);
		}
	}

	// ============================
	// === 내부                 ===
	// ============================

	static Ledger copyOf(Ledger ledger) => new() {
		_id = ledger._id, _storeId = ledger._storeId, _accountId = ledger._accountId, type = ledger.type, method = ledger.method,
		mainDelta = ledger.mainDelta, bonusDelta = ledger.bonusDelta, mainAfter = ledger.mainAfter, bonusAfter = ledger.bonusAfter,
		amount = ledger.amount, _counterAccountId = ledger._counterAccountId, note = ledger.note, autoNotes = ledger.autoNotes,
		_refId = ledger._refId, _peerAccountId = ledger._peerAccountId, _sessionId = ledger._sessionId, methodOrigin = ledger.methodOrigin,
		methodChangedAt = ledger.methodChangedAt, _methodChangedBy = ledger._methodChangedBy, recordDate = ledger.recordDate, sig = ledger.sig,
	};

	/// <summary>읽은 값 그대로인지. 0 은 저장되지 않으므로(BsonIgnoreIfDefault) 필드가 없는 것도 0 이다.</summary>
	static FilterDefinition<ClientAccount> held(System.Linq.Expressions.Expression<Func<ClientAccount, long>> field, long value) =>
		value == 0 ? ClientAccount.F.Eq(field, 0) | ClientAccount.F.Exists(new ExpressionFieldDefinition<ClientAccount, long>(field), false) : ClientAccount.F.Eq(field, value);

	/// <summary>지갑 본문을 옮긴다. 빚(음수)이 되거나 세션 몫(reserve)을 침범하면 거부. 성공 시 바뀐 계정.</summary>
	static async Task<(WalletFailReason, ClientAccount?)> moveAsync(string accountId, long mainDelta, long bonusDelta, long reserve, LedgerType type, bool isRevert = false) {
		for (int attempt = 0; attempt < _retries; attempt++) {
			ClientAccount? account;
			try { account = await ClientAccount.getById(accountId); }
			catch (Exception ex) {
				wLogger.log(ex, $"[Wallet] Failed to read a wallet. (accountId={accountId})");
				return (WalletFailReason.DbError, null);
			}
			if (account == null || string.IsNullOrEmpty(account._id))
				return (WalletFailReason.NotFound, null);

			long main = account.walletMain, bonus = account.walletBonus;
			long newMain = main + mainDelta, newBonus = bonus + bonusDelta;
			if (!isRevert) {
				if (newMain < 0 || newBonus < 0)
					return (WalletFailReason.Insufficient, null);
				if (reserve > 0 && newMain + newBonus < reserve)
					return (WalletFailReason.NoRoom, null);
			}

			account.walletMain = newMain;
			account.walletBonus = newBonus;
			string sig = signWallet(account);

			UpdateDefinition<ClientAccount> update = ClientAccount.U
				.Set(i => i.walletMain, newMain)
				.Set(i => i.walletBonus, newBonus)
				.Set(i => i.walletSig, sig);
			switch (type) {
				case LedgerType.Charge: case LedgerType.ChargeRevoke: case LedgerType.Refund:
					update = update.Inc(i => i.chargedNet, mainDelta); break;
				case LedgerType.Bonus: case LedgerType.BonusRevoke:
					update = update.Inc(i => i.bonusPaidNet, bonusDelta); break;
				case LedgerType.TransferOut:
					update = update.Inc(i => i.transferredOut, -mainDelta); break;
				case LedgerType.TransferCancel:
					update = update.Inc(i => i.transferredOut, -mainDelta); break;
				case LedgerType.Use: case LedgerType.ProductSale: case LedgerType.ComboSale: case LedgerType.ComboExchange:
				case LedgerType.ProductSaleCancel: case LedgerType.ComboSaleCancel:
					update = update.Inc(i => i.usedTotal, -(mainDelta + bonusDelta)); break;
			}

			try {
				UpdateResult r = await ClientAccount.updateOne(
					ClientAccount.Fid(accountId) & held(i => i.walletMain, main) & held(i => i.walletBonus, bonus),
					false, update);
				if (r.ModifiedCount == 1)
					return (WalletFailReason.None, account);
			}
			catch (Exception ex) {
				wLogger.log(ex, $"[Wallet] Failed to write a wallet. (accountId={accountId}, type={type})");
				return (WalletFailReason.DbError, null);
			}
		}

		wLogger.log($"[Wallet] Gave up a wallet change after repeated conflicts. (accountId={accountId}, type={type})");
		return (WalletFailReason.InUse, null);
	}

	static Ledger newLedger(string? accountId, LedgerType type, PayMethod method, string? note, List<AutoNoteItem>? autoNotes, bool isSelfService) {
		string? trimmed = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
		if (trimmed != null && trimmed.Length > Ledger.maxNoteLength) trimmed = trimmed[..Ledger.maxNoteLength];
		return new Ledger {
			_id = ObjectId.GenerateNewId().ToString(),
			_storeId = Global.settings.storeId,
			_accountId = accountId,
			type = (int)type,
			method = (int)method,
			_counterAccountId = isSelfService ? null : Global.currentAccount?._id,
			note = trimmed,
			autoNotes = autoNotes == null || autoNotes.Count == 0 ? null : autoNotes,
			recordDate = Billing.fromEpochMs(Billing.nowMs()),
		};
	}

	static async Task<bool> insertLedgerAsync(Ledger ledger) {
		ledger.sig = signLedger(ledger);
		try {
			await Ledger.insert(ledger);
			return true;
		}
		catch (Exception ex) {
			wLogger.log(ex, $"[Wallet] Failed to write a ledger row. (accountId={ledger._accountId}, type={(LedgerType)ledger.type})");
			return false;
		}
	}

	static void writeLog(WalletResult result, SystemLogAction action, string accountId, long amount, PayMethod method) {
		if (!result.isOk)
			return;
		_ = Task.Run(async () => {
			string? loginId = null;
			try { loginId = (await ClientAccount.getById(accountId))?.loginId; }
			catch (Exception ex) { wLogger.log(ex, $"[Wallet] Failed to read a login id for the log. (accountId={accountId})"); }
			SystemLog.write(action, loginId ?? accountId,
				numbers: new Dictionary<string, long> { ["amount"] = amount },
				codes: method == PayMethod.None ? null : new Dictionary<string, int> { ["method"] = (int)method },
				_accountId: accountId, refKind: SystemLogRef.Ledger, _refId: result.ledgerId);
		});
	}
}
