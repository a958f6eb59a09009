using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using norveRio;

using MongoDB.Bson;
using MongoDB.Driver;

using Lanrenor;
using BelvoVex.Models;

using wCommon		= norveRio.wCommon;

namespace BelvoVex.Utils;

public static partial class ChargeRequestService
{
	/// <summary>좌석의 충전·콤보 요청을 접수한다</summary>
	/// <remarks>
	/// 좌석이 정한 chargeId로 한 번만 만든다. 같은 요청이 다시 오면 그대로 성공이다.
	/// 지갑으로 사는 콤보는 접수 없이 바로 판다. 그 외에는 카운터가 승인할 요청으로 남긴다.
	/// </remarks>
	private static async Task<ChargeRequestResult> ensureAsync(ChargeRequestKind kind, string clientId, string accountId,
		string chargeId, long amount, PayMethod method, string comboId)
	{
		if (!ObjectIdText.isValid(chargeId)) return ChargeRequestResult.InvalidRequest;

		ClientLocal? client												= Prirafen.getClient(clientId);
		if (client == null || string.IsNullOrEmpty(client._id)) return ChargeRequestResult.InvalidRequest;

		try
		{
			ChargeRequest? existing										= await wCollectionBase2<ChargeRequest>.getById<string>(chargeId);
			if (existing != null)
			{
				return string.Equals(existing._accountId, accountId, StringComparison.Ordinal)
					? ChargeRequestResult.Ok
					: ChargeRequestResult.Forbidden;
			}
		}
		catch (Exception ex)
		{
			wLogger.log(ex, "[Charge] Failed to look up a charge request. (chargeId=" + chargeId + ")");
			return ChargeRequestResult.DbError;
		}

		Combo? combo													= null;
		if (kind == ChargeRequestKind.Combo)
		{
			if (!ObjectIdText.isValid(comboId)) return ChargeRequestResult.InvalidRequest;

			ChargeRequestResult loaded;
			(combo, loaded)												= await loadSellableComboAsync(client._id, comboId);
			if (combo == null) return loaded;

			// 같은 콤보를 이미 쓸 수 있으면 다시 팔지 않는다.
			if (await hasUsableTicketAsync(accountId, combo._id)) return ChargeRequestResult.AlreadyDone;

			if (method == PayMethod.Wallet) return await buyWithWalletAsync(client, accountId, chargeId, combo);
			amount														= combo.price;
		}
		else if (kind == ChargeRequestKind.Charge)
		{
			if (amount <= 0 || amount > Prirafen.getClientMaxCharge()) return ChargeRequestResult.InvalidRequest;
		}
		else
		{
			return ChargeRequestResult.InvalidRequest;
		}

		// 좌석에서 고를 수 있는 결제수단만 받는다.
		if (method == PayMethod.Wallet || method == PayMethod.None || !Prirafen.getClientPayMethods().Contains(method))
		{
			return ChargeRequestResult.InvalidRequest;
		}

		if (!wCommon.isTimedout("ChargeReq:" + client._id, _createThrottleMs)) return ChargeRequestResult.Throttled;

		string? loginId;
		try
		{
			loginId														= (await ClientAccount.getById(accountId))?.loginId;
		}
		catch (Exception ex)
		{
			wLogger.log(ex, "[Charge] Failed to read the member of a charge request. (accountId=" + accountId + ")");
			return ChargeRequestResult.DbError;
		}
		if (loginId == null) return ChargeRequestResult.Forbidden;

		ChargeRequest request											= new ChargeRequest
		{
			_id															= chargeId,
			_accountId													= accountId,
			_clientId													= client._id,
			loginId														= loginId,
			seatNumber													= client.number,
			seatName													= string.IsNullOrEmpty(client.name) ? null : client.name,
			kind														= (int)kind,
			amount														= amount,
			method														= (int)method,
			_comboId													= combo?._id,
			comboName													= combo?.name,
			state														= (int)ChargeRequestState.Pending,
			requestedAt													= DateTime.UtcNow,
		};

		try
		{
			await wCollectionBase2<ChargeRequest>.insert(request);
		}
		catch (MongoWriteException ex) when (ex.WriteError?.Category == ServerErrorCategory.DuplicateKey)
		{
			return ChargeRequestResult.Ok;
		}
		catch (Exception ex)
		{
			wLogger.log(ex, "[Charge] Failed to create a charge request. (seat=" + client.number + ", loginId=" + loginId + ")");
			return ChargeRequestResult.DbError;
		}

		ChargeRequestCache.put(request, true);

		SystemLog.write(SystemLogAction.ChargeRequested, loginId, combo == null ? null : new Dictionary<string, string> { ["combo"] = combo.name },
			new Dictionary<string, long> { ["amount"] = amount },
			new Dictionary<string, int> { ["method"] = (int)method },
			_accountId: accountId, refKind: SystemLogRef.ChargeRequest, _refId: request._id, isSelfService: true);

		wLogger.log("[Charge] A seat asked for a charge. (seat=" + client.number + ", loginId=" + loginId +
			", kind=" + kind + ", amount=" + amount + ", method=" + method + ")");
		return ChargeRequestResult.Ok;
	}
}
