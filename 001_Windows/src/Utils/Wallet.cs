namespace BelvoVex.Utils;

/// <summary>지갑 조작 결과</summary>
public class WalletResult {
	/// <summary>성공 여부</summary>
	public bool isOk { get; init; }
	/// <summary>실패 사유 (성공 시 None)</summary>
	public WalletFailReason reason { get; init; }
	/// <summary>생성된 Ledger _id (환불 등 역추적용)</summary>
	public string? ledgerId { get; init; }
	/// <summary>충전 후 메인 잔액</summary>
	public long mainAfter { get; init; }
	/// <summary>충전 후 보너스 잔액</summary>
	public long bonusAfter { get; init; }

	/// <summary>
	/// Also used on failed results, where both balances are 0, so this returns 0 rather than a real
	/// balance. Example: mainAfter 700 and bonusAfter 300 give 1000.
	/// </summary>
	public long getRemainMoney() => mainAfter + bonusAfter;

	public static WalletResult ok(string ledgerId, long mainAfter, long bonusAfter) {
		return new WalletResult() { isOk = true, ledgerId = ledgerId, mainAfter = mainAfter, bonusAfter = bonusAfter };
	}

	/// <summary>
	/// Only reason is set. isOk stays false, ledgerId is null and both balances are 0, so balances
	/// must not be read from a failed result.
	/// </summary>
	public static WalletResult fail(WalletFailReason reason) {
		return new WalletResult() { reason = reason };
	}

	/// <summary>실패 사유를 표시 문구(L.i)로 반환</summary>
	public string getMessage() => reason switch {
		WalletFailReason.NotFound => L.i["Wallet_FailNotFound"],
		WalletFailReason.Insufficient => L.i["Wallet_FailInsufficient"],
		WalletFailReason.InvalidAmount => L.i["Wallet_FailInvalidAmount"],
		WalletFailReason.InvalidType => L.i["Wallet_FailInvalidType"],
		WalletFailReason.RefundExceeded => L.i["Wallet_FailRefundExceeded"],
		WalletFailReason.SameAccount => L.i["Wallet_FailSameAccount"],
		WalletFailReason.InUse => L.i["Wallet_FailInUse"],
		WalletFailReason.NoRoom => L.i["Wallet_FailNoRoom"],
		WalletFailReason.DbError => L.i["Wallet_FailDbError"],
		_ => "",
	};
}

/// <summary>양도 결과. 두 차감/입금은 한 트랜잭션 — 필수 거부/예외면
/// 어떤 부분결과도 남지 않는다. 차감만 되고 입금이 실패한 롤백 보상 역시
/// 거부/예외면 양도 자체가 실패로 처리되고 isRollbackFailed=true</summary>
public class TransferResult {
	/// <summary>성공 여부</summary>
	public bool isOk { get; init; }
	/// <summary>실패 사유 (성공 시 None)</summary>
	public WalletFailReason reason { get; init; }
	/// <summary>발신측 결과 (차감 성공 시)</summary>
	public WalletResult? from { get; init; }
	/// <summary>수신측 결과 (입금 성공 시)</summary>
	public WalletResult? to { get; init; }
	/// <summary>보상 차감도 무잔액으로 실패 — 수동 정정 필요(이 트랜잭션은 롤백됨)</summary>
	public bool isRollbackFailed { get; init; }

	/// <summary>
	/// Both sides are required and reason keeps its default value, so isOk is the only success flag
	/// to check.
	/// </summary>
	public static TransferResult ok(WalletResult from, WalletResult to) {
		return new TransferResult() { isOk = true, from = from, to = to };
	}

	/// <summary>
	/// from may carry the sender's result on failure so the caller can see what happened on the
	/// debit side. to is always null here. isRollbackFailed changes getMessage to the rollback text
	/// whatever reason holds.
	/// </summary>
	public static TransferResult fail(WalletFailReason reason, WalletResult? from = null,
		bool isRollbackFailed = false) {
		return new TransferResult() { reason = reason, from = from, isRollbackFailed = isRollbackFailed };
	}

	/// <summary>실패 사유를 표시 문구(L.i)로 반환</summary>
	public string getMessage() => isRollbackFailed
		? L.i["Wallet_FailRollback"]
		: new WalletResult() { reason = reason }.getMessage();
}

/// <summary>한 회원 지갑의 원장 합산 대조 결과</summary>
public class WalletAudit {
	/// <summary>회원 _accountId</summary>
	public string? _accountId { get; init; }
	/// <summary>지갑 본문 HMAC 서명 검증 결과</summary>
	public bool isWalletSigValid { get; init; }
	/// <summary>서명 위조 의심 원장 수(서명 불일치 또는 원장 서명 없음)</summary>
	public int badLedgerCount { get; init; }
	/// <summary>대조에 쓰인 원장 수</summary>
	public int ledgerCount { get; init; }
	/// <summary>real 원장 delta 합 (main)</summary>
	public long ledgerMainSum { get; init; }
	/// <summary>real 원장 delta 합 (bonus)</summary>
	public long ledgerBonusSum { get; init; }
	/// <summary>현재 지갑 main</summary>
	public long walletMain { get; init; }
	/// <summary>현재 지갑 bonus</summary>
	public long walletBonus { get; init; }
	/// <summary>미기록 충전(원장 없이 변경된 양, main)</summary>
	public long unloggedMain { get; init; }
	/// <summary>미기록 충전(원장 없이 변경된 양, bonus)</summary>
	public long unloggedBonus { get; init; }

	/// <summary>합산 일치 여부</summary>
	public bool isSumMatched => ledgerMainSum == walletMain + unloggedMain
		&& ledgerBonusSum == walletBonus + unloggedBonus;
	/// <summary>전체 정상</summary>
	public bool isOk => isWalletSigValid && badLedgerCount == 0 && isSumMatched;
}
