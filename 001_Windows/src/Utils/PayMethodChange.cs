/*
 * Changes the pay method of one ledger row and reports the outcome as a MethodChangeResult.
 * applyAsync lets Wallet.changeMethodAsync change the row, then mirrors the new method onto the
 * orders of a product sale and touches each order account's cache, then writes a system log only
 * when the row actually changed. An order sync failure does not undo the ledger change; it turns
 * the result into OrderSyncFailed while keeping before and after.
 */
#nullable enable
using BelvoVex.Models;
using Lanrenor;
using System.Globalization;
using System.Linq;

namespace BelvoVex.Utils;

public class MethodChangeResult
{
	public bool isOk { get; init; }

	public MethodChangeFailReason reason { get; init; }

	public Ledger? before { get; init; }

	public Ledger? after { get; init; }

	public bool isLedgerChanged { get; init; }

	public static MethodChangeResult ok(Ledger before, Ledger after)
	{
		// isLedgerChanged compares references, not fields: when before and after are the same
		// instance the change counts as a no-op, and applyAsync writes no log.
		return new MethodChangeResult
		{
			isOk = true,
			before = before,
			after = after,
			isLedgerChanged = !ReferenceEquals(before, after),
		};
	}

	public static MethodChangeResult fail(MethodChangeFailReason reason, Ledger? before = null)
	{
		// A failure leaves isOk false, after null and isLedgerChanged false.
		return new MethodChangeResult { reason = reason, before = before };
	}

	/// <summary>Translated error message for the fail reason; empty when there is none.</summary>
	public string getMessage()
	{
		return reason switch
		{
			MethodChangeFailReason.LedgerNotFound => L.i["Pay_ChangeErrorNotFound"],
			MethodChangeFailReason.NotChangeable => L.i["Pay_ChangeErrorNotChangeable"],
			MethodChangeFailReason.Tampered => L.i["Pay_ChangeErrorTampered"],
			MethodChangeFailReason.Reversed => L.i["Pay_ChangeErrorReversed"],
			MethodChangeFailReason.Conflict => L.i["Pay_ChangeErrorConflict"],
			MethodChangeFailReason.OrderSyncFailed => L.i["Pay_ChangeErrorOrderSync"],
			MethodChangeFailReason.InvalidMethod or MethodChangeFailReason.DbError => L.i["Pay_ChangeErrorFailed"],
			_ => "",
		};
	}
}

/// <summary>
/// 선불 금고 수단 변경 단일 진입점.
/// Wallet.changeMethodAsync(ledger 1행) + ProductOrder 동기화 + 시스템 로그를 묶는다.
/// 원장이 바뀌지 않았으면(no-op) 로그를 쓰지 않는다. 주문 동기화 실패 시
/// 원장 행은 이미 저장됐다 — 호출자는 ok 케이스와 같은 닫기 흐름을 따라도 된다.
/// </summary>
public static class PayMethodChange
{
	/// <summary>Changes the pay method of a ledger row, syncs the orders of a product sale and writes the system log.</summary>
	public static async Task<MethodChangeResult> applyAsync(string ledgerId, PayMethod to)
	{
		var result = await Wallet.changeMethodAsync(ledgerId, to);
		// Failed results, or ones without a changed row, pass through as they are: nothing is
		// synced or logged.
		if (!result.isOk || result.after == null)
			return result;
		var ledger = result.after;
		List<ProductOrder> mirroredOrders = new();
		var isOrderSyncFailed = false;
		// Only product sale rows have orders to mirror; charges and other types skip this step.
		if (ledger.type == (int)LedgerType.ProductSale)
		{
			try
			{
				mirroredOrders = await ProductOrder.setMethodByLedgerIdAsync(ledger._id, to);
				foreach (var order in mirroredOrders)
					ProductOrderCache.touch(order._accountId);
			}
			catch (Exception ex)
			{
				// 원장이 단일 진실 원천 -> 다시 실행하면 행이 after에서 시작해 동기화가 맞춰진다.
				norveRio.wLogger.log(ex, $"[Order] Failed to sync the pay method of the orders for a changed ledger row. Retrying the same change fixes it. (ledgerId={ledger._id}, to={to})");
				// The exception is not rethrown, because the ledger row is already saved and its
				// log below must still be written.
				isOrderSyncFailed = true;
			}
		}
		if (result.isLedgerChanged)
			await writeLogAsync(result.before!, ledger, mirroredOrders.FirstOrDefault());
		// The new result keeps isOk false, so callers see OrderSyncFailed and its message while
		// still getting before and after.
		if (isOrderSyncFailed)
			return new MethodChangeResult
			{
				reason = MethodChangeFailReason.OrderSyncFailed,
				before = result.before,
				after = result.after,
				isLedgerChanged = result.isLedgerChanged,
			};
		return result;
	}

	private static async Task writeLogAsync(Ledger before, Ledger after, ProductOrder? order)
	{
		// Any type other than Charge and ProductSale is logged as a combo change.
		var action = (LedgerType)after.type switch
		{
			LedgerType.Charge => SystemLogAction.ChargeMethodChanged,
			LedgerType.ProductSale => SystemLogAction.OrderMethodChanged,
			_ => SystemLogAction.ComboMethodChanged,
		};
		// An order exists only for a product sale with at least one mirrored order; the first one
		// names the target.
		var target = order != null
			? ProductOrderService.buildLogTarget(order)
			: await getLoginIdAsync(after._accountId);
		// If neither the order nor a login id gives text, the target is the row's local record
		// time, for example "2024-03-05 14:30".
		if (string.IsNullOrEmpty(target))
			target = after.recordDate.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
		// The amount is logged as an absolute value; the codes hold the old and new method, and
		// the reference points to the order when there is one.
		SystemLog.write(
			action,
			target,
			texts: null,
			numbers: new Dictionary<string, long> { ["amount"] = Math.Abs(after.getAmount()) },
			codes: new Dictionary<string, int> { ["fromMethod"] = before.method, ["method"] = after.method },
			_accountId: after._accountId,
			refKind: order != null ? SystemLogRef.ProductOrder : SystemLogRef.Ledger,
			_refId: order != null ? order._id : after._id
		);
	}

	private static async Task<string?> getLoginIdAsync(string? accountId)
	{
		if (string.IsNullOrEmpty(accountId)) return null;
		// Lookup errors are logged and turned into null, so the caller falls back to the date
		// target.
		try
		{
			var account = await ClientAccount.getById(accountId);
			return account?.loginId;
		}
		catch (Exception ex)
		{
			norveRio.wLogger.log(ex, $"[Wallet] Failed to read a login id for the system log. (accountId={accountId})");
			return null;
		}
	}
}
