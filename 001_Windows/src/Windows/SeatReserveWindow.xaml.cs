/*
 * Dialog that reserves one seat for a chosen member for 5 to 1440 minutes. On load it checks the
 * database, fills the member picker, prefills any member already holding the seat's reservation,
 * and starts a one-second clock. Each tick redraws the seat's current reservation and the end time
 * the new one would have. Submit first calls SeatReserve.reserveAsync without moving the member.
 * If the member is reserved at another seat, it confirms and calls again with the move allowed.
 * isSaved is set only when the final result is Ok.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using norveRio;
using BelvoVex.Controls;
using BelvoVex.Models;
using BelvoVex.Utils;
using static BelvoVex.Utils.SeatReserve;

namespace BelvoVex.Windows;

//=============================================================================================================
//
//  Member reservation: pick a member and how long to hold the seat.
//
//  Picking a member who is reserved elsewhere asks to move it here after naming the other seat.
//
//=============================================================================================================
public partial class SeatReserveWindow: Window {
	/// <summary>
	/// Read by the caller after the dialog closes; stays false on cancel or on any failed result.
	/// </summary>
	public bool isSaved { get; private set; }

	private readonly string _clientId;
	private readonly string _seatLabel;
	private MemberLookupItem _member;
	/// <summary>
	/// Keeps the remaining time and the end-time preview in step with the wall clock; stopped when
	/// the window closes.
	/// </summary>
	private readonly DispatcherTimer _clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };

	public SeatReserveWindow(string clientId, string seatLabel) {
		InitializeComponent();
		_clientId = clientId;
		_seatLabel = seatLabel;
		memberPicker.selected += onMemberSelected;
		_clock.Tick += (_, _) => { renderTimes(); };
		Loaded += onLoaded;
		Closed += (_, _) => { _clock.Stop(); };
	}

	private async void onLoaded(object sender, RoutedEventArgs e) {
		Title = L.i.f("Seat_ReserveTitleFormat", _seatLabel);
		lblTitle.Text = Title;

		// Setting the text raises onMinutesChanged, which normalizes the value and redraws the
		// times before the database check.
		txtMinutes.Text = 30.ToString(CultureInfo.InvariantCulture);
		renderMember();
		renderTimes();

		if(!Global.isDbReady) {
			Alert.info(this, L.i["Common_DbNotReady"], L.i["Seat_MenuMemberReserve"]);
			Close();
			return;
		}

		try {
			await memberPicker.loadAsync();
		} catch(Exception exception) {
			wLogger.log(exception, "[SeatReserve] Failed to load members for a reservation.");
			Alert.info(this, L.i["Seat_LoginLoadFailed"], L.i["Seat_MenuMemberReserve"]);
			Close();
			return;
		}

		// The clock starts only once members have loaded, so it never runs on a window that is
		// about to close.
		_clock.Start();

		// an existing reservation prefills its member
		Models.SeatReservation current = getCurrent();
		// If the picker cannot select the reserved account, focus falls back to the search box
		// below.
		if(current != null && memberPicker.selectById(current._accountId)) {
			txtMinutes.Focus();
			txtMinutes.SelectAll();
			return;
		}

		memberPicker.txtSearch.Focus();
	}

	//-----------------------------------------------------------------------------------------------------------
	//  the seat's active reservation
	//-----------------------------------------------------------------------------------------------------------
	private Models.SeatReservation getCurrent() {
		// Null when the client is not found; otherwise whatever reservation counts as active at
		// the current UTC time.
		return Prirafen.getClient(_clientId)?.getActiveReservation(DateTime.UtcNow);
	}

	//-----------------------------------------------------------------------------------------------------------
	//  members
	//-----------------------------------------------------------------------------------------------------------
	private void onMemberSelected(MemberLookupItem item) {
		// Submit reads this field, so the last picked member is the one reserved.
		_member = item;
		renderMember();
	}

	private void renderMember() {
		lblMember.Text = _member == null
			? L.i["Seat_LoginNoSelection"]
			: L.i.f("Seat_ReserveMemberFormat", _member.displayName, Lanrenor.Money.format(_member.remainMoney));
	}

	//-----------------------------------------------------------------------------------------------------------
	//  duration
	//-----------------------------------------------------------------------------------------------------------
	//=============================================================================================================
	//  digits only
	//=============================================================================================================
	private void onMinutesPreviewTextInput(object sender, TextCompositionEventArgs e) {
		e.Handled = !e.Text.All(char.IsDigit);
	}

	//=============================================================================================================
	//  shows the end time while typing, and caps the field at 1440 minutes
	//=============================================================================================================
	private void onMinutesChanged(object sender, TextChangedEventArgs e) {
		// A blank box is left blank so it can be cleared while typing, and the minimum passed here
		// is 0. The 5-minute floor is applied only on leaving the box and on submit.
		if(txtMinutes.Text.Length > 0)
			normalizeMinutes(0);
		renderTimes();
	}

	private void onMinutesLostFocus(object sender, RoutedEventArgs e) {
		normalizeMinutes(5);
	}

	//=============================================================================================================
	//  keeps the box a plain number and clamps it between the given minimum and the cap (1440 minutes)
	//=============================================================================================================
	private void normalizeMinutes(long min) {
		// Rewriting the text raises TextChanged again. The equality check ends that loop, and
		// moving the caret keeps typing at the end.
		string normalized = Math.Max(min, Lanrenor.Money.parse(txtMinutes.Text, 1440)).ToString(CultureInfo.InvariantCulture);
		if(txtMinutes.Text == normalized)
			return;
		txtMinutes.Text = normalized;
		txtMinutes.CaretIndex = normalized.Length;
	}

	private int readMinutes() {
		// Whatever the box holds, the result is held to 5–1440. A parsed 3 gives 5 and 2000 gives
		// 1440, so a blank box previews now plus 5 minutes.
		return (int)Math.Clamp(Lanrenor.Money.parse(txtMinutes.Text, 1440), 5L, 1440L);
	}

	private void renderTimes() {
		Models.SeatReservation current = getCurrent();
		if(current == null)
			currentPanel.Visibility = Visibility.Collapsed;
		else {
			currentPanel.Visibility = Visibility.Visible;
			// Remaining time is the reservation's end in epoch milliseconds minus the current
			// milliseconds.
			lblCurrent.Text = L.i.f("Seat_ReserveCurrentFormat", current.displayName,
				MainWindow.formatRemain(Lanrenor.Billing.toEpochMs(current.untilUtc) - Lanrenor.Billing.nowMs()));
		}

		lblUntil.Text = L.i.f("Seat_ReserveUntilFormat", formatUntil(DateTime.Now.AddMinutes(readMinutes())));
	}

	private static string formatUntil(DateTime local) {
		// The date is shown only when the end falls on another day. At 23:50 plus 30 minutes this
		// shows "MM-dd HH:mm"; at 10:00 plus 30 it shows "10:30".
		return local.ToString(local.Date == DateTime.Today ? "HH:mm" : "MM-dd HH:mm", CultureInfo.InvariantCulture);
	}

	//-----------------------------------------------------------------------------------------------------------
	//  save
	//-----------------------------------------------------------------------------------------------------------
	private async void onSubmitClick(object sender, RoutedEventArgs e) {
		string title = L.i["Seat_MenuMemberReserve"];

		// The database state is checked again here instead of relying on the check made on load.
		if(!Global.isDbReady) {
			Alert.info(this, L.i["Common_DbNotReady"], title);
			return;
		}

		if(_member == null) {
			Alert.info(this, L.i["Seat_ReservePickMember"], title);
			return;
		}

		// Rewrites the box with the 5-minute floor so it shows the value that readMinutes will
		// save.
		normalizeMinutes(5);
		int minutes = readMinutes();
		// Captured so both calls and any message use the member picked at click time, even if the
		// picker changes during the awaits.
		MemberLookupItem member = _member;

		(ReserveResult result, string otherSeat) = await Busy.runAsync(this, L.i["Seat_ReserveBusySaving"], () => SeatReserve.reserveAsync(_clientId, member._id, minutes, false));

		// The second call replaces both result and otherSeat, so a failure from the move attempt
		// is reported below.
		if(result == ReserveResult.ReservedElsewhere) {
			// ask, then move the member over
			if(!Alert.confirm(this, L.i.f("Seat_ReserveMoveConfirmFormat", member.displayName, otherSeat), title))
				return;

			(result, otherSeat) = await Busy.runAsync(this, L.i["Seat_ReserveBusySaving"], () => SeatReserve.reserveAsync(_clientId, member._id, minutes, true));
		}

		if(result != ReserveResult.Ok) {
			Alert.info(this, getMessage(result, member, otherSeat), title);
			return;
		}

		isSaved = true;
		Close();
	}

	/// <summary>
	/// Results not listed here, apart from Ok, fall through to the general failure message.
	/// </summary>
	private static string getMessage(ReserveResult result, MemberLookupItem member, string otherSeat) {
		switch(result) {
		case ReserveResult.SeatInUse:
			return L.i["Seat_ReserveSeatInUse"];
		case ReserveResult.SeatMaintenance:
			return L.i["Seat_ReserveSeatMaintenance"];
		case ReserveResult.MemberInUse:
			return L.i.f("Seat_ReserveMemberInUseFormat", member.displayName, otherSeat);
		case ReserveResult.MemberNotFound:
			return L.i["Seat_ReserveMemberNotFound"];
		case ReserveResult.NotFound:
			return L.i["Seat_StartSeatNotFound"];
		case ReserveResult.SeatInTeam:
			return L.i["Seat_ReserveSeatInTeam"];
		case ReserveResult.MemberInTeam:
			return L.i.f("Seat_ReserveMemberInTeamFormat", member.displayName, otherSeat);
		}
		return L.i["Seat_ReserveFailed"];
	}

	private void onCancelClick(object sender, RoutedEventArgs e) { Close(); }
}
