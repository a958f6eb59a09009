/*
 * Dialog that locks a seat's screen, with an optional auto-end time entered as hours and minutes.
 * A one-second timer reads the seat's session from SessionCache and recomputes _maxMinutes, the
 * cap that normalize applies to the hour and minute boxes. On submit it checks again that the seat
 * can be locked and reads the total minutes, or 0 when auto-end is off. It then calls
 * SessionService.lockScreenAsync and closes on Ok, or on a NotLockable result.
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

namespace BelvoVex.Windows;

public partial class SeatScreenLockWindow: Window {
	public bool isSaved { get; private set; }

	private readonly string _clientId;
	private readonly string _seatLabel;
	private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };

	/// <summary>
	/// 0 when there is no session, 1440 when the session has no end, and otherwise the whole
	/// minutes left, never negative.
	/// </summary>
	private long _maxMinutes;

	private const long _noEndMaxMinutes = 1440;
	private const long _defaultMinutes = 30;

	public SeatScreenLockWindow(string clientId, string seatLabel) {
		InitializeComponent();

		_clientId = clientId;
		_seatLabel = seatLabel;

		_timer.Tick += (_, _) => { refresh(); };
		Loaded += onLoaded;
		Closed += (_, _) => { _timer.Stop(); };
	}

	private void onLoaded(object sender, RoutedEventArgs e) {
		lblTitle.Text = L.i.f("Seat_ScreenLockTitleFormat", _seatLabel);

		refresh();

		// prefill the auto-end with the default, within what is left
		long minutes = Math.Min(_defaultMinutes, _maxMinutes);
		txtHours.Text = (minutes / 60).ToString(CultureInfo.InvariantCulture);
		txtMinutes.Text = (minutes % 60).ToString(CultureInfo.InvariantCulture);

		_timer.Start();
	}

	//-----------------------------------------------------------------------------------------------------------
	//  remaining time, which caps the auto-end
	//-----------------------------------------------------------------------------------------------------------
	private void refresh() {
		Session session = SessionCache.getByClientId(_clientId);
		if(session == null) {
			lblRemain.Text = "-";
			_maxMinutes = 0;
		} else {
			lblSeat.Text = string.IsNullOrEmpty(session.loginId) ? _seatLabel : _seatLabel + " · " + session.loginId;

			long exhaust = session.getExhaustMs();
			// long.MaxValue from getExhaustMs marks a session with no end, so the cap falls back
			// to 1440.
			if(exhaust == long.MaxValue) {
				lblRemain.Text = "-";
				_maxMinutes = _noEndMaxMinutes;
			} else {
				long remain = exhaust - Lanrenor.Billing.nowMs();
				lblRemain.Text = MainWindow.formatRemain(remain);
				// Partial minutes are dropped. 125,000 ms left gives 2, and an already exhausted
				// session gives 0.
				_maxMinutes = Math.Max(0, remain / 60000);
			}
		}

		// Shown as H:MM, so a cap of 125 reads "2:05".
		lblAutoEndMax.Text = L.i.f("Seat_ScreenLockAutoEndMaxFormat", $"{_maxMinutes / 60}:{_maxMinutes % 60:D2}");

		// As the session runs down, an enabled auto-end is pulled under the shrinking cap on every
		// tick.
		if(autoEndPanel.IsEnabled)
			normalize(false);
	}

	//=============================================================================================================
	//  auto-end on → the hour/minute inputs go active so they can be set right away
	//=============================================================================================================
	private void onAutoEndChanged(object sender, RoutedEventArgs e) {
		if(autoEndPanel == null)
			return; // not built yet
		autoEndPanel.IsEnabled = chkAutoEnd.IsChecked == true;
		if(autoEndPanel.IsEnabled) {
			normalize(false);
			txtMinutes.Focus();
			txtMinutes.SelectAll();
		}
	}

	//=============================================================================================================
	//  digits only
	//=============================================================================================================
	private void onDigitsPreviewTextInput(object sender, TextCompositionEventArgs e) {
		e.Handled = !e.Text.All(char.IsDigit);
	}

	//=============================================================================================================
	//  hour and minute boxes. a blank part is left blank while it is being typed
	//=============================================================================================================
	private void onTimeChanged(object sender, TextChangedEventArgs e) {
		if(txtHours == null || txtMinutes == null)
			return; // not built yet
		normalize(false);
	}

	private void onTimeLostFocus(object sender, RoutedEventArgs e) {
		normalize(true);
	}

	//=============================================================================================================
	//  keeps the hours + minutes total within the last minute of the session
	//=============================================================================================================
	private void normalize(bool isLeaving) {
		// Hours are limited to whole hours within the cap, and minutes to 59. With a cap of 90,
		// input of 2 h 45 m becomes 1 h; the total of 105 is over 90, so minutes drop to 30.
		long hours = Math.Min(readPart(txtHours, _noEndMaxMinutes), _maxMinutes / 60);
		long minutes = Math.Min(readPart(txtMinutes, 59), 59);

		// the minutes give way when the total is over the cap
		if(hours * 60 + minutes > _maxMinutes)
			minutes = Math.Max(0, _maxMinutes - hours * 60);

		setPart(txtHours, hours, isLeaving);
		setPart(txtMinutes, minutes, isLeaving);
	}

	private static long readPart(TextBox box, long max) {
		return box.Text.Length == 0 ? 0 : Lanrenor.Money.parse(box.Text, max);
	}

	private static void setPart(TextBox box, long value, bool isLeaving) {
		// When leaving the box or submitting, a blank part is written as 0.
		if(box.Text.Length == 0 && !isLeaving)
			return; // do not turn a blank part into 0 while it is being typed
		string normalized = value.ToString(CultureInfo.InvariantCulture);
		if(box.Text == normalized)
			return;
		box.Text = normalized;
		box.CaretIndex = normalized.Length;
	}

	private int readMinutes() {
		// This reads the raw boxes; submit calls normalize(true) first, so they already hold
		// capped values. The sum is limited to int.MaxValue before the cast.
		return (int)Math.Min(int.MaxValue, readPart(txtHours, _noEndMaxMinutes) * 60 + readPart(txtMinutes, 59));
	}

	private async void onSubmitClick(object sender, RoutedEventArgs e) {
		string title = L.i["Seat_MenuScreenLock"];

		Session session = SessionCache.getByClientId(_clientId);
		// Checked again here because the session may have ended or changed while the dialog was
		// open.
		if(session == null || !MainWindow.canScreenLockNow(_clientId, session)) {
			Alert.info(this, L.i["Seat_ScreenLockNotLockable"], title);
			Close();
			return;
		}

		// 0 is sent when auto-end is off.
		int minutes = 0;
		if(chkAutoEnd.IsChecked == true) {
			normalize(true);

			minutes = readMinutes();
			// With a cap of 0, normalize forces both boxes to 0, so turning auto-end on always
			// ends here.
			if(minutes <= 0) {
				Alert.info(this, L.i["Seat_ScreenLockAutoEndZero"], title);
				txtMinutes.Focus();
				return;
			}
		}

		Lanrenor.ClientScreenLockResult result = await Busy.runAsync(this, L.i["Seat_BusyChangingState"], () => SessionService.lockScreenAsync(session, DateTime.UtcNow, minutes, true));
		if(result != Lanrenor.ClientScreenLockResult.Ok) {
			Alert.info(this, result switch {
				Lanrenor.ClientScreenLockResult.NotLockable => L.i["Seat_ScreenLockNotLockable"],
				Lanrenor.ClientScreenLockResult.BadTime => L.i["Seat_ScreenLockBadTime"],
				_ => L.i["Seat_ScreenLockFailed"],
			}, title);
			// the seat is no longer lockable, so the dialog closes
			if(result == Lanrenor.ClientScreenLockResult.NotLockable)
				Close();
			// For any other failure the dialog stays open so the time can be changed and submitted
			// again.
			return;
		}

		isSaved = true;
		Close();
	}

	private void onCancelClick(object sender, RoutedEventArgs e) { Close(); }
}
