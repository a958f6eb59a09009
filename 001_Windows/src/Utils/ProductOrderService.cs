/*
 * Takes product orders from seats and from the counter and moves each order through Pending,
 * Claiming, Preparing, Delivered or Canceled. Seat requests enter through handleAsync, which turns
 * the session token into an account, dispatches to create, cancel or list, and then returns the
 * recent orders and wallet balances. Counter calls claim an order, edit its lines, take payment or
 * defer it, deliver it while applying stock, or cancel it with a refund and stock reversal. Every
 * state change is a conditional database update that matches only the expected current state, so a
 * null result means the order had already moved. Successful changes are mirrored into
 * ProductOrderCache and recorded with SystemLog and wLogger. At startup, leftover claims are
 * released before the cache is loaded.
 */
using System.Globalization;
using Lanrenor;
using BelvoVex.Models;
using MongoDB.Bson;
using MongoDB.Driver;

using norveRio;

namespace BelvoVex.Utils;


public static partial class ProductOrderService {
	const int _createThrottleMs = 3000;

	/// <summary>
	/// Look-back window for the recent list when the account has no open session, used by
	/// getAnchorUtc.
	/// </summary>
	const int _anchorHoursWithoutSession = 6;


  // 좌석에서 들어온 주문 요청. 생성·취소·목록을 나눠 처리하고 최근 목록과 지갑 잔액을 돌려준다.
  public static async Task<Outcome> handleAsync(ProductOrderMode mode, string clientId, string sessionToken, string orderId, PayMethod method, List<SeatOrderLine> lines) {
    // Checks run in order: database readiness, then token to account. Either failure returns at
    // once with an empty list and zero balances.
    if (!Global.isDbReady)
    { return Outcome.fail(ProductOrderResult.DbError); }

    // The account comes only from the session token, never from the request. Cancel checks
    // ownership against this account, and clientId is passed only to ensureAsync.
    string? accountId = ClientSession.getAccountId(sessionToken);
    if (string.IsNullOrEmpty(accountId))
    { return Outcome.fail(ProductOrderResult.Forbidden); }

    // Any mode outside the three known values yields InvalidRequest. Every mode still goes on to
    // load the list below, and List does no write and reports Ok.
    ProductOrderResult result = mode switch {
      ProductOrderMode.Ensure => await ensureAsync(clientId, accountId, orderId, method, lines),
      ProductOrderMode.Cancel => await cancelAsync(accountId, orderId),
      ProductOrderMode.List => ProductOrderResult.Ok,
      _ => ProductOrderResult.InvalidRequest
    };

    // The mode's result is kept whatever happens next. The balances stay 0 and the list stays
    // empty if the load below fails.
    Outcome outcome = new() { result = result };

    // A failure here is only logged. This way a create or cancel that already completed is not
    // reported as failed because the follow-up read threw.
    try {
      // Reads recent orders from the anchor returned by getAnchorUtc, passing 10 as the count
      // argument.
      outcome.list = await ProductOrder.getRecent(accountId, getAnchorUtc(accountId), 10);

      ClientAccount? account = await ClientAccount.getById(accountId);
      // A missing account leaves both balances at 0 instead of failing the call.
      if (account != null) {
        outcome.walletMain = account.walletMain;
        outcome.walletBonus = account.walletBonus;
      }
    }
    catch (Exception ex) {
      wLogger.log(ex, $"[Order] Failed to load the recent list. (accountId={accountId})");
    }

    return outcome;
  }

	// 개요
	// 좌석 화면에 보여줄 최근 주문 목록의 기준 시각.
	// 세션이 열려 있으면 그 시작 시각, 아니면 현재로부터 6시간 전.
  static DateTime getAnchorUtc(string? accountId) {
    Session? session = SessionCache.getByAccountId(accountId);
    if (session != null)
    { return session.startedAtUtc; }

    // With an open session, the anchor is its start time whatever the current time is. With no
    // session at 15:00 UTC, the anchor is 09:00 UTC (15 − 6).
    return DateTime.UtcNow.AddHours(-_anchorHoursWithoutSession);
  }


  // 개요
  // 주문 내용을 저장된 상품 정보로 다시 만든다.
  static async Task<(List<ProductOrderLine>? lines, ProductOrderResult result)>
    buildLinesAsync(List<SeatOrderLine> lines) {
    // A null product list stops the whole order with DbError.
    ProductService.ProductList? list = await ProductService.getListAsync();
    if (list == null)
    { return (null, ProductOrderResult.DbError); }

    // Products without an id are skipped. For a repeated id the indexer keeps the last product
    // seen.
    Dictionary<string, Product> map = new(list.products.Count);
    foreach (Product product in list.products) {
      if (!string.IsNullOrEmpty(product._id))
      {
        map[product._id] = product;
      }
    }


    // Maps unit id to display name, built the same way. A product whose unit id is blank or
    // unknown gets a null unit name.
    Dictionary<string, string> unitMap = new(list.units.Count);
    foreach (ProductUnit unit in list.units) {
      if (!string.IsNullOrEmpty(unit._id))
      {
        unitMap[unit._id] = unit.name;
      }
    }

    // Output keeps request order, and each main line is followed directly by its accepted sides.
    List<ProductOrderLine> result = new(lines.Count);

    foreach (SeatOrderLine line in lines) {
      // 단가나 이름을 보냈어도 저장된 상품 정보로 정한다. 모르는 상품이면 거절한다.
      if (string.IsNullOrEmpty(line.productId) || !map.TryGetValue(line.productId, out Product? product))
      {
        // A single blank or unknown product id rejects the whole request, and no partial list is
        // returned.
        return (null, ProductOrderResult.InvalidProduct);
      }


      // The main line's index is taken before it is added, so its side lines can point back to it
      // through sideOf. Example: one main with two sides fills indexes 0–2, so the next main gets
      // mainIndex 3.
      int mainIndex = result.Count;

      // Name, unit and price come from the stored product. Only the quantity is taken from the
      // request as sent.
      result.Add(new ProductOrderLine {
        _productId = product._id,
        name = product.name,
        unitName = getUnitName(product, unitMap),
        unitPrice = product.getSalePrice(),
        quantity = line.quantity
      });


      // A main line without sides needs no side matching.
      if (line.sides.Count == 0) 
      { continue; }


      // 허용된 곁들임 중 보낸 것만 메인 줄 뒤에 붙인다.
      Dictionary<string, int> sideMap = new(StringComparer.Ordinal);
      // A side id sent twice becomes one entry holding the last quantity, so the count check below
      // compares against distinct ids.
      foreach ((string id, int qty) in line.sides)
      {
        sideMap[id] = qty;
      }

      // Sides are added in the order of the allowed list, not the order of the request.
      List<Product> allowed = list.getSidesOf(product);
      int matched = 0;

      foreach (Product side in allowed) {
        if (!sideMap.TryGetValue(side._id, out int sideQty))
        { continue; }

        // 1회 최대 수량을 넘으면 거절한다.
        if (sideQty > side.getMaxPerOrder())
        { return (null, ProductOrderResult.InvalidProduct); }

        // The side quantity is per main unit, so it is multiplied. Example: 2 of a side on a main
        // of quantity 3 gives a side line of 6, while the per-order limit above is checked against
        // the 2.
        result.Add(new ProductOrderLine {
          _productId = side._id,
          name = side.name,
          unitName = getUnitName(side, unitMap),
          unitPrice = side.getSalePrice(),
          quantity = sideQty * line.quantity,
          sideOf = mainIndex
        });
        // Counts the requested sides that are allowed. Example: the request sends sides a and b
        // but only a is allowed, so matched is 1 against 2 and the whole order is rejected.
        matched++;
      }


      // 보낸 곁들임이 모두 허용된 게 아니면 통째로 거절한다.
      if (matched != sideMap.Count)
      { return (null, ProductOrderResult.InvalidProduct); }
    }

    return (result, ProductOrderResult.Ok);
  }

  /// <summary>
  /// Returns null when the product has no unit id or its unit is not in the current unit list.
  /// </summary>
  static string? getUnitName(Product product, Dictionary<string, string> unitMap) {
    if (string.IsNullOrEmpty(product._unitId) || !unitMap.TryGetValue(product._unitId, out string? name))
    { return null; }

    return name;
  }


  // 개요
  // 고객이 자기 주문을 취소한다. 아직 대기 중인 주문만 취소할 수 있다.
  static async Task<ProductOrderResult> cancelAsync(string? accountId, string? orderId) {
    // The id format is checked before any database read.
    if (!ObjectIdText.isValid(orderId))
    { return ProductOrderResult.InvalidRequest; }

    try {
      // 안내용 읽기. 조건부 갱신의 근거는 아래 쿼리다.
      ProductOrder? order = await ProductOrder.getById(orderId!);
      // A missing order is reported as NotCancelable, not as a separate not-found result.
      if (order == null)
      { return ProductOrderResult.NotCancelable; }

      // Uses an ordinal comparison of the order's owner with the session account. Another
      // account's order gets Forbidden.
      if (!string.Equals(order._accountId, accountId, StringComparison.Ordinal))
      { return ProductOrderResult.Forbidden; }


      // 그 사이 카운터가 맡았으면 갱신되지 않는다.
      ProductOrder? edited = await ProductOrder.updateAndGet(
        ProductOrder.Fid(orderId!) &
        ProductOrder.F.Eq(i => i.state, (int)ProductOrderState.Pending) &
        ProductOrder.F.Nin(i => i.kind, ProductOrderKinds.counterKinds),
        false, false,
        ProductOrder.U
          .Set(i => i.state, (int)ProductOrderState.Canceled)
          .Set(i => i.canceledAt, DateTime.UtcNow)
          .Set(i => i.canceledBy, 1)
          .Set(i => i.cancelReason, 1)
          .Set(i => i.canceledFromState, (int)ProductOrderState.Pending)
      );

      // Null means the conditional update matched nothing. Either the order left Pending after the
      // read above, or its kind is one of counterKinds, which a seat can never cancel here.
      if (edited == null)
      { return ProductOrderResult.NotCancelable; }

      // A canceled order is removed from the open-order cache.
      ProductOrderCache.remove(edited);

      SystemLog.write(SystemLogAction.OrderCanceled, buildLogTarget(edited), null,
        new Dictionary<string, long> { ["amount"] = edited.totalAmount }, null,
        edited._accountId, SystemLogRef.ProductOrder, edited._id, null, null, true, null);

      wLogger.log($"[Order] The customer canceled an order. (seat={edited.seatNumber}, loginId={edited.loginId}, total={edited.totalAmount})");
      return ProductOrderResult.Ok;
    }
    catch (Exception ex) {
      wLogger.log(ex, $"[Order] Failed to cancel a product order. (orderId={orderId})");
      return ProductOrderResult.DbError;
    }
  }


  // 개요
  // 카운터가 주문을 맡는다. Pending → Claiming.
  public static async Task<ClaimResult>
    claimAsync(ProductOrder order) {
    // A database problem sets isError. A result with a null order and isError false means the
    // order was not claimed, because it was not Pending or already had a ledger id.
    if (!Global.isDbReady)
    { return new ClaimResult { isError = true }; }

    // Uses the caller's copy of the order without reading the database.
    if (!string.IsNullOrEmpty(order._ledgerId)) {
      // 이미 결제된 주문은 맡지 않는다.
      return new ClaimResult();
    }

    try {
      // Matches only a Pending order. It records the current counter account so that releaseAsync
      // can later require the same one.
      ProductOrder? edited = await ProductOrder.updateAndGet(
        ProductOrder.Fid(order._id) &
        ProductOrder.F.Eq(i => i.state, (int)ProductOrderState.Pending),
        false, false,
        ProductOrder.U
          .Set(i => i.state, (int)ProductOrderState.Claiming)
          .Set(i => i.claimedAt, DateTime.UtcNow)
          .Set(i => i._counterAccountId, Global.currentAccount?._id)
      );

      // The cache is updated only when the claim succeeded.
      if (edited != null)
      { ProductOrderCache.put(edited); }

      return new ClaimResult { order = edited };
    }
    catch (Exception ex) {
      wLogger.log(ex, $"[Order] Failed to claim a product order. (orderId={order._id})");
      return new ClaimResult { isError = true };
    }
  }

  // 상황
  // 결제 창이 열리기 직전에 중단했다. 대기 상태로 되돌려 놓는다.
  public static async Task releaseAsync(ProductOrder order) {
    if (!Global.isDbReady)
    { return; }

    try {
      // The filter also requires the claim to belong to the current counter account. If another
      // account holds the claim, nothing changes and nothing is reported.
      ProductOrder? edited = await ProductOrder.updateAndGet(
        ProductOrder.Fid(order._id) &
        ProductOrder.F.Eq(i => i.state, (int)ProductOrderState.Claiming) &
        ProductOrder.F.Eq(i => i._counterAccountId, Global.currentAccount?._id),
        false, false,
        ProductOrder.U
          .Set(i => i.state, (int)ProductOrderState.Pending)
          .Unset(i => i.claimedAt)
          .Unset(i => i._counterAccountId)
      );

      if (edited != null)
      { ProductOrderCache.put(edited); }
    }
    catch (Exception ex) {
      // Failures are only logged, and the caller gets no signal either way.
      wLogger.log(ex, $"[Order] Failed to release a product order. (orderId={order._id})");
    }
  }

  // 개요
  // 맡은(2) 주문의 줄 구성을 고친다 - 수량 변경 / 품목 추가·삭제.
  //	결제가 연결된 주문은 고치지 않는다.
  public static async Task<EditResult> applyLinesAsync(ProductOrder order, List<ProductOrderLine> lines) {
    // A result with neither order nor shortage set means the database was not ready, the lines
    // were invalid, the state did not match, or an exception occurred.
    EditResult result = new();
    if (!Global.isDbReady)
    { return result; }

    if (!ProductOrderLines.isValid(lines)) {
      wLogger.log($"[Order] Refused an edit with an invalid line structure. (orderId={order._id}, lines={lines.Count})");
      return result;
    }

    // totalAmount는 줄 합에서 함께 계산한다.
    long total = 0;
    // The total is summed before any database work so that the lines and totalAmount are written
    // in one update and cannot disagree.
    foreach (ProductOrderLine line in lines) {
      total += line.getSubtotal();
    }

    try {
      // 재고와 주문 제한 시간을 다시 확인한다.
      ProductService.StockShortage? shortage = await ProductService.findShortageAsync(lines, order.lines);
      result.shortage = shortage;
      if (shortage != null) {
        wLogger.log(shortage.isOrderBlocked
          ? $"[Order] Refused an edit in the order-block time. (orderId={order._id}, product={shortage.name}, " +
          $"requested={shortage.requested}, owned={shortage.remain}, ranges={shortage.rangesText})"
          : $"[Order] Refused an edit over the remaining stock. (orderId={order._id}, product={shortage.name}, " +
          $"requested={shortage.requested}, remain={shortage.remain})");
        return result;
      }


      // Matches only while the order is still Claiming and has no ledger id. An order paid or
      // released in the meantime is left unchanged, and the result stays empty.
      ProductOrder? edited = await ProductOrder.updateAndGet(
        ProductOrder.Fid(order._id) &
        ProductOrder.F.Eq(i => i.state, (int)ProductOrderState.Claiming) &
        ProductOrder.F.Eq(i => i._ledgerId, null),
        false, false,
        ProductOrder.U
          .Set(i => i.lines, lines)
          .Set(i => i.totalAmount, total)
      );

      if (edited == null)
      { return result; }


      ProductOrderCache.put(edited);

      // count uses countMain, so side lines are not counted as items.
      SystemLog.write(SystemLogAction.OrderLinesChanged, buildLogTarget(edited), null,
        new Dictionary<string, long> {
          ["count"] = ProductOrderLines.countMain(lines),
          ["amount"] = total
        }, null, edited._accountId,
        SystemLogRef.ProductOrder, edited._id, null, null, false, null);

      wLogger.log($"[Order] The counter edited an order. (orderId={order._id}, lines={lines.Count}, total={total})");
      result.order = edited;
    }
    catch (Exception ex) {
      // After an exception, result.order stays null.
      wLogger.log(ex, $"[Order] Failed to edit a product order. (orderId={order._id})");
    }

    return result;
  }

  // 개요
  // 맡은 주문의 결제를 받고 준비 완료로 넘긴다.
  //	지갑 결제면 지갑에서 먼저 차감하고, 그 외 방식은 배달 때 받도록 결제 없이 넘긴다.
  public static async Task<PrepareResult> prepareAsync(ProductOrder order, PayMethod method, string? note) {
    // Which fields are set tells the caller the outcome: reason for refusals, isDeferred for
    // non-wallet methods, isPaid and ledgerId once money is taken, and isMarked for the state
    // change.
    PrepareResult result = new();
    if (!Global.isDbReady)
    { result.reason = WalletFailReason.DbError; return result; }

    // This check uses the caller's copy. The null-ledger filter inside markPreparedAsync is the
    // check made in the database.
    if (!string.IsNullOrEmpty(order._ledgerId)) {
      wLogger.log($"[Order] Refused a second payment on an order that already has a ledger row. (orderId={order._id})");
      result.reason = WalletFailReason.InvalidType;
      return result;
    }

    // Gift orders are never charged here. ensureComboGiftAsync moves them forward through
    // markPreparedAsync directly.
    if (order.isGift()) {
      wLogger.log($"[Order] Refused a payment on a gift order. (orderId={order._id})");
      result.reason = WalletFailReason.InvalidType;
      return result;
    }

    long amount = order.totalAmount;
    // Zero or negative totals are refused before any wallet or order change.
    if (amount <= 0) {
      result.reason = WalletFailReason.InvalidAmount;
      return result;
    }


    // For a non-wallet method, the order moves to Preparing with no ledger row, and the note is
    // stored on the order. The money is then taken in markDeliveredAsync.
    if (method != PayMethod.Wallet) {
      // 지갑 밖 결제는 고객 지갑을 건드리지 않는다.
      MarkResult marked = await markPreparedAsync(order, null, method, false, note);

      // isDeferred is set even when marking failed. isMarked tells the two cases apart.
      result.isDeferred = true;
      result.isMarked = marked.isOk;
      if (!marked.isOk)
      { result.reason = WalletFailReason.DbError; }

      return result;
    }


    // Spend room is checked first, so a short balance is reported without writing a ledger row.
    WalletFailReason walletReason = await Wallet.checkSpendRoomAsync(order._accountId, amount);
    if (walletReason != WalletFailReason.None) {
      result.reason = walletReason;
      return result;
    }


    // The charge is passed as the negated total, followed by 0. Example: a total of 3000 is
    // applied as -3000.
    WalletResult applied = await Wallet.applyAsync(order._accountId, LedgerType.ProductSale, method, -amount, 0, note, null, null, null, false, buildSaleNotes(order));
    if (!applied.isOk) {
      result.reason = applied.reason;
      return result;
    }

    // From here the money has been taken. isPaid and ledgerId stay set even if marking fails, so
    // the caller can see a payment whose order was not moved.
    result.isPaid = true;
    result.ledgerId = applied.ledgerId;
    // Because a ledger id is passed, markPreparedAsync adds no state condition. A canceled order
    // can therefore be marked here, which comes back through wasCanceled.
    MarkResult mark = await markPreparedAsync(order, applied.ledgerId, method);

    result.isMarked = mark.isOk;
    result.wasCanceled = mark.wasCanceled;
    return result;
  }

  // 개요
  // 주문을 준비 완료로 보낸다. 전표가 있으면 결제 식별을 함께 묶는다.
  static async Task<MarkResult>
    markPreparedAsync(ProductOrder order, string? ledgerId, PayMethod method, bool isSelfService = false, string? note = null) {
    bool isPaid = !string.IsNullOrEmpty(ledgerId);

    // A deferred sale has no ledger id and is not a gift. Only this case stores the note on the
    // order and logs as created or prepared.
    bool isDeferredSale = !isPaid && !order.isGift();

    try {
      DateTime preparedAt = DateTime.UtcNow;
      // The null-ledger condition keeps a second ledger row from being linked to the same order.
      FilterDefinition<ProductOrder> filter = ProductOrder.Fid(order._id) & ProductOrder.F.Eq(i => i._ledgerId, null);

      // 전표가 없는 경우 대기·맡음 상태에서만 넘긴다.
      if (!isPaid) {
        filter &= ProductOrder.F.In(i => i.state, [(int)ProductOrderState.Pending, (int)ProductOrderState.Claiming]);
      }

      // For self-service (the combo path) the counter account is cleared. Otherwise it is set to
      // the current account.
      UpdateDefinition<ProductOrder> update = ProductOrder.U
          .Set(i => i.state, (int)ProductOrderState.Preparing)
          .Set(i => i.preparedAt, preparedAt)
          .SetOrUnset(i => i._ledgerId, ledgerId)
          .Set(i => i.method, (int)method)
          .SetOrUnset(i => i._counterAccountId, isSelfService ? null : Global.currentAccount?._id);

      if (isPaid) {
        update = update.Set(i => i.paidAt, preparedAt);
      }
      else if (isDeferredSale) {
        update = update.SetOrUnset(i => i.note, string.IsNullOrWhiteSpace(note) ? null : note.Trim());
      }


      // The third argument is true here, unlike the other calls. The returned document is used as
      // the state before the update, which is why its state can still be Canceled below.
      ProductOrder? before = await ProductOrder.updateAndGet(filter, false, true, update);

      if (before == null) {
        wLogger.log(isPaid
          ? $"[Order] The order was already linked to a ledger row. (orderId={order._id}, ledgerId={ledgerId})"
          : $"[Order] The order was no longer open when marking it prepared. (orderId={order._id})");
        return new MarkResult();
      }


      // The updated copy is read again by id for the cache. If that read returns null, the cache
      // is left as it is.
      ProductOrder? after = await ProductOrder.getById(order._id);
      
      if (after != null)
      { ProductOrderCache.putOrRemove(after); }


      // This can be true only on the paid path, because the unpaid filter admits only Pending and
      // Claiming.
      bool wasCanceled = before.state == (int)ProductOrderState.Canceled;

      if (isPaid) {
        SystemLog.write(SystemLogAction.OrderPaid, buildLogTarget(before), null,
          new Dictionary<string, long> { ["amount"] = before.totalAmount },
          new Dictionary<string, int> { ["method"] = (int)method },
          before._accountId, SystemLogRef.ProductOrder, before._id, null,
          wasCanceled ? AutoNotes.of(AutoNote.OrderPaidAfterCancel) : null, false, null);
      }
      else if (isDeferredSale) {
        // An unpaid counter sale logs OrderCreated, with the main line count and the trimmed note
        // as reason. Other unpaid non-gift orders log OrderPrepared with the method. Gift orders
        // write no system log in this method.
        if (before.getKind() == ProductOrderKind.CounterSale) {
          string? reason = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
          SystemLog.write(SystemLogAction.OrderCreated, buildLogTarget(before), null,
            new Dictionary<string, long> { ["count"] = before.getMainLineCount(), ["amount"] = before.totalAmount }, null,
            before._accountId, SystemLogRef.ProductOrder, before._id, reason, null, false, null);
        } else {
          SystemLog.write(SystemLogAction.OrderPrepared, buildLogTarget(before), null,
            new Dictionary<string, long> { ["amount"] = before.totalAmount },
            new Dictionary<string, int> { ["method"] = (int)method },
            before._accountId, SystemLogRef.ProductOrder, before._id, null, null, false, null);
        }
      }

      // The log messages are checked in order: canceled, then gift, then unpaid, then paid.
      if (wasCanceled) {
        wLogger.log($"[Order] Paid an order the customer had canceled. (seat={before.seatNumber}, loginId={before.loginId}, total={before.totalAmount})");
      }
      else if (before.isGift()) {
        wLogger.log($"[Order] Marked a gift order prepared. (seat={before.seatNumber}, loginId={before.loginId}, value={before.totalAmount})");
      }
      else if (!isPaid) {
        wLogger.log($"[Order] Prepared an order to be paid on delivery. (seat={before.seatNumber}, loginId={before.loginId}, total={before.totalAmount}, method={Ledger.getMethodName((int)method)})");
      }
      else {
        wLogger.log($"[Order] Paid an order. (seat={before.seatNumber}, loginId={before.loginId}, total={before.totalAmount}, method={Ledger.getMethodName((int)method)})");
      }

      return new MarkResult { isOk = true, wasCanceled = wasCanceled };
    }
    catch (Exception ex) {
      wLogger.log(ex, $"[Order] Failed to mark an order prepared. (orderId={order._id}, ledgerId={ledgerId})");
      // Any exception, including one after the update succeeded, comes back as a MarkResult with
      // isOk false.
      return new MarkResult();
    }
  }

  // 개요
  // 준비 완료된 주문을 배달됨으로 바꾼다.
  // 결제가 없는 판매 주문은 여기서 결제를 받고, 재고를 차감한다.
  public static async Task<DeliverResult> markDeliveredAsync(ProductOrder order, PayMethod method = PayMethod.None, string? note = null) {
    DeliverResult result = new();
    if (!Global.isDbReady)
    { result.reason = WalletFailReason.DbError; return result; }

    ProductOrder? delivered;

    try {
      // The order moves from Preparing to Delivered before any payment is taken. A second delivery
      // call on the same order then finds no match.
      delivered = await ProductOrder.updateAndGet(
        ProductOrder.Fid(order._id) &
        ProductOrder.F.Eq(i => i.state, (int)ProductOrderState.Preparing),
        false, false,
        ProductOrder.U
          .Set(i => i.state, (int)ProductOrderState.Delivered)
          .Set(i => i.deliveredAt, DateTime.UtcNow)
          .Set(i => i._counterAccountId, Global.currentAccount?._id)
      );
    }
    catch (Exception ex) {
      wLogger.log(ex, $"[Order] Failed to mark an order delivered. (orderId={order._id})");
      result.reason = WalletFailReason.DbError;
      return result;
    }

    // Null means the order was not Preparing. The result has isOk false and reason left at its
    // default.
    if (delivered == null)
    { return result; }

    // 전표가 없는 판매 주문은 돈을 여기서 받는다.
    if (delivered.isUnpaidSale()) {
      // An unpaid sale without a selectable method is refused, and the delivery change is
      // reverted.
      if (!PayMethods.isSelectable(method)) {
        wLogger.log($"[Order] Refused a delivery without a payment method on an unpaid order. (orderId={delivered._id}, method={(int)method})");
        await undoDeliveredAsync(order);
        result.reason = WalletFailReason.InvalidType;
        return result;
      }


      string? trimmedNote = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
      // Records the full order total as a sale. The note is trimmed, and a blank note becomes
      // null.
      WalletResult paid = await Wallet.recordSaleAsync(delivered._accountId, LedgerType.ProductSale, method, delivered.totalAmount, trimmedNote, null, buildSaleNotes(delivered));

      // 돈을 못 받았으면 배달 처리를 되돌린다.
      if (!paid.isOk) {
        wLogger.log($"[Order] Failed to record the payment on delivery. The delivery was undone. (orderId={delivered._id}, reason={paid.reason})");
        await undoDeliveredAsync(order);
        result.reason = paid.reason;
        return result;
      }

      // The payment is recorded from here on. The update below links it to the order, guarded by a
      // null ledger id.
      result.isPaid = true;
      try {
        ProductOrder? paidOrder = await ProductOrder.updateAndGet(
          ProductOrder.Fid(delivered._id) & ProductOrder.F.Eq(i => i._ledgerId, null),
          false, false,
          ProductOrder.U
            .Set(i => i._ledgerId, paid.ledgerId)
            .Set(i => i.paidAt, DateTime.UtcNow)
            .Set(i => i.method, (int)method)
            .SetOrUnset(i => i.note, trimmedNote)
        );

        // On success, the linked copy replaces delivered, so the log and stock steps use it.
        if (paidOrder != null)
        {
          delivered = paidOrder;
        }
        else {
          // No match means a ledger id was already present. The new payment stays recorded but is
          // not linked to the order.
          result.isLinkFailed = true;
        }
      }
      catch (Exception ex) {
        wLogger.log(ex, $"[Order] Failed to link the payment of a delivered order. (orderId={delivered._id}, ledgerId={paid.ledgerId})");
        result.isLinkFailed = true;
      }

      if (result.isLinkFailed) {
        wLogger.log($"[Order] Recorded the payment of a delivered order but could not link it. A cancel will not refund it. (orderId={delivered._id}, ledgerId={paid.ledgerId})");
      }

      SystemLog.write(SystemLogAction.OrderPaid, buildLogTarget(delivered), null,
        new Dictionary<string, long> { ["amount"] = delivered.totalAmount },
        new Dictionary<string, int> { ["method"] = (int)method },
        delivered._accountId, SystemLogRef.ProductOrder, delivered._id, null, null, false, null);
      wLogger.log($"[Order] Took the payment on delivery. (seat={delivered.seatNumber}, loginId={delivered.loginId}, " +
        $"total={delivered.totalAmount}, method={Ledger.getMethodName((int)method)})");
    }

    // The delivered order leaves the open cache whether or not the payment link succeeded.
    ProductOrderCache.remove(delivered);

    // 상품별로 진열대에서 먼저 차감할지 읽는다.
    Dictionary<string, bool> displayFirstMap = new();
    try {
      // Distinct non-empty product ids from every line, main and side alike.
      List<string> ids = delivered.lines.Select(i => i._productId).Where(id => !string.IsNullOrEmpty(id)).Distinct().ToList();

      if (ids.Count > 0) {
        List<Product> products = await Product.getList(Product.F.In(i => i._id, ids));

        foreach (Product product in products) {
          if (!string.IsNullOrEmpty(product._id))
          { displayFirstMap[product._id] = product.getSellDeductFrom() == ProductSellDeduct.Display; }
        }
      }
    }
    catch (Exception ex) {
      // 못 읽어도 줄은 기본값(창고)으로 끝낸다.
      wLogger.log(ex, $"[Order] Failed to read sell-deduct priorities; defaulting to warehouse. (orderId={delivered._id})");
    }


    // Stock is applied after the state change and payment, and a failure here undoes neither. A
    // line whose product is missing from displayFirstMap goes in with displayFirst false.
    bool isStockApplied = await InventoryService.applySaleAsync(delivered._id,
      delivered.lines.Select(i => new InventoryService.SaleLine {
        _productId = i._productId,
        name = i.name,
        quantity = i.quantity,
        displayFirst = i._productId != null && displayFirstMap.TryGetValue(i._productId, out bool f) && f
      }),
      delivered.getKind()
    );

    // When stock failed, the delivery log gets the OrderStockFailed note. Either way the method
    // reports isOk true.
    SystemLog.write(SystemLogAction.OrderDelivered, buildLogTarget(delivered), null,
      new Dictionary<string, long> { ["count"] = delivered.getMainLineCount() }, null,
      delivered._accountId, SystemLogRef.ProductOrder, delivered._id, null,
      isStockApplied ? null : AutoNotes.of(AutoNote.OrderStockFailed), false, null);


    if (!isStockApplied) {
      wLogger.log($"[Order] Delivered an order but failed to apply the stock. Reconcile these products. (orderId={delivered._id})");
    }
    else {
      wLogger.log($"[Order] Delivered an order. (seat={delivered.seatNumber}, loginId={delivered.loginId}, total={delivered.totalAmount})");
    }

    result.isOk = true;
    result.isStockApplied = isStockApplied;
    return result;
  }

  // 결제를 못 받은 배달 처리를 준비 완료로 되돌린다.
  static async Task undoDeliveredAsync(ProductOrder before) {
    try {
      // The delivery is reverted only if the order is still Delivered with no ledger id. The
      // counter account is restored from the caller's copy taken before delivery.
      ProductOrder? undone = await ProductOrder.updateAndGet(
        ProductOrder.Fid(before._id)
        & ProductOrder.F.Eq(i => i.state, (int)ProductOrderState.Delivered)
        & ProductOrder.F.Eq(i => i._ledgerId, null),
        false, false,
        ProductOrder.U
          .Set(i => i.state, (int)ProductOrderState.Preparing)
          .Unset(i => i.deliveredAt)
          .SetOrUnset(i => i._counterAccountId, before._counterAccountId)
      );

      if (undone != null) {
        ProductOrderCache.put(undone);
        return;
      }
    }
    catch (Exception ex) {
      wLogger.log(ex, $"[Order] Failed to undo a delivery. (orderId={before._id})");
    }

    // Reached both when nothing matched and after an exception.
    wLogger.log($"[Order] Could not undo a delivery whose payment failed. It looks delivered but is unpaid. (orderId={before._id})");
  }

  public static async Task<ProductOrder?>
    markPrintedAsync(ProductOrder order) {
    // Returns null when the database is not ready, the id is empty, nothing matched, or the update
    // threw.
    if (!Global.isDbReady || string.IsNullOrEmpty(order._id))
    { return null; }

    try {
      // There is no state condition, so every print adds 1 to printCount and stamps printedAt,
      // even on a closed order.
      ProductOrder? edited = await ProductOrder.updateAndGet(
        ProductOrder.Fid(order._id),
        false, false,
        ProductOrder.U
          .Inc(i => i.printCount, 1)
          .Set(i => i.printedAt, DateTime.UtcNow)
      );

      // 열린 주문일 때만 목록을 맞춘다.
      if (edited != null && edited.isOpen()) { ProductOrderCache.put(edited); }

      return edited;
    }
    catch (Exception ex) {
      wLogger.log(ex, $"[Printer] Failed to record a print. (orderId={order._id})");
      return null;
    }
  }



  // 개요
  // 카운터가 주문을 취소한다. 결제된 주문은 지갑으로 환불하고, 차감된 재고는 되돌린다.
  public static async Task<CancelResult> cancelByCounterAsync(ProductOrder order, ProductOrderCancelReason reason, string? note, List<AutoNoteItem>? autoNotes = null) {
    // walletReason carries the cause of failure, including database failures that have nothing to
    // do with the wallet.
    CancelResult result = new();
    if (!Global.isDbReady)
    { result.walletReason = WalletFailReason.DbError; return result; }

    ProductOrder? fresh;
    try {
      // The order is reloaded instead of trusting the caller's copy, so the payment and refund
      // fields reflect the database.
      fresh = await ProductOrder.getById(order._id);
    }
    catch (Exception ex) {
      wLogger.log(ex, $"[Order] Failed to reload an order for cancellation. (orderId={order._id})");
      result.walletReason = WalletFailReason.DbError;
      return result;
    }

    if (fresh == null)
    { result.walletReason = WalletFailReason.NotFound; return result; }

    // A repeated cancel succeeds without refunding or touching stock again.
    if (fresh.getState() == ProductOrderState.Canceled) {
      // 이미 취소된 주문은 성공으로 본다.
      result.isOk = true;
      return result;
    }


    // Captured at reload, so canceledFromState keeps the state the order had before this cancel.
    int fromState = fresh.state;
    // A refund ledger id already present means an earlier refund. It is kept and written again,
    // and no second refund is made.
    string? refundLedgerId = fresh._refundLedgerId;


    // 결제된 주문은 아직 환불 전이면 환불한다.
    if (fresh.isPaid() && string.IsNullOrEmpty(refundLedgerId)) {
      Ledger? paid;
      try {
        paid = await Ledger.getById(fresh._ledgerId);
      }
      catch (Exception ex) {
        wLogger.log(ex, $"[Order] Failed to read the sale ledger row. (orderId={fresh._id})");
        result.walletReason = WalletFailReason.DbError;
        return result;
      }

      // A linked ledger id whose row is missing stops the cancel with NotFound before anything
      // changes.
      if (paid == null)
      { result.walletReason = WalletFailReason.NotFound; return result; }

      // If the refund fails, the method returns before any stock or state change.
      WalletResult refunded = await Wallet.cancelSaleAsync(fresh._accountId, paid, LedgerType.ProductSaleCancel, note);
      if (!refunded.isOk) {
        result.walletReason = refunded.reason;
        return result;
      }

      refundLedgerId = refunded.ledgerId;
      result.isRefunded = true;
    }


    // 이 주문으로 차감한 재고를 되돌린다.
    if (fresh.hasStockApplied()) {
      // A failed stock reversal does not stop the cancel. It is reported through isStockFailed.
      result.isStockRestored = await InventoryService.reverseSaleAsync(fresh._id);
      result.isStockFailed = !result.isStockRestored;
    }


    try {
      // The update below has no state condition, so it cancels the order from whatever state it
      // holds at this point.
      UpdateDefinition<ProductOrder> update = ProductOrder.U
        .Set(i => i.state, (int)ProductOrderState.Canceled)
        .Set(i => i.canceledAt, DateTime.UtcNow)
        .Set(i => i.canceledBy, 2)
        .Set(i => i.cancelReason, (int)reason)
        .Set(i => i.canceledFromState, fromState)
        .Set(i => i._counterAccountId, Global.currentAccount?._id)
        .SetOrUnset(i => i.cancelNote, string.IsNullOrWhiteSpace(note) ? null : note.Trim())
        .SetOrUnset(i => i._refundLedgerId, refundLedgerId);

      ProductOrder? after = await ProductOrder.updateAndGet(ProductOrder.Fid(fresh._id), false, false, update);
      // Null here after a refund leaves the refund recorded while the order is not marked
      // canceled. refundLedgerId is logged so the two can be matched.
      if (after == null) {
        wLogger.log($"[Order] Refunded an order but failed to mark it canceled. (orderId={fresh._id}, refundLedgerId={refundLedgerId})");
        result.walletReason = WalletFailReason.DbError;
        return result;
      }

      ProductOrderCache.remove(after);

      // 환불된 건은 자동 메모에 환불을 덧붙인다.
      List<AutoNoteItem>? logNotes = result.isRefunded
        ? AutoNotes.append(autoNotes?.ToList() ?? new List<AutoNoteItem>(), AutoNote.OrderRefunded, null, null)
        : autoNotes;

      // The caller's autoNotes is copied with ToList before OrderRefunded is appended, so the
      // caller's list is not modified.
      SystemLog.write(SystemLogAction.OrderCanceled, buildLogTarget(after), null,
        new Dictionary<string, long> { ["amount"] = after.totalAmount }, null,
        after._accountId, SystemLogRef.ProductOrder, after._id, null, logNotes, false, null);

      wLogger.log($"[Order] The counter canceled an order. (seat={after.seatNumber}, loginId={after.loginId}, " +
        $"from={ProductOrder.getStateName(fromState)}, total={after.totalAmount}, refunded={result.isRefunded})");

      result.isOk = true;
      return result;
    }
    catch (Exception ex) {
      wLogger.log(ex, $"[Order] Failed to cancel a product order. (orderId={fresh._id}, refundLedgerId={refundLedgerId})");
      result.walletReason = WalletFailReason.DbError;
      return result;
    }
  }


  // 개요
  // 카운터가 주문을 새로 만드는 경로다. 판매와 사은품만 받는다.
  public static async Task<CreateResult> createByCounterAsync(ProductOrderKind kind, string accountId, string? clientId, int seatNumber, string? seatName, List<ProductOrderLine> lines, PayMethod method, string? note, string? orderId = null, int printCount = 0, DateTime? printedAt = null) {
    // Only CounterSale and CounterGift are accepted. Any other kind returns InvalidType before any
    // database work.
    if (kind != ProductOrderKind.CounterSale && kind != ProductOrderKind.CounterGift) {
      wLogger.log($"[Order] Refused a counter order with an unexpected kind. (kind={(int)kind})");
      return new CreateResult { reason = WalletFailReason.InvalidType };
    }


    // The stock and order-block check runs only when the database is ready. Otherwise the call
    // goes straight to createCoreAsync.
    if (Global.isDbReady) {
      try {
        // Only the new lines are passed, with no existing lines as in the edit path.
        ProductService.StockShortage? shortage = await ProductService.findShortageAsync(lines);

        if (shortage != null) {
          wLogger.log(shortage.isOrderBlocked
            ? $"[Order] Refused a counter order in the order-block time. (kind={kind}, product={shortage.name}, ranges={shortage.rangesText})"
            : $"[Order] Refused a counter order over the remaining stock. (kind={kind}, product={shortage.name}, " +
            $"requested={shortage.requested}, remain={shortage.remain})");
          return new CreateResult { shortage = shortage };
        }
      }
      catch (Exception ex) {
        wLogger.log(ex, $"[Order] Failed to check the remaining stock for a counter order. (kind={kind})");
        return new CreateResult { reason = WalletFailReason.DbError };
      }
    }
    return await createCoreAsync(kind, accountId, clientId, seatNumber, seatName, lines, method, note,
      null, null, false, orderId, printCount, printedAt);
  }


  // 개요
  // 콤보에 포함된 사은품 주문을 보장한다. 없으면 만들고, 대기 중에 남아 있으면 준비 완료로 넘긴다.
  public static async Task<ComboGiftResult> ensureComboGiftAsync(ComboTicket ticket, ProductSellTarget? target, bool isSelfService)
  {
    try {
      if (!Global.isDbReady)
      { return new ComboGiftResult(); }

      // A ticket with no products needs no order and counts as done.
      if (ticket.products.Count == 0)
      { return new ComboGiftResult { isOk = true }; }

      // An existing order for the ticket is reused instead of creating another.
      ProductOrder? existing = await ProductOrder.getByComboTicketId(ticket._id);
      if (existing == null) {
        // Without an explicit target, seat details come from the ticket's account.
        ProductSellTarget detailTarget = target ?? ProductSellTarget.from(ticket._accountId);
        CreateResult created = await createCoreAsync(ProductOrderKind.ComboGift, ticket._accountId,
          detailTarget._clientId, detailTarget.seatNumber, detailTarget.seatName,
          ticket.products.Select(cloneLine).ToList(), PayMethod.None, null,
          comboTicketId: ticket._id,
          autoNotes: AutoNotes.of(AutoNote.ComboIncluded, ticket.comboName),
          isSelfService: isSelfService);

        // Success on the create path means the order was marked. Creation alone does not count.
        if (created.isMarked) {
          return new ComboGiftResult { isOk = true, order = created.order };
        }

        // A duplicate means another caller created the order first. Any other failure ends with
        // isOk false.
        if (!created.isDuplicate) {
          wLogger.log($"[Order] Failed to create a combo bundle order. (ticketId={ticket._id}, reason={created.reason})");
          return new ComboGiftResult();
        }

        // 그 사이 다른 쪽이 만들었으면 그 주문을 다시 읽는다.
        existing = await ProductOrder.getByComboTicketId(ticket._id);
        if (existing == null)
        { return new ComboGiftResult(); }
      }


      ProductOrderState gotIt = existing.getState();

      // Orders already past Claiming, including canceled ones, are returned unchanged with isOk
      // true.
      if (gotIt != ProductOrderState.Pending && gotIt != ProductOrderState.Claiming)
      { return new ComboGiftResult { isOk = true, order = existing }; }


      // 대기 중에 남은 주문을 마무리한다.
      if (!(await markPreparedAsync(existing, null, PayMethod.None, isSelfService)).isOk) {
        wLogger.log($"[Order] Failed to finish a stranded combo bundle order. (orderId={existing._id}, ticketId={ticket._id})");
        return new ComboGiftResult { order = existing };
      }

      wLogger.log($"[Order] Finished a stranded combo bundle order. (orderId={existing._id}, ticketId={ticket._id})");
      // Reads the order again to return its Preparing copy, and falls back to the earlier copy if
      // the read gives null.
      return new ComboGiftResult { isOk = true, order = await ProductOrder.getById(existing._id) ?? existing };
    }
    catch (Exception ex) {
      wLogger.log(ex, $"[Order] Failed to ensure a combo bundle order. (ticketId={ticket._id})");
      return new ComboGiftResult();
    }
  }

  /// <summary>
  /// Copies each field, so the order's lines are separate objects from the ticket's. sideOf indexes
  /// stay valid because the whole list is copied in the same order.
  /// </summary>
  static ProductOrderLine cloneLine(ProductOrderLine i)
    => new() {
      _productId = i._productId,
      name = i.name,
      unitName = i.unitName,
      unitPrice = i.unitPrice,
      quantity = i.quantity,
      sideOf = i.sideOf
    };


  // 개요
  // 시스템 로그의 대상 표시. 좌석이 없으면 로그인 ID나 주문 번호를 쓴다.
  internal static string buildLogTarget(ProductOrder order) {
    // Example: with seat 0 and an empty loginId, the target is "#" plus the order number. With
    // seat 0 and a loginId, it is the loginId. With seat 5, it is the seat label.
    if (order.seatNumber <= 0)
    { return string.IsNullOrEmpty(order.loginId) ? "#" + order.getOrderNo() : order.loginId!; }

    return Session.buildSeatLabel(order.seatNumber, order.seatName);
  }

  /// <summary>
  /// Deletes only a Claiming order with no ledger id. Any other state, or a missing order, returns
  /// false and logs a line.
  /// </summary>
  static async Task<bool> deleteDraftAsync(string orderId) {
    try {
      DeleteResult deleted = await ProductOrder.deleteOne(
        ProductOrder.Fid(orderId)
        & ProductOrder.F.Eq(i => i.state, (int)ProductOrderState.Claiming)
        & ProductOrder.F.Eq(i => i._ledgerId, null)
      );

      if (deleted.DeletedCount > 0)
      { return true; }

      wLogger.log($"[Order] Could not delete a draft counter order. Clean it up from the order list. (orderId={orderId})");
      return false;
    }
    catch (Exception ex) {
      wLogger.log(ex, $"[Order] Failed to delete a draft counter order. (orderId={orderId})");
      return false;
    }
  }

  // 결제 시점의 자동 메모
  static List<AutoNoteItem> buildSaleNotes(ProductOrder order) {
    // A counter sale uses the sale seat-label note, and other kinds use the order seat-label note.
    List<AutoNoteItem> notes = order.getKind() == ProductOrderKind.CounterSale
      ? AutoNotes.of(AutoNote.SaleSeatLabel, order.getSeatLabelOrNull())
      : AutoNotes.of(AutoNote.OrderSeatLabel, order.getSeatLabelOrNull());


    // 대표 품목 + 외 N건
    int rest = order.getMainLineCount();

    // Adds the first line's name and the count of the other main lines. Example: three main lines
    // give "2"; one main line gives the name with no count. The count uses invariant culture.
    if (order.lines.Count > 0) {
      AutoNotes.append(notes, AutoNote.OrderLines, order.lines[0].name,
        rest > 1 ? (rest - 1).ToString(CultureInfo.InvariantCulture) : null);
    }
    return notes;
  }


  // 개요
  // 고객이 좌석을 옮기면 열린 주문을 새 좌석으로 옮긴다.
  public static async Task followSeatAsync(string? accountId, string? clientId, int seatNumber, string? seatName) {
    if (!Global.isDbReady || string.IsNullOrEmpty(accountId) || string.IsNullOrEmpty(clientId))
    { return; }

    try {
      // Moves every open order of the account whose client id differs. When every open order is
      // already on this client, the count is 0 and the method returns early.
      long seated = getModifiedCount(await ProductOrder.updateMany(
        ProductOrder.F.Eq(i => i._accountId, accountId)
        & ProductOrder.openFilter
        & ProductOrder.F.Ne(i => i._clientId, clientId),
        false,
        ProductOrder.U
          .Set(i => i._clientId, clientId)
          .Set(i => i.seatNumber, seatNumber)
          .SetOrUnset(i => i.seatName, string.IsNullOrEmpty(seatName) ? null : seatName)
      ));

      if (seated == 0)
      { return; }

      wLogger.log($"[Order] Moved open orders to the current seat. (accountId={accountId}, seat={seatNumber})");
      // The cache is reloaded from the database instead of patched, because any number of orders
      // may have changed.
      await reloadCacheAsync();
    }
    catch (Exception ex) {
      wLogger.log(ex, $"[Order] Failed to follow the seat. (accountId={accountId}, seat={seatNumber})");
    }
  }



  // 개요
  // 시작할 때 남은 맡음을 풀고 주문 캐시를 읽는다.
  public static void loadOnStartup() {
    try {
      // Blocks the caller until loading ends. Task.Run runs the async work on the thread pool
      // rather than on the calling context.
      Task.Run(loadOnStartupAsync).GetAwaiter().GetResult();
    }
    catch (Exception ex) {
      wLogger.log(ex, "[Order] Failed to load product orders.");
    }
  }

  static async Task loadOnStartupAsync() {
    // Claims are released before the cache loads, so the cache reads those orders as Pending.
    await releaseAllClaimingAsync();
    await ProductOrderCache.loadAsync();
  }

  // 개요
  // 이전 실행에서 결제 없이 맡음 상태로 남은 주문을 대기로 되돌린다.
  static async Task releaseAllClaimingAsync() {
    try {
      // Only claims without a ledger id are reset. A Claiming order that has a ledger id is left
      // as it is.
      long released = getModifiedCount(await ProductOrder.updateMany(
        ProductOrder.F.Eq(i => i.state, (int)ProductOrderState.Claiming) &
        ProductOrder.F.Eq(i => i._ledgerId, null),
        false,
        ProductOrder.U
          .Set(i => i.state, (int)ProductOrderState.Pending)
          .Unset(i => i.claimedAt)
          .Unset(i => i._counterAccountId)
      ));

      if (released > 0)
      { wLogger.log($"[Order] Released claims left by the previous run. (count={released})"); }
    }
    catch (Exception ex) {
      wLogger.log(ex, "[Order] Failed to release stale claims on startup.");
    }
  }
  static long getModifiedCount(UpdateResult? result)
  {
    // An unacknowledged write reports no modified count, and that case is returned as 0.
    if (result == null || !result.IsModifiedCountAvailable)
    { return 0; }

    return result.ModifiedCount;
  }

  // 열린 주문 목록을 다시 읽어 캐시를 맞춘다.
  public static async Task reloadCacheAsync() {
    if (!Global.isDbReady)
    { return; }

    // Taken before the read and passed to syncOpen together with the list.
    DateTime startedUtc = DateTime.UtcNow;
    try {
      ProductOrderCache.syncOpen(await ProductOrder.getOpenList(), startedUtc);
    }
    catch (Exception ex) {
      wLogger.log(ex, "[Order] Failed to reload the product order cache.");
    }
  }


  /// <summary>
  /// Reply to a seat request. The defaults are DbError and an empty list, and the wallet values are
  /// filled only after a successful account read.
  /// </summary>
  public class Outcome {
    public long walletMain;
    public long walletBonus;

    public static Outcome fail(ProductOrderResult result) {
      return new Outcome { result = result };
    }

    public ProductOrderResult result = ProductOrderResult.DbError;
    public List<ProductOrder> list = new();
  }

  public class SeatOrderLine {
    public int quantity;
    public string productId = "";
    /// <summary>
    /// Each pair is a side product id and its quantity per unit of the main line.
    /// </summary>
    public List<(string, int)> sides = new();
  }

  public class ClaimResult {
    public ProductOrder? order;
    public bool isError;
  }

  public class EditResult {
    public ProductOrder? order;
    public ProductService.StockShortage? shortage;
  }

  public class PrepareResult {
    public bool isPaid;
    public bool isDeferred;
    public bool isMarked;
    public bool wasCanceled;
    public WalletFailReason reason;
    public string? ledgerId;

    /// <summary>
    /// True when money was taken or the order was marked. A payment whose marking failed still
    /// counts as done.
    /// </summary>
    public bool isDone => isPaid || isMarked;
  }

  public class MarkResult {
    public bool isOk;
    public bool wasCanceled;
  }

  public class DeliverResult {
    public bool isOk;
    public bool isStockApplied;
    public bool isPaid;
    /// <summary>
    /// Set when the delivery payment was recorded but could not be linked to the order, so a later
    /// cancel finds no ledger id.
    /// </summary>
    public bool isLinkFailed;
    public WalletFailReason reason;
  }

  public class CancelResult {
    public bool isOk;
    public bool isRefunded;
    public bool isStockRestored;
    public bool isStockFailed;
    /// <summary>
    /// Cause of failure. It also carries DbError and NotFound for causes unrelated to the wallet.
    /// </summary>
    public WalletFailReason walletReason;
  }

  public class CreateResult {
    public ProductOrder? order;
    public bool isCreated;
    public bool isPaid;
    public bool isMarked;
    public bool isRolledBack;
    /// <summary>
    /// Read by ensureComboGiftAsync to tell another caller's earlier creation apart from a real
    /// failure.
    /// </summary>
    public bool isDuplicate;
    public WalletFailReason reason;
    public ProductService.StockShortage? shortage;
  }

  public class ComboGiftResult {
    public bool isOk;
    public ProductOrder? order;
  }
}
