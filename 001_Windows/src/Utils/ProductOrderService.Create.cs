using Lanrenor;
using BelvoVex.Models;
using MongoDB.Bson;
using MongoDB.Driver;

using norveRio;

namespace BelvoVex.Utils;


public static partial class ProductOrderService {

  // 개요
  // 좌석에서 보낸 주문을 만든다. 좌석이 정한 orderId로 한 번만 만들어지며, 같은 요청이 다시 오면 그대로 성공이다.
  //	가격·이름은 저장된 상품 정보로 다시 정하고, 재고와 주문 제한 시간을 확인한다. 결제는 카운터가 맡을 때 받는다.
  static async Task<ProductOrderResult> ensureAsync(string clientId, string accountId, string? orderId, PayMethod method, List<SeatOrderLine> lines) {
    if (!ObjectIdText.isValid(orderId) || lines == null || lines.Count == 0 || lines.Count > 20)
    { return ProductOrderResult.InvalidRequest; }

    foreach (SeatOrderLine line in lines) {
      if (line.quantity <= 0 || line.quantity > 99)
      { return ProductOrderResult.InvalidRequest; }
    }

    try {
      ProductOrder? existing = await ProductOrder.getById(orderId!);
      if (existing != null) {
        return string.Equals(existing._accountId, accountId, StringComparison.Ordinal)
          ? ProductOrderResult.Ok
          : ProductOrderResult.Forbidden;
      }
    }
    catch (Exception ex) {
      wLogger.log(ex, $"[Order] Failed to look up a seat order. (orderId={orderId})");
      return ProductOrderResult.DbError;
    }

    // 같은 계정의 새 주문은 3초에 한 번만 받는다.
    if (!wCommon.isTimedout("OrderCreate:" + accountId, _createThrottleMs))
    { return ProductOrderResult.InvalidRequest; }

    (List<ProductOrderLine>? built, ProductOrderResult result) = await buildLinesAsync(lines);
    if (result != ProductOrderResult.Ok || built == null)
    { return result; }

    if (!ProductOrderLines.isValid(built))
    { return ProductOrderResult.InvalidProduct; }

    try {
      ProductService.StockShortage? shortage = await ProductService.findShortageAsync(built);
      if (shortage != null) {
        wLogger.log(shortage.isOrderBlocked
          ? $"[Order] Refused a seat order in the order-block time. (product={shortage.name}, ranges={shortage.rangesText})"
          : $"[Order] Refused a seat order over the remaining stock. (product={shortage.name}, requested={shortage.requested}, remain={shortage.remain})");
        return ProductOrderResult.InvalidProduct;
      }
    }
    catch (Exception ex) {
      wLogger.log(ex, "[Order] Failed to check the remaining stock for a seat order.");
      return ProductOrderResult.DbError;
    }

    ClientLocal? client = Prirafen.getClient(clientId);
    PayMethod wanted = method == PayMethod.None ? PayMethod.Cash : method;
    CreateResult created = await createCoreAsync(ProductOrderKind.SeatOrder, accountId, client?._id, client?.number ?? 0, client?.name,
      built, wanted, null, isSelfService: true, orderId: orderId);

    if (created.isCreated || created.isDuplicate)
    { return ProductOrderResult.Ok; }

    return ProductOrderResult.DbError;
  }


  // 개요
  // 주문 문서를 만들고 종류에 따라 다음 단계로 넘긴다.
  //	좌석 주문은 대기로 남고, 사은품은 준비 완료로, 카운터 판매는 결제(지갑) 또는 배달 때 결제로 넘어간다.
  //	지갑 결제가 거절되면 만든 주문을 지운다.
  static async Task<CreateResult> createCoreAsync(ProductOrderKind kind, string accountId, string? clientId, int seatNumber, string? seatName,
    List<ProductOrderLine> lines, PayMethod method, string? note, string? comboTicketId = null, List<AutoNoteItem>? autoNotes = null,
    bool isSelfService = false, string? orderId = null, int printCount = 0, DateTime? printedAt = null) {
    CreateResult result = new();
    if (!Global.isDbReady)
    { result.reason = WalletFailReason.DbError; return result; }

    if (!ProductOrderLines.isValid(lines)) {
      wLogger.log($"[Order] Refused an order with an invalid line structure. (kind={kind}, lines={lines.Count})");
      result.reason = WalletFailReason.InvalidAmount;
      return result;
    }

    long total = 0;
    foreach (ProductOrderLine line in lines)
    { total += line.getSubtotal(); }

    string? loginId = null;
    if (!string.IsNullOrEmpty(accountId)) {
      try { loginId = (await ClientAccount.getById(accountId))?.loginId; }
      catch (Exception ex) { wLogger.log(ex, $"[Order] Failed to read the member of a new order. (accountId={accountId})"); }
    }

    bool isGift = kind == ProductOrderKind.ComboGift || kind == ProductOrderKind.CounterGift;
    ProductOrder order = new ProductOrder {
      _id = string.IsNullOrEmpty(orderId) ? ObjectId.GenerateNewId().ToString() : orderId,
      _storeId = string.IsNullOrEmpty(Global.settings.storeId) ? null : Global.settings.storeId,
      _accountId = string.IsNullOrEmpty(accountId) ? null : accountId,
      _clientId = clientId,
      seatNumber = seatNumber,
      seatName = string.IsNullOrEmpty(seatName) ? null : seatName,
      loginId = loginId,
      lines = lines,
      totalAmount = total,
      method = (int)(isGift ? PayMethod.None : method),
      // 카운터가 만드는 주문은 만든 직원이 맡은 상태로 시작한다.
      state = (int)(kind == ProductOrderKind.SeatOrder ? ProductOrderState.Pending : ProductOrderState.Claiming),
      claimedAt = kind == ProductOrderKind.SeatOrder ? null : DateTime.UtcNow,
      _counterAccountId = kind == ProductOrderKind.SeatOrder || isSelfService ? null : Global.currentAccount?._id,
      kind = (int)kind,
      note = kind == ProductOrderKind.CounterSale || string.IsNullOrWhiteSpace(note) ? null : note.Trim(),
      autoNotes = autoNotes == null || autoNotes.Count == 0 ? null : autoNotes,
      _comboTicketId = comboTicketId,
      requestedAt = DateTime.UtcNow,
      printCount = printCount,
      printedAt = printedAt,
    };

    try {
      await ProductOrder.insert(order);
    }
    catch (MongoWriteException ex) when (ex.WriteError?.Category == ServerErrorCategory.DuplicateKey) {
      result.isDuplicate = true;
      return result;
    }
    catch (Exception ex) {
      wLogger.log(ex, $"[Order] Failed to create an order. (kind={kind}, accountId={accountId})");
      result.reason = WalletFailReason.DbError;
      return result;
    }

    result.isCreated = true;
    result.order = order;
    ProductOrderCache.put(order, true);

    if (kind == ProductOrderKind.SeatOrder) {
      SystemLog.write(SystemLogAction.OrderCreated, buildLogTarget(order), null,
        new Dictionary<string, long> { ["count"] = order.getMainLineCount(), ["amount"] = total }, null,
        order._accountId, SystemLogRef.ProductOrder, order._id, null, null, true, null);
      wLogger.log($"[Order] A seat ordered. (seat={seatNumber}, loginId={loginId}, lines={lines.Count}, total={total})");
      return result;
    }

    if (isGift) {
      MarkResult marked = await markPreparedAsync(order, null, PayMethod.None, isSelfService);
      result.isMarked = marked.isOk;
      if (marked.isOk) { result.order = await ProductOrder.getById(order._id) ?? order; }
      else { result.reason = WalletFailReason.DbError; }
      return result;
    }

    PrepareResult prepared = await prepareAsync(order, method, note);
    result.isPaid = prepared.isPaid;
    result.isMarked = prepared.isMarked;
    if (prepared.isDone) {
      result.order = await ProductOrder.getById(order._id) ?? order;
      return result;
    }

    // 결제가 거절된 판매는 남기지 않는다.
    result.reason = prepared.reason == WalletFailReason.None ? WalletFailReason.DbError : prepared.reason;
    if (await deleteDraftAsync(order._id)) {
      ProductOrderCache.remove(order);
      result.isRolledBack = true;
    }
    return result;
  }
}
