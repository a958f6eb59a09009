/*
 * Handles the main window's seat context-menu actions and account switching, and keeps the seat
 * tiles in step with session, client and cache data. Most handlers check a permission and take the
 * seat from the sender's DataContext or a list from getMenuTargets. Bulk handlers split the
 * targets into actionable and skipped groups, confirm, act, then call updateSeats to refresh the
 * tiles. reloadSeats rebuilds the seat list from the client list and ends in updateSeats, which
 * the one-second timer started in startClock also calls. Account changes run through switchTo,
 * which resets the child windows, permissions, seats, tray title, admin button and sales.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using System.Windows.Threading;
using Microsoft.Win32;
using BelvoVex.Controls;
using BelvoVex.Models;
using BelvoVex.Utils;
using BelvoVex.Windows.MemberManagement;
using BelvoVex.Windows.Message;
using BelvoVex.Windows.ProductOrder;
using norveRio;

namespace BelvoVex.Windows
{
	public partial class MainWindow : Window, ILocalizable, IDarkWindow
	{
		/// <summary>
		/// Starts a staff session on each seat in turn, awaiting each call before the next, and
		/// returns the seats whose start result was not Ok. An empty input gives an empty list.
		/// </summary>
		static async Task<List<Seat>> startStaffManyAsync(List<Seat> seats, Account staff)
		{
			List<Seat> failed = new List<Seat>();
			foreach(Seat seat in seats)
			{
				// Only the first tuple item, the start result, is checked; the other items are
				// ignored.
				if((await SessionService.startStaffAsync(seat._clientId, staff)).Item1 != Lanrenor.SessionStartResult.Ok) failed.Add(seat);
			}
			return failed;
		}

		void onSeatMoveClick(object sender, RoutedEventArgs e)
		{
			if(!Permission.has("seat.move")) return;
			if(!(sender is FrameworkElement element) || !(element.DataContext is Seat seat)) return;
			Session session = SessionCache.getByClientId(seat._clientId);
			// A seat with no cached session has nothing to move, so the user gets an info message
			// instead of the dialog.
			if(session == null)
			{
				Alert.info(this, L.i["Seat_NotInUse"], L.i["Seat_MenuMove"]);
				return;
			}
			// When refuseIfBlocked returns true, the move stops before any dialog is built.
			if(StaffSeatMove.refuseIfBlocked(this, session)) return;
			SeatMoveTargetWindow window = new SeatMoveTargetWindow(session);
			window.Owner = this;
			window.ShowDialog();
			// The tiles are refreshed only when the dialog reports a save, so a cancelled move
			// leaves them as they were.
			if(window.isSaved) updateSeats();
		}

		async void onForceEndClick(object sender, RoutedEventArgs e)
		{
			if(!Permission.has("seat.forceEnd")) return;
			List<Seat> targets = getMenuTargets(sender);
			if(targets.Count == 0) return;
			string title = L.i["Seat_MenuForceEnd"];

			// Targets fall into three groups: unoccupied, occupied but still checking, and in use.
			// For example, with A free, B occupied and checking, and C occupied, A is skipped as
			// not in use, B is skipped as checking, and only C is force-ended.
			List<Seat> occupied = targets.Where(i => i.isOccupied).ToList();
			List<Seat> skippedNotInUse = targets.Except(occupied).ToList();
			List<Seat> skippedCheck = occupied.Where(i => i.isChecking).ToList();
			List<Seat> inUse = occupied.Except(skippedCheck).ToList();

			List<string> skippedParts = new List<string>();
			if(skippedNotInUse.Count > 0) skippedParts.Add(L.i.f("Seat_EndSkipNotInUseFormat", skippedNotInUse.Count, describeSeats(skippedNotInUse)));
			if(skippedCheck.Count > 0) skippedParts.Add(L.i.f("Seat_EndSkipCheckingFormat", skippedCheck.Count, describeSeats(skippedCheck)));
			if(inUse.Count == 0)
			{
				// When nothing is in use and some seats were skipped for checking, the message is
				// only the skip lines. Otherwise it is the not-in-use text with any skip lines
				// appended.
				Alert.info(this, skippedCheck.Count > 0 ? string.Join("\n", skippedParts) : withSkipped(L.i["Seat_NotInUse"], skippedParts), title);
				return;
			}

			// The detailed single-session confirmation is used only when exactly one seat was
			// targeted and its session is in the cache. In every other case the count-and-list
			// format is used.
			Session single = targets.Count == 1 ? SessionCache.getByClientId(inUse[0]._clientId) : null;
			string head = single != null
				? BelvoVex.Utils.StaffSeatActions.buildEndConfirm(single)
				: L.i.f("Seat_EndConfirmManyFormat", inUse.Count, describeInUse(inUse));
			if(!Alert.confirm(this, withSkipped(head, skippedParts), title)) return;

			(_, List<Seat> failed, bool settleStuck) = await Busy.runAsync(this,
					L.i["Seat_PowerBusySettling"], () => forceCloseSeatsAsync(inUse));
			// The tiles are refreshed whatever the outcome. Failed seats are reported first, and
			// the settlement warning shows only when no seat failed. The first result of the busy
			// task is discarded.
			updateSeats();
			if(failed.Count > 0) Alert.info(this, L.i.f("Seat_EndFailedFormat", failed.Count, describeSeats(failed)), title);
			else if(settleStuck) Alert.info(this, L.i["Seat_SettleFailed"], L.i["Seat_SettleFailedTitle"]);
		}

		void onSeatUpdateClick(object sender, RoutedEventArgs e)
		{
			if(!Permission.has("seat.update")) return;
			List<Seat> targets = getMenuTargets(sender);
			if(targets.Count == 0) return;
			string title = L.i["Seat_UpdateTitle"];

			// 오프라인은 명령 큐에 넣어도 실행이 안 되니 차단하고 이유를 알려준다
			List<Seat> canUpdate = targets.Where(i => i.canUpdate).ToList();
			// Seats that cannot update are split by occupancy: occupied ones are skipped as in
			// use, and the rest are reported as offline. For example, if the targets are A
			// updatable, B occupied and C idle but not updatable, then A gets the update, B is
			// skipped as in use and C as offline.
			List<Seat> skippedInUse = targets.Where(i => !i.canUpdate && i.isOccupied).ToList();
			List<Seat> skippedOffline = targets.Except(canUpdate).Except(skippedInUse).ToList();
			List<string> skippedParts = new List<string>();
			if(skippedInUse.Count > 0) skippedParts.Add(L.i.f("Seat_UpdateSkipInUseFormat", skippedInUse.Count, describeSeats(skippedInUse)));
			if(skippedOffline.Count > 0) skippedParts.Add(L.i.f("Seat_PowerSkipOfflineFormat", skippedOffline.Count, describeSeats(skippedOffline)));
			if(canUpdate.Count == 0)
			{
				Alert.info(this, withSkipped(L.i["Seat_PowerNothing"], skippedParts), title);
				return;
			}

			// canUpdate[0] exists here because canUpdate is not empty, and with a single target it
			// must be that target.
			string head = targets.Count == 1
				? L.i.f("Seat_UpdateConfirmFormat", canUpdate[0].seatLabel)
				: L.i.f("Seat_UpdateConfirmManyFormat", canUpdate.Count, describeSeats(canUpdate));
			if(!Alert.confirm(this, withSkipped(head, skippedParts), title)) return;
			// Each eligible client gets an update request on its live record and one system log
			// entry. A single summary log line follows the loop.
			foreach(Seat seat in canUpdate)
			{
				ClientLive.get(seat._clientId).postUpdateRequested();
				SystemLog.write(SystemLogAction.ClientUpdatePushed, seat.seatLabel);
			}
			wLogger.log($"[Update] Pushed to clients. (count={canUpdate.Count}, " +
					$"seats={string.Join(",", canUpdate.Select(i => i.seatLabel))})");
		}

		void onSeatLogClick(object sender, RoutedEventArgs e)
		{
			if(!Permission.has("log.client")) return;
			if(!(sender is FrameworkElement element) || !(element.DataContext is Seat seat)) return;
			// The log viewer is opened by client id, so it works whether or not the seat has a
			// session.
			openStoreLog(seat._clientId);
		}

		void onSeatHardwareClick(object sender, RoutedEventArgs e)
		{
			if(!Permission.has("store.client")) return;
			if(!(sender is FrameworkElement element) || !(element.DataContext is Seat seat)) return;
			new SeatHardwareWindow(seat._clientId, seat.seatLabel) { Owner = this }.ShowDialog();
		}

		void onTextToolTipOpening(object sender, ToolTipEventArgs e)
		{
			// Forwards to the shared trimmed-text tooltip handler.
			Lanrenor.TextTrim.onToolTipOpening(sender, e);
		}

		void onSeatChargeRequestClick(object sender, RoutedEventArgs e)
		{
			openNotification(NotificationTab.ChargeRequest);
		}

		void onSeatProductSellClick(object sender, RoutedEventArgs e)
		{
			openProductSell(sender, Lanrenor.ProductOrderKind.CounterSale);
		}

		void onSeatProductGiftClick(object sender, RoutedEventArgs e)
		{
			openProductSell(sender, Lanrenor.ProductOrderKind.CounterGift);
		}

		async void onSeatChargeClick(object sender, RoutedEventArgs e)
		{
			await openSeatChargeAsync(sender, ChargeMode.Charge);
		}

		async void onSeatChargeRevokeClick(object sender, RoutedEventArgs e)
		{
			await openSeatChargeAsync(sender, ChargeMode.ChargeRevoke);
		}

		async void onSeatBonusChargeClick(object sender, RoutedEventArgs e)
		{
			await openSeatChargeAsync(sender, ChargeMode.Bonus);
		}

		async void onSeatBonusRevokeClick(object sender, RoutedEventArgs e)
		{
			await openSeatChargeAsync(sender, ChargeMode.BonusRevoke);
		}

		/// <summary>
		/// Shared by the four charge handlers, which differ only in the mode. The seat's accountId
		/// is passed as it stands, and it is null for free and staff seats.
		/// </summary>
		async Task openSeatChargeAsync(object sender, ChargeMode mode)
		{
			if(!(sender is FrameworkElement element) || !(element.DataContext is Seat seat)) return;
			await StaffSeatActions.openChargeAsync(this, seat._clientId, seat.accountId, mode);
		}

		// 좌석 우클릭의 쪽지는 그 손님(회원)과 주고받는 1:1 쪽지
		void onSeatMessageClick(object sender, RoutedEventArgs e)
		{
			if(!(sender is FrameworkElement element) || !(element.DataContext is Seat seat)) return;
			// A one-to-one message needs a member account, then a ready database. The checks run
			// in that order, so a free seat reports the missing member even while the database is
			// down.
			if(String.IsNullOrEmpty(seat.accountId))
			{
				Alert.info(this, L.i["Seat_NoMember"], L.i["Message_Title"]);
				return;
			}
			if(!Global.isDbReady)
			{
				Alert.info(this, L.i["Common_DbNotReadyRetry"], L.i["Message_Title"]);
				return;
			}
			MessageChatRegistry.open(seat.accountId);
		}

		void openProductSell(object sender, Lanrenor.ProductOrderKind kind)
		{
			// The permission and the dialog title both follow the kind: CounterGift uses the gift
			// key, and every other kind uses the sell key.
			if(!Permission.has(kind == Lanrenor.ProductOrderKind.CounterGift ? "order.gift" : "order.sell")) return;
			if(!(sender is FrameworkElement element) || !(element.DataContext is Seat seat)) return;
			string titleKey = kind == Lanrenor.ProductOrderKind.CounterGift ? "Seat_MenuGiftProduct" : "Seat_MenuSellProduct";
			if(String.IsNullOrEmpty(seat.accountId))
			{
				Alert.info(this, L.i["Seat_NoMember"], L.i[titleKey]);
				return;
			}
			if(!Global.isDbReady)
			{
				Alert.info(this, L.i["Common_DbNotReady"], L.i[titleKey]);
				return;
			}
			// The sale is bound to the seat's member account, not to the client, so it follows the
			// member.
			ProductOrderSellWindow window = new ProductOrderSellWindow(Utils.ProductSellTarget.from(seat.accountId), kind);
			window.Owner = this;
			window.ShowDialog();
		}

		void onSeatComboSellClick(object sender, RoutedEventArgs e)
		{
			if(!Permission.has("combo.sell")) return;
			if(!(sender is FrameworkElement element) || !(element.DataContext is Seat seat)) return;
			if(String.IsNullOrEmpty(seat.accountId))
			{
				Alert.info(this, L.i["Seat_NoMember"], L.i["Seat_MenuSellCombo"]);
				return;
			}
			if(!Global.isDbReady)
			{
				Alert.info(this, L.i["Common_DbNotReady"], L.i["Seat_MenuSellCombo"]);
				return;
			}
			// The combo dialog gets the member account, null for its second argument, and the
			// seat's client id.
			ComboSellWindow window = new ComboSellWindow(seat.accountId, null, seat._clientId); window.Owner = this;
			window.ShowDialog();
			if(window.isSaved) updateSeats();
		}

		void onSeatComboExchangeClick(object sender, RoutedEventArgs e)
		{
			if(!Permission.has("combo.sell")) return;
			if(!(sender is FrameworkElement element) || !(element.DataContext is Seat seat)) return;
			string title = L.i["Seat_MenuExchangeCombo"];
			Session session = SessionCache.getByClientId(seat._clientId);
			// This is the same condition that sets canExchangeCombo in updateSeats: a member
			// session, not staff, with an active combo and in the Active state.
			if(session == null || session.isStaff() || !session.isComboActive() || session.getState() != Lanrenor.SessionState.Active)
			{
				Alert.info(this, L.i["ComboExchange_FailNotInUse"], title);
				return;
			}
			if(!Global.isDbReady)
			{
				Alert.info(this, L.i["Common_DbNotReady"], title);
				return;
			}
			// Same block check as a seat move, run only after the session and database checks
			// pass.
			if(StaffSeatMove.refuseIfBlocked(this, session)) return;
			ComboExchangeWindow window = new ComboExchangeWindow(session);
			window.Owner = this;
			window.ShowDialog();
			if(window.isSaved) updateSeats();
		}

		void onProductSellClick(object sender, RoutedEventArgs e)
		{
			if(!Permission.has("order.sell")) return;
			if(!Global.isDbReady) { Alert.info(this, L.i["Common_DbNotReady"], L.i["Main_SellProduct"]); return; }
			// A counter sale with no seat or member, built from ProductSellTarget.walkIn.
			ProductOrderSellWindow window = new ProductOrderSellWindow(Utils.ProductSellTarget.walkIn(), Lanrenor.ProductOrderKind.CounterSale);
			window.Owner = this;
			window.ShowDialog();
		}

		void onShiftHandoverClick(object sender, RoutedEventArgs e)
		{
			if(_systemSettingsWindow?.refuseWhileBusy() == true) return;
			if(!confirmLeaveSeatEdit()) return;
			ShiftHandoverWindow window = new ShiftHandoverWindow();
			window.Owner = this;
			// The handover goes ahead only when the dialog returns true and names the incoming
			// account.
			if(window.ShowDialog() != true || window.handedTo == null) return;
			Account incoming = window.handedTo;
			wLogger.log($"[Main] Shift handed over. (to={incoming._id})");
			// Auto-login is cleared so the outgoing account's saved credentials are not used at
			// the next start.
			switchTo(incoming, clearAutoLogin: true, logLogin: true);
			Alert.info(this, L.i.f("Shift_DoneFormat", incoming.getDisplayName()), L.i["Shift_Title"]);
		}

		void onAdminSwitchClick(object sender, RoutedEventArgs e)
		{
			switchAccount();
		}

		// 관리자로 올라가 있으니 복귀(로그아웃), 스태프면 관리자 로그인
		void switchAccount()
		{
			if(Permission.isCurrentAdmin) onLogoutClick();
			else openAdminLogin();
		}

		string getTrayAccountTitle()
		{
			return L.i[Permission.isCurrentAdmin ? "Tray_Logout" : "Tray_AdminLogin"];
		}

		void updateAdminSwitchButton()
		{
			// A staff user always sees the admin login button. An admin sees the back-to-staff
			// button only while _openShift is set.
			if(!Permission.isCurrentAdmin)
			{
				btnAdminSwitch.Content = L.i["Main_AdminLogin"];
				btnAdminSwitch.Visibility = Visibility.Visible;
			}
			else
			{
				btnAdminSwitch.Content = L.i["Main_BackToStaff"];
				btnAdminSwitch.Visibility = _openShift != null ? Visibility.Visible : Visibility.Collapsed;
			}
		}

		void openAdminLogin()
		{
			if(_systemSettingsWindow?.refuseWhileBusy() == true) return;
			if(!confirmLeaveSeatEdit()) return;
			AdminLoginWindow window = new AdminLoginWindow();
			window.Owner = this;
			// Nothing changes unless the dialog returns true with an account. The previous staff
			// id is logged before the switch replaces Global.currentAccount.
			if(window.ShowDialog() != true || window.account == null) return;
			wLogger.log($"[Main] Admin logged in over a staff. (staff={Global.currentAccount?._id})");
			// Auto-login is kept, so the staff credentials stay saved under the admin session.
			switchTo(window.account, clearAutoLogin: false, logLogin: true);
		}

		static async Task<Account> getShiftStaffAsync()
		{
			// Returns the counter account of the open shift, or null when no shift is open or the
			// read throws. The exception is logged and not rethrown, so the caller falls back to a
			// plain logout.
			try
			{
				Shift shift = await Shift.getOpenAsync();
				return shift == null ? null : await Account.getById(shift._counterAccountId);
			}
			catch(Exception e)
			{
				wLogger.log(e, "[Main] Failed to read the open shift for the admin logout.");
				return null;
			}
		}

		void switchTo(Account account, bool clearAutoLogin, bool logLogin)
		{
			// Child windows are closed before the account changes, so none stay open from the
			// previous account.
			closeChildWindows();
			Global.currentAccount = account;
			if(logLogin) SystemLog.write(SystemLogAction.StaffLogin, account._id);
			if(clearAutoLogin)
			{
				// These are the same auto-login fields cleared by a full logout, saved at once.
				Global.settings.id = "";
				Global.settings.pw = "";
				Global.settings.autoLogin = false;
				Global.saveSettings();
			}
			// Permissions are applied before the seats are rebuilt and before the tray title and
			// admin button are recomputed from the new account.
			applyPermissions();
			reloadSeats();
			if(_trayLogoutMenu != null) _trayLogoutMenu.title = getTrayAccountTitle();
			updateAdminSwitchButton();
			refreshSalesAsync();
		}

		async void onLogoutClick()
		{
			if(_systemSettingsWindow?.refuseWhileBusy() == true) return;
			// Only an admin can log out here. With an open shift the admin falls back to that
			// shift's staff; otherwise the app returns to the login window.
			if(!Permission.isCurrentAdmin) return;
			Account shiftStaff = await getShiftStaffAsync();
			if(shiftStaff != null)
			{
				if(!TrayConfirm.logoutToShift(this, shiftStaff.getDisplayName())) return;
				if(!confirmLeaveSeatEdit()) return;
				SystemLog.write(SystemLogAction.StaffLogout, Global.currentAccount?._id);
				wLogger.log($"[Main] Admin logout. Returning to the shift staff. (id={shiftStaff._id})");
				// Returning to the shift staff writes a logout entry but no login entry, because
				// logLogin is false.
				switchTo(shiftStaff, clearAutoLogin: false, logLogin: false);
				return;
			}
			if(!TrayConfirm.logout(this)) return;
			if(!confirmLeaveSeatEdit()) return;
			SystemLog.write(SystemLogAction.StaffLogout, Global.currentAccount?._id);
			wLogger.log("[Main] Logout.");
			Global.currentAccount = null;
			Global.settings.id = "";
			Global.settings.pw = "";
			Global.settings.autoLogin = false;
			Global.saveSettings();
			// The flag is set before Close, so it is already true while the window closes after
			// the login window is shown.
			_isLoggingOut = true;
			LoginWindow loginWindow = new LoginWindow();
			WindowPlacement.centerOn(loginWindow, this);
			loginWindow.Show();
			Close();
		}

		void shutdown()
		{
			if(_systemSettingsWindow?.refuseWhileBusy() == true) return;
			if(!TrayConfirm.exit(this)) return;
			wLogger.log("[Main] Shutdown requested from tray.");
			// The global shutdown flag is raised before Application.Shutdown is called.
			Global.isShuttingDown = true;
			Application.Current.Shutdown();
		}

		// 단일 경로라 편집 중에는 다시 그리지 않고 끝나면 다시 그림
		void reloadSeats()
		{
			if(_isEditingLayout) { _seatReloadPending = true; return; }
			// Any seat-move drag is cancelled before the list it refers to is cleared.
			cancelSeatMoveDrag();
			List<ClientLocal> clients = ClientLocal.sortForLayout(Prirafen.getClients(), _sort);
			seats.Clear();
			foreach(ClientLocal client in clients)
			{
				seats.Add(new Seat
				{
					_clientId = client._id,
					number = client.number,
					name = client.name ?? "",
					seatLabel = Session.buildSeatLabel(client.number, client.name),
					ip = client.ip,
					layoutX = client.layoutX ?? 0,
					layoutY = client.layoutY ?? 0,
					layoutScalePercent = (_isManualLayout && client.hasLayout()) ? client.getLayoutScale() : _autoScale,
					hasPosition = client.hasLayout(),
					zIndex = client.getLayoutZ()
				});
			}
			// Guarded because Max throws on an empty sequence. With no seats, _zTop is 0.
			_zTop = seats.Count == 0 ? 0 : seats.Max(i => i.zIndex);
			// 다시 그리면 PC 고유 선택이 사라지므로 보낸 뒤 돌려놓음
			reapplyPicks();
			// Three-digit count, for example 7 becomes "007".
			seatCountText.Text = seats.Count.ToString("D3");
			ensureSeatPositions();
			applySeatPanelMode();
			updateSeatToolbarUi();
			updateSeats();
		}

		void updateSeats()
		{
			// Two clocks are used: the timer value for the connection check and state resolution,
			// and epoch milliseconds for billing, reservations and countdowns.
			long nowMs = wCommon.getTimerMsLong();
			long nowEpochMs = Lanrenor.Billing.nowMs();
			int userCount = 0;
			// Team arrival counts are computed once per pass and looked up per seat, not recounted
			// for each tile.
			Dictionary<string, (int, int)> teamCounts = SeatTeam.countAll(Lanrenor.Billing.fromEpochMs(nowEpochMs));
			foreach(Seat seat in seats)
			{
				ChargeRequest request = ChargeRequestCache.getByClientId(seat._clientId);
				seat.chargeRequestText = request == null ? ""
						: request.isCombo() ? L.i.f("Seat_TileComboRequestFormat", request.comboName)
						: L.i.f("Seat_TileChargeRequestFormat", Lanrenor.Money.format(request.amount));
				int orderCount = ProductOrderCache.countByClientId(seat._clientId);
				seat.productOrderText = orderCount == 0 ? "" : L.i.f("Seat_TileOrderCountFormat", orderCount);
				ClientLive live = ClientLive.get(seat._clientId);
				seat.version = live.version;
				bool connected = live.isBillingOnline(nowMs);
				seat.isConnected = connected;
				seat.processName = connected ? live.foregroundName : "";
				seat.windowTitle = connected ? live.foregroundTitle : "";
				Session session = SessionCache.getByClientId(seat._clientId);
				ClientLocal client = Prirafen.getClient(seat._clientId);
				seat.state = (int)SeatStateResolver.resolve(session, live, client, nowMs);
				seat.needsCleaning = session == null && (client?.needsCleaning ?? false);
				seat.needsIntegrityCheck = live.integrityError.Length > 0;
				seat.integrityFiles = live.integrityError;

				// A seat without a session shows its active reservation, if any. Team fields are
				// filled only for a team reservation, and every session field is reset.
				if(session == null)
				{
					SeatReservation reservation = client?.getActiveReservation(Lanrenor.Billing.fromEpochMs(nowEpochMs));
					SeatReservation team = (reservation != null && reservation.isTeam) ? reservation : null;
					(int total, int arrived) = team != null && teamCounts.TryGetValue(team._teamId, out (int, int) counts)
							? counts : (0, 0);
					seat.teamText = team?.teamName ?? "";
					seat.teamProgressText = team != null ? $"{arrived}/{total}" : "";
					seat.isTeamArrived = team?.isArrived ?? false;
					seat.teamId = team?._teamId ?? "";
					seat.isChecking = false;
					seat.isUnlock = false;
					seat.isAwaitingSeat = false;
					seat.autoEndRemainText = "";
					// The reservation name is shown unless the seat's team reservation has
					// arrived, in which case the arrived name is used.
					seat.memberName = team == null || !team.isArrived ? (reservation?.displayName ?? "") : team.arrivedDisplayName;
					seat.accountId = null;
					// The countdown runs to the reservation end. For example, 90,000 ms left shows
					// "1:30".
					seat.waitRemainText = reservation != null ? formatRemain(Lanrenor.Billing.toEpochMs(reservation.untilUtc) - nowEpochMs) : "";
					seat.usageTime = "";
					seat.price = "";
					seat.comboText = "";
					seat.canExchangeCombo = false;
				}
				else
				{
					seat.teamId = "";
					seat.teamText = "";
					seat.teamProgressText = "";
					seat.isTeamArrived = false;
					// The pending-deadline countdown shows only for paused or charge-waiting
					// sessions.
					seat.waitRemainText = (session.isPaused() || session.isChargeWaiting())
							? formatRemain(Lanrenor.Billing.toEpochMs(session.getPendingDeadline()) - nowEpochMs) : "";
					seat.autoEndRemainText = session.autoEndUtc is DateTime autoEnd
							? formatRemain(Lanrenor.Billing.toEpochMs(autoEnd) - nowEpochMs) : "";
					seat.isChecking = SessionService.isUnconfirmed(session, live);
					seat.isAwaitingSeat = session.awaitingSeat;
					// Every seat with a session is counted, staff and unlock sessions included.
					userCount++;
					seat.isUnlock = session.isUnlock;
					seat.memberName = session.isUnlock ? "" : session.isStaff() ? L.i.f("Seat_StaffPrefixFormat", session.displayName) : session.displayName;
					seat.accountId = session.isStaff() ? null : session._accountId;
					// Usage time, cost and combo time are all computed at the same shown time from
					// SessionService, not at the raw current time.
					long shownNowEpochMs = SessionService.getShownNowMs(session, live, nowEpochMs);
					seat.usageTime = L.i.f("Seat_TileUsedFormat", formatDuration(session.getBilledMinutesAt(shownNowEpochMs)));
					// The cost uses N0 in the invariant culture, so 12500 shows as "▼12,500".
					seat.price = session.isStaff() ? L.i["Seat_TileNoCharge"] : "▼" + session.getCostAt(shownNowEpochMs).ToString("N0", CultureInfo.InvariantCulture);
					seat.comboText = formatComboText(session, shownNowEpochMs);
					seat.canExchangeCombo = !session.isStaff() && session.isComboActive() && session.getState() == Lanrenor.SessionState.Active;
				}
			}
			applySeatFilter();
			userCountText.Text = userCount.ToString("D3");
			updateNotificationBadge();
		}

		void updateNotificationBadge()
		{
			// The main badge sums charge requests, product orders, charge-waiting sessions and
			// hardware changes. Each badge shows "99+" above 99 and is hidden at 0.
			int count = ChargeRequestCache.count + ProductOrderCache.count + SessionService.countChargeWaiting() + HardwareChangeCache.count;
			notificationBadge.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
			notificationBadgeText.Text = count > 99 ? "99+" : count.ToString();
			int ready = ProductOrderCache.count;
			productOrderBadge.Visibility = ready > 0 ? Visibility.Visible : Visibility.Collapsed;
			productOrderBadgeText.Text = ready > 99 ? "99+" : ready.ToString();
			int unreadMessages = MessageCache.unreadMessageCount;
			messageBadge.Visibility = unreadMessages > 0 ? Visibility.Visible : Visibility.Collapsed;
			messageBadgeText.Text = unreadMessages > 99 ? "99+" : unreadMessages.ToString();
		}

		static string formatDuration(long minutes)
		{
			// Negative minutes clamp to "00:00". The hours are not capped, so 125 gives "02:05"
			// and 6000 gives "100:00".
			if(minutes < 0) minutes = 0;
			return $"{minutes / 60:D2}:{minutes % 60:D2}";
		}

		// 초 단위, 1시간 이상이면 시간:분:초, 아니면 분:초
		internal static string formatRemain(long ms)
		{
			// The value rounds up to whole seconds, so any time left shows at least "0:01". For
			// example, 1001 ms gives 2 s, shown as "0:02", and 3,600,000 ms gives "1:00:00".
			long sec = ms <= 0 ? 0 : (ms + 999) / 1000;
			if(sec >= 3600) return $"{sec / 3600}:{sec / 60 % 60:D2}:{sec % 60:D2}";
			return $"{sec / 60}:{sec % 60:D2}";
		}

		static string formatComboText(Session session, long nowMs)
		{
			if(!session.isComboActive()) return "";
			string name = String.IsNullOrEmpty(session.comboName) ? L.i["Seat_TileComboDefault"] : session.comboName;
			long switchMs = session.getSwitchMs();
			// With no switch time set, or one already passed, only the name is shown.
			if(switchMs <= 0) return name;
			long remainMs = switchMs - nowMs;
			if(remainMs <= 0) return name;
			// The minutes round up, so 90,001 ms left gives (90001+59999)/60000 = 2, shown as
			// "00:02".
			return name + " " + formatDuration((remainMs + 59999) / 60000);
		}

		void startClock()
		{
			// The clock is drawn once before the timer starts, so it is not blank for the first
			// second.
			clockText.Text = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
			updateHealthBanners();
			_clockTimer = new DispatcherTimer();
			_clockTimer.Interval = TimeSpan.FromSeconds(1);
			_clockTimer.Tick += (_, _) =>
			{
				clockText.Text = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
				updateSeats();
				publishSeatMap();
				updateHealthBanners();
				// _salesTick counts down one per tick, and the sales refresh runs once it reaches
				// zero or below.
				if(--_salesTick <= 0) refreshSalesAsync();
			};
			_clockTimer.Start();
		}

		protected override void OnActivated(EventArgs e)
		{
			base.OnActivated(e);
			// Sales are refreshed each time the window is activated, as well as on the timer
			// countdown.
			refreshSalesAsync();
		}
	}
}
