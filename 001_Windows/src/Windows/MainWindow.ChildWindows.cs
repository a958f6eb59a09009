/*
 * Runs the main window's status bar, its custom title bar and the tool windows it opens. A
 * periodic sales refresh reloads the open shift, which drives the admin switch button, and then
 * fills the shift and daily sales texts. The daily texts are shown only when the user holds the
 * report permission. A Win32 message hook keeps maximize inside the monitor's work area, and the
 * resize border is switched off while maximized. Each tool window is kept as a single instance in
 * a field: a click creates and centres it, or restores and activates the one already open. Event
 * handlers turn new orders, messages, requests and hardware changes into voice announcements and
 * toasts, and closing the main window closes every child window.
 */
namespace BelvoVex.Windows {
	using System;
	using System.Runtime.InteropServices;
	using System.Threading.Tasks;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Threading;
	using System.Windows.Interop;
	using System.Windows.Media;
	using System.Windows.Shell;
	using BelvoVex.Controls;
	using BelvoVex.Models;
	using BelvoVex.Utils;
	using BelvoVex.Windows.Message;
	using Lanrenor;
	using Drawing = System.Drawing;

	/// <summary>
	/// MainWindow.xaml 的交互逻辑
	/// </summary>
	public partial class MainWindow : Window, ILocalizable, IDarkWindow {
		private async Task refreshSalesAsync() {
			// The countdown is reset before the guard, so a skipped call still pushes the next
			// attempt a full period away. _isSalesLoading stops a second refresh from starting
			// while one is still awaiting.
			this._salesTick = _salesRefreshSeconds;
			if (!Global.isDbReady || this._isSalesLoading) return;
			this._isSalesLoading = true;
			try {
				// The shift totals are always refreshed. The daily store totals depend on the
				// permission, and without it the four daily texts show "-" rather than stale
				// numbers.
				await this.refreshShiftSalesAsync();
				if (Permission.has("report.daily")) {
					await this.refreshTodaySalesAsync();
				}
				else {
					this.salesCashText.Text		=
					this.salesCardText.Text		=
					this.salesBankText.Text		=
					this.salesTotalText.Text		= "-";
				}
			}
			finally {
				// Both callees catch and log their own exceptions, so this finally mostly guards
				// against failures in Permission.has. Without it, one throw would block every
				// later refresh.
				this._isSalesLoading	= false;
			}
		}

		// 이번 시프트 매출 (상태바 "시프트 매출" 줄)
		private async Task refreshShiftSalesAsync() {
			try {
				// The fetched shift is stored on the window before the button update, because
				// updateAdminSwitchButton is called right after it and may read the field.
				this._openShift		= await Shift.getOpenAsync();
				this.updateAdminSwitchButton();
				// With no open shift there is nothing to total, so the three shift texts show "-".
				if (this._openShift == null) {
					this.shiftCashText.Text	=
					this.shiftCardText.Text	=
					this.shiftBankText.Text	= "-";
					return;
				}
				// Totals are requested for the open shift up to the current UTC time. Each payment
				// method is formatted separately.
				var totals = await ShiftService.getTotalsAsync(this._openShift, DateTime.UtcNow);
				this.shiftCashText.Text	= Money.format(totals.getAmount(PayMethod.Cash));
				this.shiftCardText.Text	= Money.format(totals.getAmount(PayMethod.Card));
				this.shiftBankText.Text	= Money.format(totals.getAmount(PayMethod.Bank));
			}
			catch (Exception ex) {
				// The error is logged and swallowed, so a database failure leaves the previous
				// texts on screen instead of breaking the refresh loop.
				norveRio.wLogger.log(ex, "[Sales] Failed to refresh the shift sales on the status bar.");
			}
		}

		// 오늘 매출 (상태바 "매장 매출" 줄)
		private async Task refreshTodaySalesAsync() {
			try {
				// DateTime.Today is local midnight, whereas the shift query above passes a UTC
				// instant.
				var totals = await Revenue.getAsync(DateTime.Today);
				this.salesCashText.Text		= Money.format(totals.getAmount(PayMethod.Cash));
				this.salesCardText.Text		= Money.format(totals.getAmount(PayMethod.Card));
				this.salesBankText.Text		= Money.format(totals.getAmount(PayMethod.Bank));
				this.salesTotalText.Text	= Money.format(totals.total);
			}
			catch (Exception ex) {
				norveRio.wLogger.log(ex, "[Sales] Failed to refresh the daily sales on the status bar.");
			}
		}

		private void updateMaximizeIcon() {
			// While maximized the button shows the restore glyph, otherwise the maximize glyph.
			// The resize border is updated in the same step so the two cannot drift apart.
			maximizeBtn.Content			= this.WindowState == WindowState.Maximized ? "❐" : "□";
			this.applyResizeBorder();
		}

		// 최대화 상태에서는 가장자리 리사이즈가 필요 없으므로 WindowChrome의 리사이즈 테두리를 0으로 둔다.
		private void applyResizeBorder() {
			WindowChrome chrome = WindowChrome.GetWindowChrome(this);
			// A window without WindowChrome has no custom border to adjust, so the method simply
			// returns.
			if (chrome == null) return;
			chrome.ResizeBorderThickness = this.WindowState == WindowState.Maximized ? new Thickness(0) : new Thickness(5);
		}

		// 최대화를 작업 영역으로 제한하려면 Win32 WM_GETMINMAXINFO 보정이 필요하다.
		protected override void OnSourceInitialized(EventArgs e) {
			// The HwndSource exists only once the Win32 handle has been created, which is why the
			// hook is attached here rather than in the constructor.
			base.OnSourceInitialized(e);
			HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
			source?.AddHook(this.onWindowMessage);
		}

		private IntPtr onWindowMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) {
			// Every other message is left unhandled and passes on to default processing.
			if (msg != _wmGetMinMaxInfo) return IntPtr.Zero;
			System.Windows.Forms.Screen screen = System.Windows.Forms.Screen.FromHandle(hwnd);
			Drawing.Rectangle work = screen.WorkingArea;
			Drawing.Rectangle bounds = screen.Bounds;
			// MINMAXINFO 는 창이 위치한 모니터의 로컬 좌표이므로, 모니터 오프셋을 빼서 맞춘다
			MinMaxInfo info = Marshal.PtrToStructure<MinMaxInfo>(lParam);
			// Example: a 1920×1080 monitor with a 40-pixel taskbar at the bottom has a work area
			// of the same origin and 1040 height. That gives maxPosition (0,0) and maxSize
			// 1920×1040, so a maximized window does not cover the taskbar.
			info.maxPosition.x = work.Left - bounds.Left;
			info.maxPosition.y = work.Top - bounds.Top;
			info.maxSize.x = work.Width;
			info.maxSize.y = work.Height;
			// The edited structure is written back into the same lParam buffer, and handled marks
			// the message as consumed.
			Marshal.StructureToPtr(info, lParam, false);
			handled = true;
			return IntPtr.Zero;
		}

		// 시스템 메뉴 → 팝업으로 분리된 시스템 설정 창
		private void onSystemSettingsClick(object _sender, RoutedEventArgs _e) {
			// A closed window reports IsLoaded as false, so the stale reference is replaced with a
			// fresh window. The same check appears in every opener below.
			if (this._systemSettingsWindow == null || !this._systemSettingsWindow.IsLoaded) {
				this._systemSettingsWindow = new SystemSettingsWindow(false);
				WindowPlacement.centerOn(this._systemSettingsWindow, this);
				this._systemSettingsWindow.Show();
			}
			else {
				// 이미 열려 있으면 새로 열지 않고 기존 창을 앞으로
				if (this._systemSettingsWindow.WindowState == WindowState.Minimized) this._systemSettingsWindow.WindowState = WindowState.Normal;
				this._systemSettingsWindow.Activate();
			}
		}

		// 상태바의 충전 요청 버튼 또는 충전 요청 토스트에서 호출한다
		public void openNotification(NotificationTab tab = NotificationTab.ChargeRequest) {
			if (this._notificationWindow == null || !this._notificationWindow.IsLoaded) {
				this._notificationWindow = new NotificationWindow();
				WindowPlacement.centerOn(this._notificationWindow, this);
				this._notificationWindow.Show();
			}
			else {
				if (this._notificationWindow.WindowState == WindowState.Minimized) this._notificationWindow.WindowState = WindowState.Normal;
				this._notificationWindow.Activate();
			}
			// The tab is selected in both branches, so a window that is already open still
			// switches to the requested tab.
			this._notificationWindow.selectTab(tab);
		}

		// 상태바의 메시지 버튼 또는 메시지 토스트에서 호출한다
		public void openMessageWindow() {
			if (this._messageWindow == null || !this._messageWindow.IsLoaded) {
				this._messageWindow = new MessageListWindow();
				WindowPlacement.centerOn(this._messageWindow, this);
				this._messageWindow.Show();
			}
			else {
				if (this._messageWindow.WindowState == WindowState.Minimized) this._messageWindow.WindowState = WindowState.Normal;
				this._messageWindow.Activate();
			}
		}

		private void onMessageClick(object _sender, RoutedEventArgs _e) {
			this.openMessageWindow();
		}

		// 프로그램을 닫을 때 열려 있는 창을 모두 닫는다.
		protected override void OnClosed(EventArgs e) {
			this.closeChildWindows();
			base.OnClosed(e);
		}

		// 열려 있는 창을 모두 닫는다 (프로그램 종료 시)
		private void closeChildWindows() {
			// The global flag stays raised while the children close, and the finally lowers it
			// even if a Close call throws.
			Global.isClosingAllWindows	= true;
			try {
				foreach (Window window in new Window[] {
					this._systemSettingsWindow, this._notificationWindow,
					this._storeManagementWindow, this._memberManagementWindow, this._transactionHistoryWindow,
					this._storeLogWindow, this._productManagementWindow, this._productSalesWindow, this._dailySalesWindow, this._messageWindow
				}) {
					// Fields that were never opened, or whose windows are already closed, are
					// skipped.
					if (window != null && window.IsLoaded) window.Close();
				}
				// 매장별 채팅 창도 모두 닫는다
				MessageChatRegistry.closeAll();
			}
			finally {
				Global.isClosingAllWindows	= false;
			}
		}

		// 상태바의 충전 요청 버튼 → 대기 중인 내역이 있는 탭을 연다 (충전 요청이 우선)
		private void onNotificationClick(object _sender, RoutedEventArgs _e) {
			// The first category with pending items wins, checked in this order: charge requests,
			// low balance, product orders, hardware changes. When all are empty, the charge
			// request tab opens.
			NotificationTab tab =
				ChargeRequestCache.count					> 0	? NotificationTab.ChargeRequest :
				SessionService.countChargeWaiting()			> 0	? NotificationTab.LowBalance :
				ProductOrderCache.count					> 0	? NotificationTab.ProductOrder :
				HardwareChangeCache.count					> 0	? NotificationTab.HardwareChange :
																	NotificationTab.ChargeRequest;
			this.openNotification(tab);
		}

		// 상태바의 상품 주문 버튼 → 상품 주문 내역
		private void onProductOrderClick(object _sender, RoutedEventArgs _e) {
			this.openNotification(NotificationTab.ProductOrder);
		}

		// 상태바의 상품 판매 버튼 → 상품 판매 창
		private void onProductSalesClick(object _sender, RoutedEventArgs _e) {
			if (this._productSalesWindow == null || !this._productSalesWindow.IsLoaded) {
				this._productSalesWindow = new ProductSalesWindow();
				WindowPlacement.centerOn(this._productSalesWindow, this);
				this._productSalesWindow.Show();
			}
			else {
				if (this._productSalesWindow.WindowState == WindowState.Minimized) this._productSalesWindow.WindowState = WindowState.Normal;
				this._productSalesWindow.Activate();
			}
		}

		// 새 상품 주문 도착 → 음성 안내와 토스트 (토스트를 누르면 상품 주문 내역을 연다)
		private void onProductOrderAdded(BelvoVex.Models.ProductOrder order) {
			// The voice plays on the calling thread right away. The toast is queued to the UI
			// dispatcher, so the detail text is built before the queued call.
			CounterVoice.announce(VoiceEvent.ProductOrder, order.seatNumber);
			// Gift orders show their kind name. Other orders show the amount and the payment
			// method name.
			string detail = order.isGift() ?
				ProductOrderKinds.getName(order.getKind()) :
				Money.format(order.totalAmount) + " ₫ · " + Ledger.getMethodName(order.method);
			this.Dispatcher.BeginInvoke(new Action(() =>
				Notify.show(L.i.f("Notify_ProductOrderTitleFormat", order.getSeatLabel()), order.getSummaryText() + "\n" + detail, action: () => this.openNotification(NotificationTab.ProductOrder))
			));
		}

		// 새 회원 메시지 도착 → 음성 안내와 토스트 (토스트를 누르면 해당 회원의 채팅 창을 연다)
		private void onMessageAdded(BelvoVex.Models.Message message) {
			string seat				= message.getSeatLabel();
			// A message without a seat label gets the generic message title.
			string title			= seat.Length == 0 ? L.i["Message_Title"] : L.i.f("Notify_MessageTitleFormat", seat);
			string who				= string.IsNullOrEmpty(message.loginId) ? L.i["Common_Member"] : message.loginId;
			// The account id is read now, so the toast's click action uses this value even if it
			// is invoked much later.
			string accountId		= message._accountId;	// 토스트 액션에서 쓰도록 미리 꺼내 둔다
			CounterVoice.announce(VoiceEvent.Message, message.seatNumber);
			this.Dispatcher.BeginInvoke(new Action(() =>
				Notify.show(title, who + "\n" + BelvoVex.Models.Message.summarize(message.text, 60), action: () => MessageChatRegistry.open(accountId), hint: L.i["Notify_HintOpenChat"])
			));
		}

		// 새 충전·정산 요청 도착 → 음성 안내와 토스트 (토스트를 누르면 충전 요청 탭을 연다)
		private void onChargeRequestAdded(ChargeRequest request) {
			string title		= ChargeRequest.getKindName(request.getKind());
			// A combo request puts the combo name before the amount. A plain charge shows only the
			// amount.
			string subject		= request.isCombo() ? request.comboName + " · " + Money.format(request.amount) + " ₫" : Money.format(request.amount) + " ₫";
			// Combo and plain requests get different voice events.
			CounterVoice.announce(request.isCombo() ? VoiceEvent.ComboRequest : VoiceEvent.ChargeRequest, request.seatNumber);
			this.Dispatcher.BeginInvoke(new Action(() =>
				Notify.show(title,
					request.getSeatLabel() + " · " + (string.IsNullOrEmpty(request.loginId) ? L.i["Common_Member"] : request.loginId) + "\n" + subject + " · " + Ledger.getMethodName(request.method),
					action: () => this.openNotification(NotificationTab.ChargeRequest))
			));
		}

		// 충전 대기 진입 → 토스트 (토스트를 누르면 충전 대기 탭을 연다)
		private void onChargeWaitStarted(Session session) {
			string title		= L.i.f("Notify_ChargeWaitTitleFormat", session.getSeatLabel());
			// The display name is used when present, and the login id otherwise.
			string who			= string.IsNullOrEmpty(session.displayName) ? session.loginId : session.displayName;
			// The minutes are captured now, so the queued toast shows the value as it was when the
			// wait began.
			int minutes			= session.chargeWaitMinutes;
			this.Dispatcher.BeginInvoke(new Action(() =>
				Notify.show(title, who + "\n" + L.i.f("Notify_ChargeWaitBodyFormat", minutes), action: () => this.openNotification(NotificationTab.LowBalance))
			));
		}

		// 좌석의 회원이 바뀌었다는 안내 토스트
		private void onSeatSwitched(Session session, string previousLoginId) {
			string title		= L.i.f("Notify_SeatSwitchedTitleFormat", session.getSeatLabel());
			// An empty previous login id is shown as "-".
			string previous	= string.IsNullOrEmpty(previousLoginId) ? "-" : previousLoginId;
			string member		= string.IsNullOrEmpty(session.displayName) ? session.loginId : session.displayName;
			// This toast passes no click action and an empty hint.
			this.Dispatcher.BeginInvoke(new Action(() =>
				Notify.show(title, L.i.f("Notify_SeatSwitchedBodyFormat", previous, member), null, "")
			));
		}

		// 좌석에서 이용이 시작되면 음성 안내를 한다
		private void onSessionStartedBySeat(Session session) {
			CounterVoice.announce(VoiceEvent.PcStart, session.seatNumber);
		}

		// 손님이 좌석을 옮김 → 음성 안내
		private void onSessionMovedBySeat(Session session, int fromSeatNumber) {
			// The announcement uses fromSeatNumber, the seat the session left.
			CounterVoice.announce(VoiceEvent.SeatMove, fromSeatNumber);
		}

		// 클라이언트 하드웨어 변경 이력 → 토스트 (토스트를 누르면 하드웨어 변경 탭을 연다)
		private void onHardwareChangeAdded(HardwareChange change) {
			var entries			= change.getEntries();
			// An empty change list produces no toast.
			if (entries.Count == 0) return;
			string title		= L.i.f("Notify_HardwareChangeTitleFormat", change.getSeatLabel());
			string body			= HardwareDiff.formatLine(entries[0]);
			// Example: with 3 entries, the body is the first entry's line followed by the "more"
			// text formatted with 2.
			if (entries.Count > 1) body += "\n" + L.i.f("HwChange_MoreFormat", entries.Count - 1);
			this.Dispatcher.BeginInvoke(new Action(() =>
				Notify.show(title, body, action: () => this.openNotification(NotificationTab.HardwareChange))
			));
		}

		// 상태바의 매장 관리 → 매장 관리 창
		private void onStoreManagementClick(object _sender, RoutedEventArgs _e) {
			if (this._storeManagementWindow == null || !this._storeManagementWindow.IsLoaded) {
				this._storeManagementWindow = new StoreManagementWindow();
				WindowPlacement.centerOn(this._storeManagementWindow, this);
				this._storeManagementWindow.Show();
			}
			else {
				if (this._storeManagementWindow.WindowState == WindowState.Minimized) this._storeManagementWindow.WindowState = WindowState.Normal;
				this._storeManagementWindow.Activate();
			}
		}

		// 상태바의 상품 관리 → 상품 관리 창 (열려 있으면 앞으로 가져오고 목록을 새로고침한다)
		private void onProductManagementClick(object _sender, RoutedEventArgs _e) {
			if (this._productManagementWindow == null || !this._productManagementWindow.IsLoaded) {
				this._productManagementWindow = new ProductManagementWindow();
				WindowPlacement.centerOn(this._productManagementWindow, this);
				this._productManagementWindow.Show();
			}
			else {
				if (this._productManagementWindow.WindowState == WindowState.Minimized) this._productManagementWindow.WindowState = WindowState.Normal;
				this._productManagementWindow.Activate();
				// Unlike the store window, an already open window also reloads its list when it is
				// brought forward.
				this._productManagementWindow.refresh();
			}
		}

		// 상태바의 회원 관리 → 회원 관리 창 (열려 있으면 앞으로 가져오고 목록을 새로고침한다)
		private void onMemberManagementClick(object _sender, RoutedEventArgs _e) {
			if (this._memberManagementWindow == null || !this._memberManagementWindow.IsLoaded) {
				this._memberManagementWindow = new MemberManagementWindow();
				WindowPlacement.centerOn(this._memberManagementWindow, this);
				this._memberManagementWindow.Show();
			}
			else {
				if (this._memberManagementWindow.WindowState == WindowState.Minimized) this._memberManagementWindow.WindowState = WindowState.Normal;
				this._memberManagementWindow.Activate();
				this._memberManagementWindow.refreshMembers();
			}
		}

		// 상태바의 입출금 내역 → 입출금 기록 창
		private void onTransactionHistoryClick(object _sender, RoutedEventArgs _e) {
			if (this._transactionHistoryWindow == null || !this._transactionHistoryWindow.IsLoaded) {
				this._transactionHistoryWindow = new TransactionHistoryWindow();
				WindowPlacement.centerOn(this._transactionHistoryWindow, this);
				this._transactionHistoryWindow.Show();
			}
			else {
				if (this._transactionHistoryWindow.WindowState == WindowState.Minimized) this._transactionHistoryWindow.WindowState = WindowState.Normal;
				this._transactionHistoryWindow.Activate();
				this._transactionHistoryWindow.refresh();
			}
		}

		// 상태바의 일마감 → 일마감 창
		private void onDailySalesClick(object _sender, RoutedEventArgs _e) {
			if (this._dailySalesWindow == null || !this._dailySalesWindow.IsLoaded) {
				this._dailySalesWindow = new DailySalesWindow();
				WindowPlacement.centerOn(this._dailySalesWindow, this);
				this._dailySalesWindow.Show();
			}
			else {
				if (this._dailySalesWindow.WindowState == WindowState.Minimized) this._dailySalesWindow.WindowState = WindowState.Normal;
				this._dailySalesWindow.Activate();
				this._dailySalesWindow.refresh();
			}
		}

		private void openStoreLog(string _clientId) {
			// A new window receives the client id through its constructor, and a null id is passed
			// as is.
			if (this._storeLogWindow == null || !this._storeLogWindow.IsLoaded) {
				this._storeLogWindow = new StoreLogWindow(_clientId);
				WindowPlacement.centerOn(this._storeLogWindow, this);
				this._storeLogWindow.Show();
			}
			else {
				if (this._storeLogWindow.WindowState == WindowState.Minimized) this._storeLogWindow.WindowState = WindowState.Normal;
				this._storeLogWindow.Activate();
				// An already open window jumps to the given seat, or reloads the whole log when no
				// id is given.
				if (!string.IsNullOrEmpty(_clientId)) this._storeLogWindow.selectSeat(_clientId);
				else this._storeLogWindow.refresh();
			}
		}

		// 상태바의 클라이언트 로그 버튼 → 전체 매장 로그 창 (열려 있으면 앞으로 가져오고 목록을 새로고침한다)
		private void onClientLogClick(object _sender, RoutedEventArgs _e) {
			// Null requests the log for the whole store rather than for one seat.
			this.openStoreLog(null);
		}

		private void onMinimizeClick(object _sender, RoutedEventArgs _e) {
			this.WindowState = WindowState.Minimized;
		}

		private void onMaximizeClick(object _sender, RoutedEventArgs _e) {
			// The click toggles between Maximized and Normal. A minimized window becomes
			// maximized.
			this.WindowState = this.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
		}

		private void onCloseClick(object _sender, RoutedEventArgs _e) {
			// Closing the window runs OnClosed, which closes every child window as well.
			this.Close();
		}
	}
}
