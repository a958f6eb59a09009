/*
 * Lists cached product orders under All, New and Preparing sub-tabs and offers edit, pay, deliver,
 * print and cancel actions on each row. Rows are rebuilt from ProductOrderCache whenever the cache
 * raises changed. While the panel is loaded, a 30-second timer rewrites elapsed text in place, and
 * once 60 seconds have passed since the last refresh it asks ProductOrderService to reload the
 * cache. Edit and pay claim the order before opening a dialog and release it afterwards, except
 * after a completed payment. The shared _isResolving flag blocks a second action while one is
 * still running. The cache subscription and the timer exist only between onLoaded and onUnloaded.
 */
using BelvoVex.Controls;
using BelvoVex.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Lanrenor;
using BelvoVex.Utils;
using BelvoVex.Utils.Printing;
using norveRio;
using System.Windows.Threading;
using BelvoVex.Windows.ProductOrder;

namespace BelvoVex.Windows.Notification
{
    public partial class ProductOrderPanel : UserControl, ILocalizable
    {
        public ProductOrderPanel()
        {
            InitializeComponent();
            // The selected sub-tab is recorded by setting its Tag to "Selected"; isVisible and
            // onSubTabClick read and write that marker.
            _tabButtons = new Button[] {tabAll, tabNew, tabPreparing};

            Loaded += onLoaded;
            Unloaded += onUnloaded;
        }

        /// <summary>
        /// A refresh is checked only on ticks, so it lands on a 30 s boundary: after a refresh at
        /// t=0, the tick at 30 s sees 30000 &lt; 60000 and skips, and the tick at 60 s reloads, or
        /// the one at 90 s if timing falls just short.
        /// </summary>
        const int _elapsedIntervalMs = 30 * 1000;
        const int _refreshIntervalMs = 60 * 1000;
        readonly Button[] _tabButtons;

        DispatcherTimer _timer;
        /// <summary>
        /// Set while an edit, pay, deliver or cancel action is in progress; async void handlers can
        /// be clicked again while awaiting, so each one returns early when this is true.
        /// </summary>
        bool _isResolving;
        List<ProductOrderItem> _items = new List<ProductOrderItem>();
        /// <summary>
        /// MinValue means no refresh has been requested yet, and updateUpdatedText then shows an
        /// empty label.
        /// </summary>
        DateTime _lastRefreshUtc = DateTime.MinValue;

        private void onLoaded(object sender, RoutedEventArgs e)
        {
            ProductOrderCache.changed += onCacheChanged;

            // DispatcherTimer ticks run on the UI thread, so onElapsedTick can touch _items and
            // bound properties directly.
            _timer = new DispatcherTimer {Interval = TimeSpan.FromMilliseconds(_elapsedIntervalMs)};
            _timer.Tick += onElapsedTick;
            _timer.Start();

            // The list is rendered from the current cache first so it appears before the reload
            // finishes.
            render();
            // Not awaited: onLoaded returns at once, and the rows change later through the changed
            // subscription.
            refreshAsync();
        }

        private void onUnloaded(object sender, RoutedEventArgs e)
        {
            // The cache event is static, so without this the subscription would keep the unloaded
            // panel reachable and still rendering.
            ProductOrderCache.changed -= onCacheChanged;
            if (_timer != null)
            {
                _timer.Stop();
                _timer.Tick -= onElapsedTick;
                _timer = null;
            }
        }

        /// <summary>
        /// BeginInvoke queues render on this panel's dispatcher, so a changed event raised from
        /// another thread does not touch controls directly.
        /// </summary>
        private void onCacheChanged() => Dispatcher.BeginInvoke(new Action(render));

        // 경과 시간 문구만 제자리 갱신하면 되므로 달라진 항목만 PropertyChanged를 일으킨다.
        private void onElapsedTick(object sender, EventArgs e)
        {
            var now = DateTime.UtcNow;
            foreach (var item in _items)
                item.elapsedText = BelvoVex.Models.ProductOrder.formatElapsed(item.source.requestedAt, now);

            // The refresh interval is measured from _lastRefreshUtc, which the manual refresh
            // button also resets.
            if ((now - _lastRefreshUtc).TotalMilliseconds >= _refreshIntervalMs)
                refreshAsync();
        }

        private void onRefreshClick(object sender, RoutedEventArgs e) => refreshAsync();

        private async Task refreshAsync()
        {
            // The timestamp is taken before the await, so a tick that arrives during a slow reload
            // does not start a second one; the label shows when the reload was requested.
            _lastRefreshUtc = DateTime.UtcNow;
            updateUpdatedText();
            await ProductOrderService.reloadCacheAsync();
        }

        private void updateUpdatedText()
        {
            // The time is converted to local time and formatted as 24-hour HH:mm:ss inside the
            // localized format.
            lblUpdated.Text = _lastRefreshUtc == DateTime.MinValue
                ? ""
                : L.i.f("Common_UpdatedFormat", _lastRefreshUtc.ToLocalTime().ToString("HH:mm:ss"));
        }

        private void onSubTabClick(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button clicked)) return;
            // Only the clicked button keeps the marker, and every other tab's Tag becomes null.
            foreach (var button in _tabButtons)
                button.Tag = ReferenceEquals(button, clicked) ? "Selected" : null;

            render();
        }

        private bool isVisible(BelvoVex.Models.ProductOrder order)
        {
            // New covers both Pending and Claiming. When neither New nor Preparing is marked,
            // every order is shown.
            if (tabNew.Tag as string == "Selected") return order.getState() == ProductOrderState.Pending
                                                          || order.getState() == ProductOrderState.Claiming;
            if (tabPreparing.Tag as string == "Selected") return order.getState() == ProductOrderState.Preparing;
            return true;
        }

        private void render()
        {
            var nowUtc = DateTime.UtcNow;
            var list = new List<ProductOrderItem>();
            foreach (var order in ProductOrderCache.all())
            {
                if (isVisible(order))
                    list.Add(toItem(order, nowUtc));
            }

            // A new list is assigned as ItemsSource instead of mutating the old one, and _items
            // points at it so later ticks update the rows on screen.
            _items = list;
            listItems.ItemsSource = _items;
            lblEmpty.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // This count is the whole cache, not the filtered rows.
            lblCount.Text = L.i.f("Order_PendingCountFormat", ProductOrderCache.count);
            updateTabCounts();
            updateUpdatedText();
        }

        /// <summary>
        /// Re-rendering rebuilds every localized string on the rows, tabs and labels.
        /// </summary>
        public void applyLanguage()
        {
            render();
        }

        private void updateTabCounts()
        {
            // Tab badges count the whole cache regardless of the selected tab; orders in any other
            // state appear only in the All count.
            int newCount = 0;
            int preparingCount = 0;
            foreach (var order in ProductOrderCache.all())
            {
                var state = order.getState();
                if (state == ProductOrderState.Pending || state == ProductOrderState.Claiming)
                    ++newCount;
                else if (state == ProductOrderState.Preparing)
                    ++preparingCount;
            }

            tabAllCount.Text = ProductOrderCache.count.ToString();
            tabNewCount.Text = newCount.ToString();
            tabPreparingCount.Text = preparingCount.ToString();
        }

        /// <summary>
        /// The button flags and row colours use getState(), while state and stateText are taken
        /// from the raw order.state field.
        /// </summary>
        private static ProductOrderItem toItem(BelvoVex.Models.ProductOrder order, DateTime nowUtc)
        {
            var state = order.getState();
            bool isPending = state == ProductOrderState.Pending;
            var kind = order.getKind();
            bool isGift = order.isGift();

            return new ProductOrderItem
                   {
                       source = order,
                       seatText = order.getSeatLabel(),
                       linesText = order.getLinesText(),
                       methodText = Ledger.getMethodName(order.method),
                       methodVisibility = isGift ? Visibility.Collapsed : Visibility.Visible,
                       kindText = kind == ProductOrderKind.SeatOrder ? "" : ProductOrderKinds.getName(kind),
                       kindBackground = kind == ProductOrderKind.ComboGift ? "#FDF0DC"
                                      : isGift ? "#EDE4F8" : "#E8EEF8",
                       kindForeground = kind == ProductOrderKind.ComboGift ? "#8A5A00"
                                      : isGift ? "#5B3D8C" : "#3D5478",
                       memberText = order.getMemberLabel(),
                       printedText = order.getPrintedText(),
                       printedTip = order.getPrintedTip(),
                       totalText = L.i.f(isGift ? "Order_ListPriceFormat" : "Order_TotalAmountFormat", Money.format(order.totalAmount)),
                       quantityText = L.i.f("Order_QuantityFormat", order.getTotalQuantity()),
                       state = order.state,
                       stateText = BelvoVex.Models.ProductOrder.getStateName(order.state),
                       elapsedText = BelvoVex.Models.ProductOrder.formatElapsed(order.requestedAt, nowUtc)
                                   + (isPending ? L.i["Order_NewSuffix"] : ""),
                       rowBackground = isPending ? newBrush(255, 247, 238) : Brushes.Transparent,
                       canEdit = state == ProductOrderState.Pending,
                       canPay = state == ProductOrderState.Pending && !isGift,
                       canDeliver = state == ProductOrderState.Preparing
                   };
        }

        /// <summary>
        /// Each call creates a new, unfrozen brush, so each pending row gets its own instance.
        /// </summary>
        private static Brush newBrush(byte r, byte g, byte b) => new SolidColorBrush(Color.FromRgb(r, g, b));

        // 수정하기/결제하기로 여는 창의 소유자.
        private System.Windows.Window getOwner() => System.Windows.Window.GetWindow(this);

        // ── 수정하기: 연 사람이 주문을 잠근 뒤 창을 연다.
        //    다른 단말이 먼저 잠갔거나 잠금에 실패하면 창 대신 알림만 띄운다.

        private async void onEditClick(object sender, RoutedEventArgs e)
        {
            // Guards run in order: permission, a row item in the button's Tag, no action in
            // progress, and an owner window.
            if (!Permission.has("order.sell")) return;
            if (!(sender is Button {Tag: ProductOrderItem item})) return;
            if (_isResolving) return;

            var owner = getOwner();
            if (owner == null) return;

            _isResolving = true;
            try
            {
                // A null order means the claim was not obtained; isError separates a failed
                // request from an order another terminal already holds.
                var result = await ProductOrderService.claimAsync(item.source);
                if (result.order == null)
                {
                    Alert.info(owner, L.i[result.isError ? "Order_ClaimFailed" : "Order_AlreadyClaimed"]);
                    return;
                }

                var window = new ProductOrderEditWindow(result.order) {Owner = owner};
                // ShowDialog blocks until the edit window closes; the claim is then released
                // whatever the window did.
                window.ShowDialog();

                await ProductOrderService.releaseAsync(result.order);
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[Order] Failed to edit an order. (orderId=" + item.source._id + ")");
            }
            finally
            {
                _isResolving = false;
            }
        }

        private async void onPayClick(object sender, RoutedEventArgs e)
        {
            if (!Permission.has("order.sell")) return;
            if (!(sender is Button {Tag: ProductOrderItem item})) return;
            if (_isResolving) return;

            var owner = getOwner();
            if (owner == null) return;

            _isResolving = true;
            try
            {
                var result = await ProductOrderService.claimAsync(item.source);
                if (result.order == null)
                {
                    Alert.info(owner, L.i[result.isError ? "Order_ClaimFailed" : "Order_AlreadyClaimed"]);
                    return;
                }

                // 결제창이 끝나지 않은 채 닫히면 잠금을 풀고 끝낸다.
                var window = new ProductOrderPayWindow(result.order) {Owner = owner};
                window.ShowDialog();
                // isPrepared marks a completed payment, in which case the claim is left in place;
                // otherwise the order is released.
                if (!window.isPrepared)
                    await ProductOrderService.releaseAsync(result.order);
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[Order] Failed to pay an order. (orderId=" + item.source._id + ")");
            }
            finally
            {
                _isResolving = false;
            }
        }

        // 텍스트가 말줄임으로 잘렸을 때만 툴팁을 띄운다.
        private void onTextToolTipOpening(object sender, ToolTipEventArgs e) => TextTrim.onToolTipOpening(sender, e);

        private async void onDeliverClick(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button {Tag: ProductOrderItem item})) return;
            if (_isResolving) return;

            var owner = getOwner();
            if (owner == null) return;

            // 미수금 판매의 출고는 결제창을 거친다.
            if (item.source.isUnpaidSale())
            {
                // Delivering an unpaid sale needs order.sell and goes straight to the pay window
                // in deliver mode without a claim; other deliveries need only a confirmation.
                if (!Permission.has("order.sell")) { Alert.info(owner, L.i["Perm_Denied"]); return; }

                _isResolving = true;
                // The dialog is modal, so _isResolving stays set until it closes.
                try { new ProductOrderPayWindow(item.source, isDeliver: true) {Owner = owner}.ShowDialog(); }
                catch (Exception ex) { wLogger.log(ex, "[Order] Failed to deliver an unpaid order. (orderId=" + item.source._id + ")"); Alert.info(owner, L.i["Order_DeliverFailed"]); }
                finally { _isResolving = false; }
                return;
            }

            // The confirmation text quotes the row's seat and lines; declining returns before the
            // flag is set.
            if (!Alert.confirm(owner, L.i.f("Order_DeliverConfirmFormat", item.seatText,
                                           item.linesText))) return;

            _isResolving = true;
            try
            {
                // markDeliveredAsync runs through Busy.runAsync with the owner and a delivering
                // message.
                var result = await Busy.runAsync(owner, L.i["Order_BusyDelivering"], () => ProductOrderService.markDeliveredAsync(item.source));
                if (!result.isOk)
                {
                    // A failed result whose reason is None shows the not-ready message; any other
                    // reason shows the general delivery failure.
                    Alert.info(owner, L.i[result.reason == WalletFailReason.None
                                          ? "Order_DeliverNotReady" : "Order_DeliverFailed"]);
                    return;
                }

                // 출고 후 재고 차감 실패 — 되돌리지 않고 경고만.
                if (!result.isStockApplied)
                    Alert.info(owner, L.i["Order_DeliverStockFailed"]);
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[Order] Failed to deliver an order. (orderId=" + item.source._id + ")");
                Alert.info(owner, L.i["Order_DeliverFailed"]);
            }
            finally
            {
                _isResolving = false;
            }
        }

        // ── 인쇄: 확인 창 없이 바로 인쇄한다.

        private async void onPrintClick(object sender, RoutedEventArgs e)
        {
            // Printing has no permission check and no _isResolving guard, so it can run alongside
            // another action.
            if (!(sender is Button {Tag: ProductOrderItem item})) return;

            var owner = getOwner();
            if (owner == null) return;

            await OrderReceipt.printAsync(owner, item.source);
        }

        // ── 주문 취소

        private async void onCancelClick(object sender, RoutedEventArgs e)
        {
            // Cancelling needs order.cancel; the cancel window performs the work, and this handler
            // only guards re-entry and logs exceptions.
            if (!Permission.has("order.cancel")) return;
            if (!(sender is Button {Tag: ProductOrderItem item})) return;
            if (_isResolving) return;

            var owner = getOwner();
            if (owner == null) return;

            _isResolving = true;
            try
            {
                var window = new ProductOrderCancelWindow(item.source) {Owner = owner};
                window.ShowDialog();
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[Order] Failed to cancel an order. (orderId=" + item.source._id + ")");
            }
            finally
            {
                _isResolving = false;
            }
        }
    }
}
