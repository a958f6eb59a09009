/*
 * Builds who a product sale is for: an account with its seat, or a walk-in with no account.
 * fromClient takes the seat from a client that has an id and otherwise falls back to from, which
 * reads the seat from the account's cached session.
 */
using BelvoVex.Models;

namespace BelvoVex.Utils;

//! 상품 판매 대상 — 계정/좌석 정보 (계정이 없으면 현장 판매)
public class ProductSellTarget
{
    public string? _accountId { get; init; }
    public string? _clientId  { get; init; }
    public int     seatNumber { get; init; }
    public string? seatName   { get; init; }

    /// <summary>
    /// Only the account decides walk-in, so fromClient with a client but an empty accountId gives a
    /// walk-in that still has a seat.
    /// </summary>
    public bool isWalkIn => string.IsNullOrEmpty(_accountId);

    public static ProductSellTarget walkIn() {
        return new ProductSellTarget();
    }

    //! 계정의 현재 세션에서 좌석 정보를 찾아 대상 생성
    public static ProductSellTarget @from(string accountId) {
        // With no cached session, seatNumber becomes 0 and the client id and seat name stay null.
        var session = SessionCache.getByAccountId(accountId);
        return new ProductSellTarget {
            _accountId = string.IsNullOrEmpty(accountId) ? null : accountId,
            _clientId  = session?._clientId,
            seatNumber = session?.seatNumber ?? 0,
            seatName   = session?.seatName,
        };
    }

    //! 좌석(클라이언트) 정보로 대상 생성 — 클라이언트가 없으면 계정 기준
    public static ProductSellTarget fromClient(ClientLocal? client, string accountId) {
        if (client == null || string.IsNullOrEmpty(client._id)) return @from(accountId);

        return new ProductSellTarget {
            _accountId = string.IsNullOrEmpty(accountId) ? null : accountId,
            _clientId  = client._id,
            seatNumber = client.number,
            seatName   = string.IsNullOrEmpty(client.name) ? null : client.name,
        };
    }
}
