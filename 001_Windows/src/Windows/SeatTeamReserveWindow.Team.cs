/*
 * Dialog for reserving several seats as one team with a shared name and minute count, either new
 * (from a list of client ids) or editing an existing team by id. Seats are held as TeamSeatRow
 * items; one row at a time is the target, and a member chosen in memberPicker is written into that
 * row before the target moves to the next free seat. A one-second timer keeps the current-team and
 * reserved-until texts live. Submit normalizes the minutes, hands every row to
 * SeatTeam.reserveAsync and turns its result into a message or a close with isSaved set.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using BelvoVex.Controls;
using BelvoVex.Models;
using BelvoVex.Utils;
using norveRio;

namespace BelvoVex.Windows;

/// <summary>
/// Team-seat reservation: one coupon minutes window and one team name for multiple assigned seats.
/// Existing teams show occupancy and reserved remaining time.
/// </summary>
public partial class SeatTeamReserveWindow : Window
{
    private readonly string?      _teamId;
    private readonly List<string> _clientIds;
    private readonly ObservableCollection<TeamSeatRow> _rows = [];
    /// <summary>
    /// Ticks once per second to re-render times; it is started only after members load and is
    /// stopped when the window closes.
    /// </summary>
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// The single row that receives the next picked member; setTarget keeps its isTarget flag in
    /// step.
    /// </summary>
    private TeamSeatRow? _target;

    public bool isSaved { get; private set; }

    /// <summary>New team reservation for the checked members' seats.</summary>
    public SeatTeamReserveWindow(List<string> clientIds) : this(null, clientIds) {}

    /// <summary>Edit an existing team reservation by its shared teamId.</summary>
    public SeatTeamReserveWindow(string teamId) : this(teamId, null) {}

    private SeatTeamReserveWindow(string? teamId, List<string>? clientIds)
    {
        InitializeComponent();
        // An empty teamId is treated the same as null, so the window opens in new-reservation
        // mode.
        _teamId    = string.IsNullOrEmpty(teamId) ? null : teamId;
        _clientIds = clientIds ?? [];
        listSeats.ItemsSource = _rows;
        // One-to-one assignment: choosing a member selects the next empty team seat.
        memberPicker.selected += onMemberSelected;
        _clock.Tick   += (_, _) => renderTimes();
        Loaded        += onLoaded;
        Closed        += (_, _) => _clock.Stop();
    }

    private bool isEdit => _teamId != null;

    private async void onLoaded(object sender, RoutedEventArgs e)
    {
        var appTitle = L.i["Seat_MenuTeamReserve"];
        txtMinutes.Text  = 30.ToString(CultureInfo.InvariantCulture);

        // New vs edit: the submit label differs.
        btnSubmit.Content = L.i[isEdit ? "Seat_TeamSave" : "Seat_TeamSubmit"];

        if (!Global.isDbReady) {
            Alert.info(this, L.i["Common_DbNotReady"], appTitle);
            Close();
            return;
        }

        // No rows means the team vanished (edit) or none of the given clients resolved (new).
        // isSaved is still set to true even though nothing was submitted here.
        if (!buildRows()) {
            Alert.info(this, L.i["Seat_TeamChanged"], appTitle);
            isSaved = true;
            Close();
            return;
        }

        lblTitle.Text = L.i.f(isEdit ? "Seat_TeamEditTitleFormat" : "Seat_TeamTitleFormat", _rows.Count);
        // Starts on the first free seat, or on the first row when every seat is already assigned.
        setTarget(_rows.FirstOrDefault(i => !i.isAssigned)
            ?? _rows.FirstOrDefault());
        renderTimes();

        try { await memberPicker.loadAsync(); }
        catch (Exception ex) {
            wLogger.log(ex, "[SeatTeam] Failed to load members for a team reservation.");
            Alert.info(this, L.i["Seat_LoginLoadFailed"], appTitle);
            Close();
            return;
        }

        _clock.Start();

        // Edit jumps to the minutes input with text selected; new starts at the name.
        if (isEdit) { txtMinutes.Focus(); txtMinutes.SelectAll(); }
        else        { txtName.Focus(); }
    }

    // Team seat set

    /// <summary>Rows = assigned team seats (edit) or checked member seats (new).</summary>
    private bool buildRows()
    {
        _rows.Clear();

        if (isEdit) {
            // Edit mode rebuilds from the live team state; an empty result means the team no
            // longer has seats.
            var seats = SeatTeam.getSeats(_teamId!, DateTime.UtcNow);
            if (seats.Count == 0) return false;

            // The team name is read from the first seat only.
            txtName.Text = seats[0].reservation?.teamName ?? "";
            foreach (var c in seats) {
                var r = c.reservation!;
                _rows.Add(new TeamSeatRow(c._id ?? "", Session.buildSeatLabel(c.number, c.name)) {
                    accountId = r._accountId,
                    memberName = r.displayName.Length > 0 ? r.displayName : r.loginId,
                    arrivedAccountId = r._arrivedAccountId,
                    arrivedName = r.arrivedDisplayName.Length > 0 ? r.arrivedDisplayName : r.arrivedLoginId
                });
            }
        }
        else {
            foreach (var id in _clientIds) {
                // Ids that no longer resolve to a client are skipped without notice.
                var c = Prirafen.getClient(id);
                if (c != null) _rows.Add(new TeamSeatRow(c._id ?? "", Session.buildSeatLabel(c.number, c.name)));
            }
            if (_rows.Count == 0) return false;
        }

        // The row setters raise no change events, so each row must be refreshed once before it is
        // bound.
        foreach (var row in _rows) row.refresh();   // Fill the computed texts.
        return true;
    }

    private void setTarget(TeamSeatRow? row)
    {
        // Clears the previous flag first, so at most one row is ever marked as the target.
        if (_target != null) _target.isTarget = false;
        _target = row;
        if (_target != null) _target.isTarget = true;

        lblPickFor.Text = _target == null ? "" : L.i.f("Seat_TeamPickForFormat", _target.seatLabel);
    }

    // Assignment

    private void onRowMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: TeamSeatRow row }) setTarget(row);
    }

    private void onAssignClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: TeamSeatRow row }) return;

        setTarget(row);
        // Moves focus to the picker's search box so the next typing picks a member for this seat.
        memberPicker.txtSearch.Focus();
    }

    private void onUnassignClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: TeamSeatRow row }) return;

        // Only the assigned member is cleared; the arrived account stays. isArrivalLost then
        // becomes false because the seat is unassigned.
        row.accountId  = null;
        row.memberName = "";
        row.refresh();
        setTarget(row);
    }

    private void onMemberSelected(MemberLookupItem item)
    {
        // With no target row a picked member is ignored.
        if (_target == null) return;

        // A member already on another seat is refused, with that seat named.
        var dup = _rows.FirstOrDefault(i => !ReferenceEquals(i, _target)
                && string.Equals(i.accountId, item._id, StringComparison.OrdinalIgnoreCase));
        // The check skips the target itself and compares ids case-insensitively, so picking the
        // seat's own member again is accepted.
        if (dup != null) {
            Alert.info(this, L.i.f("Seat_TeamMemberDuplicateFormat", item.displayName, dup.seatLabel), L.i["Seat_MenuTeamReserve"]);
            memberPicker.clear();
            return;
        }

        _target.accountId  = item._id;
        _target.memberName = item.displayName;
        _target.refresh();
        memberPicker.clear();

        // Next unassigned seat after this one, else the first unassigned one.
        var idx  = _rows.IndexOf(_target);
        // For example, with rows A (free), B (target, now filled) and C (assigned), nothing free
        // follows B, so the search wraps to A. When every row is assigned the target stays on the
        // row just filled.
        var next = _rows.Skip(idx + 1).FirstOrDefault(i => !i.isAssigned)
            ?? _rows.FirstOrDefault(i => !i.isAssigned);
        if (next != null) setTarget(next);
    }

    // Coupon minutes

    private void onTextToolTipOpening(object sender, ToolTipEventArgs e)
    {
        Lanrenor.TextTrim.onToolTipOpening(sender, e);
    }

    private void onMinutesPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Rejects any composed text that contains a non-digit character.
        e.Handled = !e.Text.All(char.IsDigit);
    }

    private void onMinutesChanged(object sender, TextChangedEventArgs e)
    {
        // An empty field is left alone while typing so the user can clear it.
        if (txtMinutes.Text.Length > 0) normalizeMinutes();
        renderTimes();
    }

    private void onMinutesLostFocus(object sender, RoutedEventArgs e)
    {
        normalizeMinutes(min: 5);
    }

    // Keep a typed value inside the operating range; empty waits until losing
    // focus to become 5.
    private void normalizeMinutes(long min = 0)
    {
        // While typing min is 0, so if the parse yields 3 the field keeps "3"; on losing focus min
        // is 5 and it becomes "5".
        var v = Math.Max(min, Lanrenor.Money.parse(txtMinutes.Text, 1440)).ToString(CultureInfo.InvariantCulture);

        // Writing Text raises onMinutesChanged again, which calls back in here; this equality
        // check ends that second pass.
        if (txtMinutes.Text == v) return;

        txtMinutes.Text = v;
        // Replacing Text moves the caret, so it is put back at the end for continued typing.
        txtMinutes.CaretIndex = v.Length;
    }

    private int readMinutes()
    {
        // Always clamped to 5..1440, so the times shown and the submitted value stay in range even
        // while the field holds a smaller typed number.
        return (int)Math.Clamp(Lanrenor.Money.parse(txtMinutes.Text, 1440), 5, 1440);
    }

    /// <summary>Render current team remaining + what will be newly reserved from now.</summary>
    private void renderTimes()
    {
        // In edit mode the team is re-queried on every tick, so occupancy and remaining time track
        // other changes.
        var seats = isEdit ? SeatTeam.getSeats(_teamId!, DateTime.UtcNow) : new List<ClientLocal>();
        if (seats.Count == 0) currentPanel.Visibility = Visibility.Collapsed;
        else {
            // Counts seats whose reservation is marked arrived; the label reads as arrived/total,
            // e.g. "2/4".
            var arrived = seats.Count(i => i.reservation?.isArrived == true);
            currentPanel.Visibility = Visibility.Visible;
            lblCurrent.Text = L.i.f("Seat_TeamCurrentFormat", $"{arrived}/{seats.Count}",
                MainWindow.formatRemain(Lanrenor.Billing.toEpochMs(seats[0].reservation!.untilUtc) - Lanrenor.Billing.nowMs()));
        }

        var newUntil = DateTime.Now.AddMinutes(readMinutes());
        // Uses local time and drops the date when the end falls today. For example, 30 minutes
        // from 23:50 ends at 00:20 tomorrow, so the month and day are shown.
        lblUntil.Text = L.i.f("Seat_ReserveUntilFormat", newUntil.ToString(newUntil.Date == DateTime.Today ? "HH:mm" : "MM-dd HH:mm", CultureInfo.InvariantCulture));
    }

    // Submit

    private async void onSubmitClick(object sender, RoutedEventArgs e)
    {
        var appTitle = L.i["Seat_MenuTeamReserve"];
        if (!Global.isDbReady) {
            Alert.info(this, L.i["Common_DbNotReady"], appTitle);
            return;
        }

        // Apply the same normalization as the live field, so the committed value never
        // silently differs from the displayed one.
        normalizeMinutes(min: 5);
        var minutes = readMinutes();
        var name = txtName.Text.Trim();
        // Unassigned rows are sent with a null accountId.
        var seats = _rows.Select(i => new SeatTeam.SeatInput { clientId = i.clientId, accountId = i.accountId }).ToList();

        // The seat and member strings returned with the result are used only to name the failing
        // item in the error message.
        var (result, seat, member) = await Busy.runAsync(
                this,
                L.i["Seat_ReserveBusySaving"],
                () => SeatTeam.reserveAsync(_teamId, seats, name, minutes));

        // A changed team closes the window and reports isSaved so the caller sees the change.
        if (result == SeatTeam.ReserveResult.TeamChanged) {
            Alert.info(this, L.i["Seat_TeamChanged"], appTitle);
            isSaved = true;
            Close();
            return;
        }

        if (result != SeatTeam.ReserveResult.Ok) {
            // Any other failure keeps the window open so the input can be corrected.
            Alert.info(this, getMessage(result, seat, member), appTitle);
            return;
        }

        isSaved = true;
        Close();
    }

    private static string getMessage(SeatTeam.ReserveResult result, string seat, string member)
    {
        return result switch {
            SeatTeam.ReserveResult.TooFewSeats => L.i.f("Seat_TeamTooFewSeatsFormat", 2),
            SeatTeam.ReserveResult.SeatUnavailable => L.i.f("Seat_TeamSeatUnavailableFormat", seat),
            SeatTeam.ReserveResult.MemberNotFound => L.i.f("Seat_TeamMemberNotFoundFormat", seat),
            SeatTeam.ReserveResult.MemberInUse => L.i.f("Seat_TeamMemberInUseFormat", member, seat),
            SeatTeam.ReserveResult.MemberTaken => L.i.f("Seat_TeamMemberTakenFormat", member, seat),
            _ => L.i["Seat_ReserveFailed"],
        };
    }

    private void onCancelClick(object sender, RoutedEventArgs e)
    {
        Close();
    }
}

/// <summary>One assigned team seat as presented in the member list.</summary>
public sealed class TeamSeatRow : System.ComponentModel.INotifyPropertyChanged
{
    private bool _isTarget;

    public TeamSeatRow(string clientId, string seatLabel)
    {
        this.clientId  = clientId;
        this.seatLabel = seatLabel;
    }

    public string clientId  { get; }
    public string seatLabel { get; }

    /// <summary>Entered account. Present means this seat is assigned; absence means it is free.</summary>
    public string? accountId { get; set; }
    public string memberName { get; set; } = "";

    public string? arrivedAccountId { get; set; }
    public string arrivedName { get; set; } = "";

    /// <summary>
    /// A seat counts as free when accountId is null or empty.
    /// </summary>
    public bool isAssigned => !string.IsNullOrEmpty(accountId);
    /// <summary>
    /// True when someone arrived on this seat but a different member is now assigned. Arrived "a1"
    /// with assigned "A1" matches case-insensitively, so it is not lost; assigned "b2" makes it
    /// lost and switches arrivedText to the will-clear wording.
    /// </summary>
    public bool isArrivalLost =>
        !string.IsNullOrEmpty(arrivedAccountId) && isAssigned &&
        !string.Equals(accountId, arrivedAccountId, StringComparison.OrdinalIgnoreCase);

    public string memberText {
        get {
            if (!isAssigned) return L.i["Seat_TeamNoMember"];
            return memberName;
        }
    }

    public string arrivedText {
        get {
            if (string.IsNullOrEmpty(arrivedAccountId)) return "";
            return L.i.f(isArrivalLost ? "Seat_TeamArrivalWillClearFormat" : "Seat_TeamArrivedFormat", arrivedName);
        }
    }

    /// <summary>Row is the current assignment target.</summary>
    public bool isTarget {
        get => _isTarget;
        set {
            // Equal values raise no event, so setTarget can clear and set flags freely.
            if (_isTarget == value) return;
            _isTarget = value;
            notify(nameof(isTarget));
        }
    }

    /// <summary>Recompute the computed texts from the properties they depend on.</summary>
    public void refresh()
    {
        // Raises change events for the settable and computed properties together. Callers must
        // call this after setting accountId or memberName, as the assignment handlers do.
        notify(nameof(accountId));
        notify(nameof(memberName));
        notify(nameof(isAssigned));
        notify(nameof(isArrivalLost));
        notify(nameof(memberText));
        notify(nameof(arrivedText));
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    private void notify(string name) => PropertyChanged?.Invoke(this, new(name));
}
