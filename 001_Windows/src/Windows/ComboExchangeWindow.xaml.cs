/*
 * Lets staff swap the current session's combo ticket for another combo and move the session to a
 * chosen seat, showing the price difference before committing. onLoaded checks the database, loads
 * the account, ticket, sellable combos and move targets, then fills the seat list and starts a
 * 20‑second timer that re-checks the session and rebuilds everything. Choosing a seat lists quotes
 * for that seat's group and rate under the current settlement mode, and choosing a quote fills the
 * settlement details and payment options. Submit rebuilds the quote, asks for confirmation and
 * calls the exchange service. If the exchange succeeds but the seat move fails, the window locks
 * its inputs and the submit button only retries the move.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using BelvoVex.Controls;
using BelvoVex.Models;
using BelvoVex.Utils;
using norveRio;
using Lanrenor;

namespace BelvoVex.Windows
{
	// 콤보 전환 창.
	// 현재 콤보를 새 콤보로 교체하고 선택한 좌석으로 이동한다.
	public partial class ComboExchangeWindow : Window
	{
		/// <summary>
		/// Timer interval, in seconds, for the background refresh started at the end of onLoaded.
		/// </summary>
		private const int _refreshSeconds = 20;

		/// <summary>
		/// Set to true as soon as the exchange succeeds, even when the seat move that follows
		/// fails, so a caller reading it after Close knows the ticket changed.
		/// </summary>
		public Boolean isSaved { get; private set; }

		private readonly Session _session;
		private ClientAccount _account;
		private ComboTicket _ticket;
		private List<Combo> _combos = new List<Combo>();
		private List<SeatMoveTarget> _targets = new List<SeatMoveTarget>();
		/// <summary>
		/// Every move target built by buildSeats; filterSeats copies the matching ones into
		/// _visibleSeats, which is what listSeats shows.
		/// </summary>
		private readonly List<ExchangeSeatItem> _allSeats = new List<ExchangeSeatItem>();
		private readonly ObservableCollection<ExchangeSeatItem> _visibleSeats = new ObservableCollection<ExchangeSeatItem>();
		private readonly ObservableCollection<ExchangeComboItem> _comboItems = new ObservableCollection<ExchangeComboItem>();
		/// <summary>
		/// True while the lists are cleared and refilled, so the selection-changed events that
		/// Clear and SelectedItem assignment raise do not start a nested redraw.
		/// </summary>
		private Boolean _isRendering;
		/// <summary>
		/// Applies to the quotes listed and submitted; the per-seat candidate counts in buildSeats
		/// always use Full.
		/// </summary>
		private ComboExchangeMode _mode = ComboExchangeMode.Full;

		/// <summary>
		/// makeBrush freezes these, so they are read-only and one copy serves every window
		/// instance.
		/// </summary>
		private static readonly Brush _payBrush = makeBrush("#B4622A");		// 추가 결제
		private static readonly Brush _refundBrush = makeBrush("#15803D");	// 잔액 환급
		private static readonly Brush _evenBrush = makeBrush("#6B7A90");	// 차액 없음
		private static readonly Brush _okBrush = makeBrush("#2563EB");		// 목표석 가능

		private DispatcherTimer _timer;
		/// <summary>
		/// Non-null only after an exchange whose seat move failed; it pauses the timer refresh and
		/// turns the submit button into a move retry.
		/// </summary>
		private ExchangeSeatItem _retrySeat;
		private String _retryTicketId;

		public ComboExchangeWindow(Session session)
		{
			InitializeComponent();
			_session = session;

			listSeats.ItemsSource = _visibleSeats;
			listCombos.ItemsSource = _comboItems;

			Loaded += onLoaded;
			// Stops the timer on close so later ticks cannot refresh or close a window that is
			// already closed.
			Closed += delegate (Object _, EventArgs _) { _timer?.Stop(); };
		}

		private async void onLoaded(Object sender, RoutedEventArgs e)
		{
			// Keeps the window at least 40 pixels shorter than the screen's work area.
			Height = Math.Min(Height, SystemParameters.WorkArea.Height - 40);

			lblMember.Text = StaffSeatMove.getMemberLabel(_session) + " · " + _session.getSeatLabel();

			if (!Global.isDbReady)
			{
				Alert.info(this, L.i["Common_DbNotReady"], L.i["ComboExchange_Title"]);
				Close();
				return;
			}

			try
			{
				// Any load failure is logged and closes the window before the UI is filled.
				await Busy.runAsync(this, L.i["Seat_MoveBusyLoading"], loadAsync);
			}
			catch (Exception ex)
			{
				wLogger.log(ex, "[Combo] Failed to open the exchange window. (loginId=" + _session.loginId + ")");
				Alert.info(this, L.i["ComboExchange_LoadFailed"], L.i["ComboExchange_Title"]);
				Close();
				return;
			}

			// A missing ticket or a null basis means there is nothing to exchange, so the window
			// closes instead of showing empty lists.
			if (_ticket == null || computeBasis(DateTime.UtcNow) == null)
			{
				Alert.info(this, L.i["ComboExchange_FailNotExchangeable"], L.i["ComboExchange_Title"]);
				Close();
				return;
			}

			if (_account != null)
				lblBalance.Text = L.i.f("ComboSell_BalanceFormat", Money.format(_account.walletMain), Money.format(_account.walletBonus));

			refreshAll();

			// The timer starts only after the first refreshAll, so each tick works on fully loaded
			// state.
			_timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(_refreshSeconds) };
			_timer.Tick += delegate (Object _, EventArgs _) { onRefreshTick(); };
			_timer.Start();

			txtSearch.Focus();
		}

		private async Task loadAsync()
		{
			_account = await ClientAccount.getById(_session._accountId);
			_ticket = await ComboTicket.getById(_session._comboTicketId);

			var nowUtc = DateTime.UtcNow;
			List<Combo> combos = await Combo.getListSorted();
			// Drops combos that are not sellable at load time and the combo the ticket already
			// holds; this list is not reloaded by the timer, which only rebuilds quotes against
			// it.
			_combos = combos.Where(i => i.isSellableAt(nowUtc) && i._id != _ticket?._comboId).ToList();

			List<SeatMoveTarget> targets = await StaffSeatMove.loadTargetsAsync(_session);
			// Blocked targets never reach the seat list.
			_targets = targets.Where(i => !i.isBlocked).ToList();
		}

		/// <summary>
		/// Returns null when no ticket was loaded; otherwise the basis comes from
		/// ComboExchangeQuote for the session and ticket at the given time.
		/// </summary>
		private ComboExchangeBasis computeBasis(DateTime nowUtc)
		{
			if (_ticket == null) return null;
			return ComboExchangeQuote.computeBasis(_session, _ticket, nowUtc);
		}

		// 주기적으로 다른 관리자 변경 사항을 반영한다.
		private void onRefreshTick()
		{
			// While a move retry is pending the seat and quote must stay fixed, so ticks do
			// nothing.
			if (_retrySeat != null) return;

			if (!isSessionAlive())
			{
				_timer?.Stop();
				Alert.info(this, L.i["ComboExchange_FailNotInUse"], L.i["ComboExchange_Title"]);
				Close();
				return;
			}

			refreshAll();
		}

		private Boolean isSessionAlive()
		{
			// The session counts as alive only if the cache still maps this client to the same
			// session id, the session is Active, and it still holds the ticket loaded at start. A
			// mismatch means another operator changed it.
			Session alive = SessionCache.getByClientId(_session._clientId);
			if (alive?._id != _session._id) return false;
			if (_session.getState() != SessionState.Active) return false;
			return _session._comboTicketId == _ticket?._id;
		}

		// 현재 입력값을 보존하고 목록 전체를 다시 계산한다.
		private void refreshAll()
		{
			var nowUtc = DateTime.UtcNow;

			ComboExchangeBasis basis = computeBasis(nowUtc);
			// With no basis the previous display stays as it is.
			if (basis == null) return;

			lblCurrent.Text = L.i.f("ComboExchange_CurrentFormat", _ticket.comboName, ComboText.formatDuration(basis.remainMinutes), ComboText.formatDuration(basis.totalMinutes));
			lblCurrentValue.Text = L.i.f("ComboExchange_CurrentValueFormat", Money.format(basis.timePrice), Money.format(basis.value));

			buildSeats(basis, nowUtc);
			renderCombos(basis, nowUtc);
		}

		private void buildSeats(ComboExchangeBasis basis, DateTime nowUtc)
		{
			// Caches candidate counts per seat group. Seats without a group share the key "", and
			// a count is reused for later seats of the same group whatever their rate.
			var counts = new Dictionary<String, Int32>();
			_allSeats.Clear();

			foreach (SeatMoveTarget target in _targets)
			{
				var candidateCount = 0;
				// Seats with zero or negative rate keep count 0 and are never quoted. For example,
				// three rated seats in one group cost one pass over _combos, not three.
				if (target.rate > 0)
				{
					String key = target.seatGroupId ?? "";
					if (!counts.TryGetValue(key, out candidateCount))
					{
						candidateCount = _combos.Count(i => ComboExchangeQuote.build(basis, i, target.seatGroupId, target.rate, ComboExchangeMode.Full, nowUtc) != null);
						counts[key] = candidateCount;
					}
				}

				ClientLocal c = target.client;
				_allSeats.Add(
					new ExchangeSeatItem
					{
						_id = c._id,
						number = c.number,
						seatLabel = Session.buildSeatLabel(c.number, c.name),
						groupName = target.seatGroupName,
						seatGroupId = target.seatGroupId,
						rate = target.rate,
						candidateCount = candidateCount,
						infoText = target.rate <= 0 ? L.i["Seat_MoveNoRate"] : (candidateCount == 0 ? L.i["ComboExchange_SeatNoCombo"] : L.i.f("ComboExchange_SeatComboCountFormat", candidateCount)),
						infoBrush = target.rate > 0 && candidateCount > 0 ? _okBrush : _evenBrush
					});
			}

			filterSeats();
		}

		// 목표 좌석 목록을 검색어에 맞게 표시한다.
		private void filterSeats()
		{
			// The selected id is saved so the same seat can be reselected after the list is
			// rebuilt.
			String selectedId = (listSeats.SelectedItem as ExchangeSeatItem)?._id;

			_isRendering = true;
			_visibleSeats.Clear();

			// An empty or whitespace keyword shows every seat.
			var keyword = txtSearch.Text?.Trim() ?? "";
			foreach (ExchangeSeatItem item in _allSeats)
			{
				if (keyword.Length > 0)
				{
					// The keyword is matched case-insensitively against the seat label and group
					// name, and against the seat number written in invariant digits. For example,
					// "12" matches seats 12 and 112.
					var match = item.seatLabel.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0 || item.groupName.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0 || item.number.ToString(System.Globalization.CultureInfo.InvariantCulture).IndexOf(keyword, StringComparison.Ordinal) >= 0;
					if (!match) continue;
				}
				_visibleSeats.Add(item);
			}

			// If the previous seat is filtered out, this clears the selection; _isRendering keeps
			// that from triggering redraw.
			listSeats.SelectedItem = _visibleSeats.FirstOrDefault(i => i._id == selectedId);
			_isRendering = false;
		}

		// 선택 좌석 기준으로 콤보 전환 미리보기를 다시 그린다.
		private void renderCombos(ComboExchangeBasis basis, DateTime nowUtc)
		{
			ExchangeSeatItem seatItem = listSeats.SelectedItem as ExchangeSeatItem;
			// Remembers the selected combo by id so the same combo stays selected when quotes are
			// rebuilt.
			String selectedComboId = (listCombos.SelectedItem as ExchangeComboItem)?.quote.newCombo._id;

			_isRendering = true;
			_comboItems.Clear();

			// Quotes are built only for a selected seat with a positive rate; combos whose quote
			// comes back null are left out.
			if (seatItem != null && seatItem.rate > 0)
			{
				foreach (Combo newCombo in _combos)
				{
					ComboExchangeQuote quote = ComboExchangeQuote.build(basis, newCombo, seatItem.seatGroupId, seatItem.rate, _mode, nowUtc);
					if (quote != null) _comboItems.Add(toItem(quote));
				}
			}

			listCombos.SelectedItem = _comboItems.FirstOrDefault(i => i.quote.newCombo._id == selectedComboId);
			_isRendering = false;

			// The empty-list message gives the reason: no seat chosen, the seat has no rate, or no
			// combo fits.
			lblComboEmpty.Text = seatItem == null ? L.i["ComboExchange_PickSeatFirst"] : (seatItem.rate <= 0 ? L.i["Seat_MoveFeeNotConfigured"] : L.i["ComboExchange_NoCombo"]);
			lblComboEmpty.Visibility = _comboItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

			updateCalc(basis);
		}

		private ExchangeComboItem toItem(ComboExchangeQuote quote)
		{
			Combo c = quote.newCombo;

			var condition = ComboText.formatCondition(c.getType(), c.fromMinute, c.toMinute, c.durationMinutes);
			// The time price is appended only for combos that have products.
			if (c.products.Count > 0) condition = condition + " · " + L.i.f("ComboExchange_TimePriceFormat", Money.format(c.getTimePrice()));

			return new ExchangeComboItem
			{
				quote = quote,
				name = c.name,
				conditionText = condition,
				receiveText = formatReceive(quote) + " · " + L.i.f("ComboExchange_NewValueFormat", Money.format(quote.newValue)),
				diffText = quote.diff > 0 ? L.i.f("ComboExchange_DiffPayFormat", Money.format(quote.diff)) : (quote.diff < 0 ? L.i.f("ComboExchange_DiffRefundFormat", Money.format(-quote.diff)) : L.i["ComboExchange_DiffEven"]),
				diffBrush = quote.diff > 0 ? _payBrush : (quote.diff < 0 ? _refundBrush : _evenBrush)
			};
		}

		private static String formatReceive(ComboExchangeQuote quote)
		{
			// Combos that do not target a duration show the new end time; duration combos show the
			// remaining time granted.
			if (!quote.isDurationTarget) return L.i.f("ComboExchange_ReceiveUntilFormat", formatTime(quote.newEndUtc));
			return L.i.f("ComboExchange_ReceiveDurationFormat", ComboText.formatDuration(quote.newRemainMinutes));
		}

		private static String formatTime(DateTime utc)
		{
			// SpecifyKind makes ToLocalTime treat the value as UTC even when its Kind is
			// Unspecified.
			var local = DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime();
			return local.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
		}

		// 선택 콤보 기준 정산 상세 문구를 갱신한다.
		private void updateCalc(ComboExchangeBasis basis)
		{
			// The current ticket's value line is always refreshed, even when no combo is selected.
			lblCalcOld.Text = L.i.f("ComboExchange_CalcOldFormat", Money.format(basis.value), Money.format(basis.timePrice), Money.format(basis.remainMinutes), Money.format(basis.totalMinutes));

			ExchangeComboItem item = listCombos.SelectedItem as ExchangeComboItem;
			if (item == null)
			{
				rowMode.Visibility = Visibility.Collapsed;
				lblCalcNew.Text = L.i["ComboExchange_PickHint"];
				lblDiff.Text = "";
				lblRoundHint.Visibility = Visibility.Collapsed;
				panelMethod.Visibility = Visibility.Collapsed;
				return;
			}

			ComboExchangeQuote q = item.quote;
			// The Full/Prorated choice is shown only for duration targets.
			rowMode.Visibility = q.isDurationTarget ? Visibility.Visible : Visibility.Collapsed;

			if (!q.isDurationTarget)
				lblCalcNew.Text = L.i.f("ComboExchange_CalcNewWindowFormat", Money.format(q.newValue), Money.format(q.newTimePrice), Money.format(q.newRemainMinutes), Money.format(q.newTotalMinutes), formatTime(q.newEndUtc));
			else if (q.mode == ComboExchangeMode.Prorated)
				lblCalcNew.Text = L.i.f("ComboExchange_CalcNewRatioFormat", Money.format(q.newValue), Money.format(q.newTimePrice), Money.format(basis.remainMinutes), Money.format(basis.totalMinutes), ComboText.formatDuration(q.newRemainMinutes));
			else
				lblCalcNew.Text = L.i.f("ComboExchange_CalcNewFullFormat", Money.format(q.newValue), ComboText.formatDuration(q.newRemainMinutes));

			lblDiff.Text = formatMoneyLine(q.diff, null);
			lblDiff.Foreground = q.diff > 0 ? _payBrush : (q.diff < 0 ? _refundBrush : _evenBrush);
			lblRoundHint.Visibility = Visibility.Visible;

			// Payment methods appear only when something is owed; refunds and even exchanges hide
			// them.
			panelMethod.Visibility = q.payAmount > 0 ? Visibility.Visible : Visibility.Collapsed;
			if (q.payAmount > 0) updateWalletOption(q.payAmount);
		}

		private static String formatMoneyLine(Int64 diff, string methodName)
		{
			// A method name is added only when a payment is due and a name is given.
			if (diff > 0) return methodName == null ? L.i.f("ComboExchange_PayFormat", Money.format(diff)) : L.i.f("ComboExchange_PayMethodFormat", Money.format(diff), methodName);
			if (diff < 0) return L.i.f("ComboExchange_RefundFormat", Money.format(-diff));
			return L.i["ComboExchange_Even"];
		}

		// 잔액 부족이면 지갑 결제를 막는다.
		private void updateWalletOption(Int64 pay)
		{
			// No loaded account counts as a wallet balance of 0. For example, pay 5000 against a
			// balance of 3000 disables the wallet option and moves a checked wallet choice to
			// cash.
			Int64 balance = _account?.walletMain ?? 0;
			var canWallet = pay > 0 && balance >= pay;

			radioWallet.IsEnabled = canWallet;
			if (!canWallet && radioWallet.IsChecked == true) radioCash.IsChecked = true;

			lblWalletHint.Text = canWallet ? L.i["ComboSell_WalletHint"] : L.i.f("ComboSell_WalletHintShortFormat", Money.format(balance));
		}

		private PayMethod getMethod()
		{
			if (radioWallet.IsChecked == true) return PayMethod.Wallet;
			if (radioBank.IsChecked == true) return PayMethod.Bank;
			if (radioCard.IsChecked == true) return PayMethod.Card;
			// Cash is the fallback when no other option is checked.
			return PayMethod.Cash;
		}

		private void onSearchChanged(Object sender, TextChangedEventArgs e)
		{
			// IsLoaded blocks events raised while the XAML initialises, before any data is loaded.
			if (!IsLoaded) return;
			filterSeats();
			// filterSeats may change the selection with _isRendering set, which suppresses the
			// seat handler, so the quotes are redrawn here.
			redraw();
		}

		private void onSeatSelectionChanged(Object sender, SelectionChangedEventArgs e)
		{
			if (_isRendering || !IsLoaded) return;
			redraw();
		}

		private void onComboSelectionChanged(Object sender, SelectionChangedEventArgs e)
		{
			if (_isRendering || !IsLoaded) return;
			// Only the settlement details depend on the chosen combo, so the combo list is not
			// rebuilt.
			ComboExchangeBasis basis = computeBasis(DateTime.UtcNow);
			if (basis != null) updateCalc(basis);
		}

		// 정산 방식을 바꾼다.
		private void onModeChanged(Object sender, RoutedEventArgs e)
		{
			if (!IsLoaded) return;
			// Any state other than Prorated checked falls back to Full.
			_mode = radioModeProrated.IsChecked == true ? ComboExchangeMode.Prorated : ComboExchangeMode.Full;
			redraw();
		}

		private void redraw()
		{
			DateTime nowUtc = DateTime.UtcNow;
			ComboExchangeBasis basis = computeBasis(nowUtc);
			if (basis != null) renderCombos(basis, nowUtc);
		}

		private void onTextToolTipOpening(Object sender, ToolTipEventArgs e)
		{
			TextTrim.onToolTipOpening(sender, e);
		}

		private void onCancelClick(Object sender, RoutedEventArgs e)
		{
			Close();
		}

		private async void onSubmitClick(Object sender, RoutedEventArgs e)
		{
			var title = L.i["ComboExchange_Title"];

			// 이동만 실패한 경우에는 같은 버튼으로 이동을 재시도한다.
			if (_retrySeat != null)
			{
				await retryMoveAsync();
				return;
			}

			if (!(listSeats.SelectedItem is ExchangeSeatItem seatItem))
			{
				Alert.info(this, L.i["ComboExchange_PickSeat"], title);
				return;
			}

			if (!(listCombos.SelectedItem is ExchangeComboItem item))
			{
				Alert.info(this, L.i["ComboExchange_PickCombo"], title);
				return;
			}

			if (!isSessionAlive())
			{
				Alert.info(this, L.i["ComboExchange_FailNotInUse"], title);
				Close();
				return;
			}

			DateTime nowUtc = DateTime.UtcNow;

			// 선택 후 대기하는 사이 값이 변했을 가능성까지 함께 확인한다.
			ComboExchangeBasis basis = computeBasis(nowUtc);
			// The quote is rebuilt at the current time because the basis may have changed since
			// the list was drawn.
			ComboExchangeQuote quote = basis == null ? null : ComboExchangeQuote.build(basis, item.quote.newCombo, seatItem.seatGroupId, seatItem.rate, _mode, nowUtc);
			if (quote == null)
			{
				Alert.info(this, L.i["ComboExchange_FailNotAttachable"], title);
				refreshAll();
				return;
			}

			PayMethod method = getMethod();

			String notice = null;
			ComboExchangeResult result = null;

			// 결제 직전 금액이 바뀌면 최신 금액으로 다시 확인한다.
			for (var attempt = 0; attempt < 3; attempt = attempt + 1)
			{
				var message = buildConfirm(seatItem, quote, method);
				if (notice != null) message = notice + "\n\n" + message;

				// Cancelling the confirmation leaves everything unchanged.
				if (!Alert.confirm(this, message, title)) return;

				btnSubmit.IsEnabled = false;
				try
				{
					// Copies the quote into a local so the lambda sends this round's quote.
					ComboExchangeQuote current = quote;
					result = await Busy.runAsync<ComboExchangeResult>(this, L.i["ComboExchange_Busy"], () => ComboService.exchangeAsync(_session, current, seatItem._id, method, txtNote.Text));
				}
				catch (Exception ex)
				{
					wLogger.log(ex, "[Combo] Failed to exchange. (loginId=" + _session.loginId + ")");
					// An exception is turned into a DbError result so the code below handles it
					// like any other failure.
					result = ComboExchangeResult.fail(ComboExchangeFail.DbError);
				}
				finally
				{
					btnSubmit.IsEnabled = true;
				}

				if (result.reason != ComboExchangeFail.AmountChanged || result.quote == null) break;

				quote = result.quote;
				notice = L.i["ComboExchange_AmountChanged"];
			}

			if (result == null) return;

			if (!result.isOk)
			{
				Alert.info(this, result.getMessage(), title);

				// 사용 중이 아니거나 전환 기준이 충돌했다면 다시 계산해도 안전하지 않다.
				if (result.reason == ComboExchangeFail.NotInUse || result.reason == ComboExchangeFail.Conflict) { Close(); return; }

				refreshAll();
				return;
			}

			// The exchange is committed from here on, so the timer stops and isSaved is set before
			// the move outcome is checked.
			isSaved = true;
			_timer?.Stop();

			if (result.isTicketNotLinked)
				Alert.info(this, L.i["ComboExchange_TicketNotLinked"], L.i["ComboSell_CheckNeededTitle"]);

			// Prefers the quote returned by the service, which reflects what was actually charged.
			ComboExchangeQuote final = result.quote ?? quote;

			// 좌석 이동에 실패했으면 같은 창에서 이동만 재시도할 수 있게 한다.
			if (!result.isMoved)
			{
				// The retry move uses the ticket id returned by the exchange.
				enterRetryMode(seatItem, result.ticket?._id);
				Alert.info(this, L.i.f("ComboExchange_MoveFailedFormat", L.i[StaffSeatMove.getMessageKey(result.moveResult)]), title);
				return;
			}

			var done = L.i.f("ComboExchange_DoneFormat", final.newCombo.name, seatItem.seatLabel, formatMoneyLine(final.diff, final.diff > 0 ? PayMethods.getName(method) : null));
			// Success is still reported when the combo was not attached, with an extra warning
			// line.
			if (!result.isComboAttached) done = done + "\n\n" + L.i["ComboExchange_NotAttached"];

			Alert.info(this, done, title);
			Close();
		}

		private String buildConfirm(ExchangeSeatItem seatItem, ComboExchangeQuote quote, PayMethod method)
		{
			// The confirmation shows member, current seat, target seat, old and new combo, what is
			// received, both values and the payment or refund line.
			return L.i.f("ComboExchange_ConfirmFormat", StaffSeatMove.getMemberLabel(_session), _session.getSeatLabel(), seatItem.seatLabel, quote.basis.ticket.comboName, quote.newCombo.name, formatReceive(quote), Money.format(quote.basis.value), Money.format(quote.newValue), formatMoneyLine(quote.diff, quote.diff > 0 ? PayMethods.getName(method) : null));
		}

		// 입력을 막고 재시도 버튼을 표시한다.
		private void enterRetryMode(ExchangeSeatItem seatItem, String ticketId)
		{
			// Locks every input so the retry targets exactly the seat and ticket of the finished
			// exchange.
			_retrySeat = seatItem;
			_retryTicketId = ticketId;

			listSeats.IsEnabled = false;
			listCombos.IsEnabled = false;
			txtSearch.IsEnabled = false;
			rowMode.IsEnabled = false;
			panelMethod.IsEnabled = false;
			txtNote.IsEnabled = false;

			btnSubmit.Content = L.i["ComboExchange_RetryMove"];
		}

		// 전환은 완료됐고 좌석 이동만 실패했을 때 다시 시도한다.
		private async Task retryMoveAsync()
		{
			var title = L.i["ComboExchange_Title"];
			ExchangeSeatItem target = _retrySeat;

			// Re-reads the live session, because the exchange may have changed it and time has
			// passed since the failure.
			Session live = SessionCache.getByClientId(_session._clientId);
			if (live == null || live._id != _session._id || live.getState() != SessionState.Active)
			{
				Alert.info(this, L.i["Seat_NotInUse"], title);
				Close();
				return;
			}

			if (StaffSeatMove.refuseIfBlocked(this, live)) return;

			// The target seat must still be idle before the move is attempted.
			if (!StaffSeatMove.isTargetIdle(target._id))
			{
				Alert.info(this, L.i["Seat_MoveTargetNotIdle"], title);
				return;
			}

			String ticketId = _retryTicketId;

			btnSubmit.IsEnabled = false;
			SessionStartResult result;
			try
			{
				(SessionStartResult r, Session _) = await Busy.runAsync(this, L.i["Seat_MoveBusyMoving"], () => SessionService.moveSeatAsync(live, target._id, DateTime.UtcNow, false, ticketId, false));
				result = r;
			}
			catch (Exception ex)
			{
				wLogger.log(ex, "[Combo] Failed to retry the move after an exchange. (loginId=" + live.loginId + ")");
				result = SessionStartResult.DbError;
			}
			finally
			{
				btnSubmit.IsEnabled = true;
			}

			// On failure retry mode stays on, so the button can be pressed again.
			if (result != SessionStartResult.Ok)
			{
				Alert.info(this, L.i[StaffSeatMove.getMessageKey(result)], title);
				return;
			}

			wLogger.log($"[Combo] Moved after an exchange. (loginId={live.loginId}, to={target.seatLabel})");
			Alert.info(this, L.i.f("Seat_MoveDoneFormat", target.seatLabel, ""), title);
			Close();
		}

		private static Brush makeBrush(String color)
		{
			// Parses a hex colour string and freezes the brush so the static fields hold a
			// read-only instance.
			var brush = (Brush)new BrushConverter().ConvertFromString(color);
			brush.Freeze();
			return brush;
		}
	}
}
