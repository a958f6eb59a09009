using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BelvoVex.Models;
using norveRio;

namespace BelvoVex.Utils
{
  /// <summary>
  /// 메모리에 보관하는 미결(Pending) 상품 주문. ProductCache와 같은 역할 분담.<br/>
  /// 모든 PC는 기동 시 open 주문 전체를 읽어 두고, 조작(추가·거절·접수·전이)은
  /// RequestBase로 서버에 반영한 뒤 이 캐시와 UI에도 반영한다.<br/>
  /// 미결 주문은 계정별 수십 건 이하이므로 7초 폴링으로 통째로 다시 읽어도 충분하다.<br/>
  /// <br/>
  /// 열려 있는 창(트레이·모니터·요청)의 갱신 훅은 changed 이벤트 하나로 받는다.
  /// 훅은 UI 스레드에서 호출되므로 구독 시 등록, 소멸 시 해제한다.
  /// </summary>
  public static class ProductOrderCache
  {
    /// <summary>_id → 미결 주문</summary>
    private static readonly ConcurrentDictionary<string, ProductOrder> _byId = new();

    /// <summary>매장(accountId)별 변경 순번. 그 매장의 주문이 나타나거나 사라지거나 바뀔 때
    /// 새 순번을 넣는다.</summary>
    private static readonly ConcurrentDictionary<string, long> _stampByAccount = new();

    /// <summary>
    /// bumpStamp가 발급하는 순번의 시드. 계속 증가하므로 같은 순번이 두 번 나오지 않는다.
    /// </summary>
    private static long _stampSeed;

    /// <summary>캐시된 미결 주문 수</summary>
    public static int count
    {
      get { return _byId.Count; }
    }

    #region 변경 훅

    /// <summary>미결 주문 목록의 변경을 알린다. UI 스레드에서 호출된다.</summary>
    public static event Action changed;

    /// <summary>
    /// 새로 들어온 미결 주문을 알린다. UI 스레드에서 호출된다.<br/>
    /// put의 isNew가 true일 때만 발생한다. 로드(loadAsync)와 동기화(syncOpen)에서는 발생하지 않는다.
    /// </summary>
    public static event Action<ProductOrder> added;

    #endregion

    #region 서버 갱신

    /// <summary>미결 주문을 통째로 읽어 교체한다.</summary>
    public static async Task loadAsync()
    {
      var list = await ProductOrder.getOpenList();

      // Every loaded order bumps its store's stamp and raises no added event. If the list holds a
      // duplicate _id, the later entry wins.
      _byId.Clear();
      foreach (var i in list)
      {
        if (string.IsNullOrEmpty(i._id)) continue;
        _byId[i._id] = i;
        bumpStamp(i._accountId);
      }

      wLogger.log($"[Order] Loaded open product orders. (count={list.Count})");
      notifyChanged();
    }

    #endregion

    #region 캐시 조회

    /// <summary>_id의 미결 주문을 반환한다. 없으면 null.</summary>
    public static ProductOrder getById(string _id)
    {
      if (string.IsNullOrEmpty(_id)) return null;
      return _byId.TryGetValue(_id, out var item) ? item : null;
    }

    /// <summary>미결 주문 목록을 반환한다. (요청 시각 오름차순 = 선착순)</summary>
    public static List<ProductOrder> all()
    {
      // The result is a new sorted snapshot, so callers can change it without touching the cache.
      return _byId.Values.OrderBy(i => i.requestedAt).ToList();
    }

    /// <summary>같은 기기(_clientId)가 연 주문 중 가장 이른 것을 반환한다. 없으면 null.</summary>
    public static ProductOrder getByClientId(string clientId)
    {
      if (string.IsNullOrEmpty(clientId)) return null;

      ProductOrder first = null;
      foreach (var i in _byId.Values)
      {
        if (string.IsNullOrEmpty(i._clientId)) continue;
        // Client ids are compared without regard to case, while account ids are compared
        // ordinally.
        if (!string.Equals(i._clientId, clientId, StringComparison.OrdinalIgnoreCase)) continue;

        if (first == null || i.requestedAt < first.requestedAt) first = i;
      }
      return first;
    }

    /// <summary>같은 기기(_clientId)의 미결 주문 수를 반환한다. (상한 검사용)</summary>
    public static int countByClientId(string clientId)
    {
      if (string.IsNullOrEmpty(clientId)) return 0;

      var count = 0;
      foreach (var i in _byId.Values)
      {
        if (string.IsNullOrEmpty(i._clientId)) continue;
        if (string.Equals(i._clientId, clientId, StringComparison.OrdinalIgnoreCase)) count++;
      }
      return count;
    }

    /// <summary>매장의 미결 주문 수를 반환한다.</summary>
    public static int countByAccountId(string accountId)
    {
      if (string.IsNullOrEmpty(accountId)) return 0;

      var count = 0;
      foreach (var i in _byId.Values)
      {
        if (string.Equals(i._accountId, accountId, StringComparison.Ordinal)) count++;
      }
      return count;
    }

    /// <summary>매장의 변경 순번을 반환한다. 전에 보았던 값과 다르면
    /// 그 매장에 새로 들어오거나, 사라지거나, 바뀐 주문이 있다는 의미이다.
    /// 순번이 없으면 0을 반환한다.</summary>
    public static long getStamp(string accountId)
    {
      if (string.IsNullOrEmpty(accountId)) return 0;
      return _stampByAccount.TryGetValue(accountId, out var s) ? s : 0;
    }

    /// <summary>미결 주문에 잡힌 상품별 수량 합계를 반환한다. (상품 _id → 수량)</summary>
    public static Dictionary<string, long> getReservedQtyMap()
    {
      var map = new Dictionary<string, long>();
      foreach (var order in _byId.Values)
      {
        foreach (var line in order.lines)
        {
          // Lines with no product id or a quantity of 0 or less are skipped. For example, orders
          // with 2 and 3 units of product P give P → 5.
          if (string.IsNullOrEmpty(line._productId) || line.quantity <= 0) continue;

          map.TryGetValue(line._productId, out var sum);
          map[line._productId] = sum + line.quantity;
        }
      }
      return map;
    }

    #endregion

    #region 갱신

    /// <summary>
    /// 주문 1건을 반영한다.<br/>
    /// isNew는 지금 막 생긴 주문이면 true로 호출한다.
    /// </summary>
    public static void put(ProductOrder order, bool isNew = false)
    {
      if (string.IsNullOrEmpty(order._id)) return;

      // UI에 쓰는 내용이 바뀌지 않았으면 변경 이벤트를 띄우지 않는다(미결 화면의 깜빡임 방지)
      var changed = !_byId.TryGetValue(order._id, out var previous) || isDifferent(previous, order);

      _byId[order._id] = order;

      // 주문이 속한 매장의 순번을 올린다
      bumpStamp(order._accountId);

      if (isNew)
      {
        // 도착 알림의 실패가 캐시 갱신을 막지 않도록 격리한다
        try
        {
          // added fires after the order is stored and before changed fires, so handlers can
          // already find the order with getById.
          added?.Invoke(order);
        }
        catch (Exception ex)
        {
          wLogger.log(ex, "[Order] Failed to notify a new product order.");
        }
      }

      if (changed) notifyChanged();
    }

    /// <summary>미결 주문을 제거한다. (open을 벗어난 문서)</summary>
    public static void remove(ProductOrder order)
    {
      if (string.IsNullOrEmpty(order._id)) return;

      // 캐시에 없던 주문이어도 그 매장의 순번은 올린다
      bumpStamp(order._accountId);

      if (!_byId.TryRemove(order._id, out _)) return;

      notifyChanged();
    }

    /// <summary>
    /// 주문 목록은 그대로 두고 매장의 변경 순번만 올린다.
    /// </summary>
    public static void touch(string accountId)
    {
      bumpStamp(accountId);
    }

    /// <summary>
    /// open 상태이면 put, 아니면 remove.<br/>
    /// 거절 등으로 closed가 되면 캐시에서 빼 주어야 미결 화면에서 사라진다.
    /// </summary>
    public static void putOrRemove(ProductOrder order, bool isNew = false)
    {
      if (order.isOpen()) put(order, isNew);
      else remove(order);
    }

    /// <summary>UI 표시 필드가 달라졌는지 비교한다. updatedAt은 비교하지 않는다.</summary>
    private static bool isDifferent(ProductOrder previous, ProductOrder fresh)
    {
      // Only these fields are compared. An edit to a line that keeps the line count and the total
      // the same does not raise changed.
      return previous.state != fresh.state ||
             previous.totalAmount != fresh.totalAmount ||
             previous.lines.Count != fresh.lines.Count ||
             previous.printCount != fresh.printCount ||
             !string.Equals(previous._clientId, fresh._clientId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>open 주문 목록으로 캐시에 있는 주문을 동기화한다.<br/>
    /// 목록에 있는 주문은 교체하고, 목록에 없는 주문은 cutoffUtc 이전에 요청된 것만 지운다.</summary>
    /// <param name="cutoffUtc">이 시각 이후에 요청된 캐시 주문은 목록에 없어도 유지한다.</param>
    public static void syncOpen(List<ProductOrder> list, DateTime cutoffUtc)
    {
      var freshById = new Dictionary<string, ProductOrder>(list.Count);
      foreach (var i in list)
      {
        if (!string.IsNullOrEmpty(i._id)) freshById[i._id] = i;
      }

      // 주문이 바뀌거나 사라진 매장에만 순번을 매긴다.
      var modified = false;

      // The loop runs over a copy of the keys, so entries can be removed while looping. Only ids
      // that are already cached are visited, so orders that appear only in the list are not added
      // here.
      foreach (var id in _byId.Keys.ToList())
      {
        if (freshById.TryGetValue(id, out var fresh))
        {
          // 바뀐 내용이 없으면 순번과 변경 이벤트를 건너뛰어 미결 화면의 깜빡임을 막는다.
          var unchanged = _byId.TryGetValue(id, out var current) && !isDifferent(current, fresh);
          _byId[id] = fresh;
          if (!unchanged) { bumpStamp(fresh._accountId); modified = true; }
        }
        else if (!_byId.TryGetValue(id, out var kept) || kept.requestedAt < cutoffUtc)
        {
          if (_byId.TryRemove(id, out var removed)) { bumpStamp(removed._accountId); modified = true; }
        }
      }

      if (modified) notifyChanged();
    }

    #endregion

    #region 공용

    /// <summary>매장의 변경 순번을 새로 발급한다. 시드가 단조증가하므로 0이 나오지 않는다.
    /// 매장 식별자가 없으면 넣지 않는다.</summary>
    private static void bumpStamp(string accountId)
    {
      if (string.IsNullOrEmpty(accountId)) return;
      // Interlocked.Increment makes stamps unique across threads, and the first stamp is 1, so 0
      // means "no stamp". The seed is shared by all stores, so one store's stamp can jump by more
      // than one.
      _stampByAccount[accountId] = Interlocked.Increment(ref _stampSeed);
    }

    /// <summary>변경 훅을 호출한다. 구독자의 예외는 로그만 남긴다.</summary>
    private static void notifyChanged()
    {
      try
      {
        // One try block covers the whole invocation list. If a subscriber throws, the subscribers
        // after it are not called for this change.
        changed?.Invoke();
      }
      catch (Exception ex)
      {
        wLogger.log(ex, "[Order] Failed to notify a product order change.");
      }
    }

    #endregion
  }
}
