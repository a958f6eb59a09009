/*
 * Lets staff start a session on one seat for a member picked from a searchable list. On load it
 * checks whether the seat is connected and whether the database is ready, then fills _all once.
 * Each keystroke filters _all into the candidate list, and each user selection updates _member and
 * the balance display; _isFiltering keeps selection events raised by the filter itself from
 * counting as picks. Submit asks for confirmation, then passes the client id, the member id and an
 * auto-end minute count to SessionService.startAsync, and sets isSaved only when the result is Ok.
 * The auto-end box shows only for a seat that is not connected, and its value is kept numeric and
 * bounded while typing, on leaving the box and again when read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BelvoVex.Controls;
using BelvoVex.Models;
using BelvoVex.Utils;
using MongoDB.Driver;
using norveRio;
using Lanrenor;

namespace BelvoVex.Windows
{
    /// <summary>
    /// Interaction logic for SeatLoginWindow.xaml
    /// </summary>
    public partial class SeatLoginWindow : Window
    {
        // isSaved: true면 로그인 세션이 열렸다.
        public bool isSaved { get; private set; }

        /// <summary>
        /// Loaded once in onLoaded and only read afterwards, so members added while the window is
        /// open do not appear in the search.
        /// </summary>
        List<MemberLookupItem> _all = [];
        readonly string _clientId;
        readonly string _seatLabel;

        // 선택된 회원 — 목록 선택이 바뀌면 갱신한다.
        MemberLookupItem? _member;

        // 검색 조회 중이면 선택 이벤트가 사용자 선택으로 보이지 않으므로 끈다.
        bool _isFiltering;

        /// <summary>
        /// Only stores the ids here; all loading is deferred to Loaded, where the async work and
        /// the alerts run against this window.
        /// </summary>
        public SeatLoginWindow(string clientId, string seatLabel)
        {
            InitializeComponent();

            _clientId = clientId;
            _seatLabel = seatLabel;
            Loaded += onLoaded;
        }

        private async void onLoaded(object sender, RoutedEventArgs e)
        {
            Title = L.i.f("Seat_LoginTitleFormat", _seatLabel);
            lblSeat.Text = _seatLabel;

            // 좌석 PC가 연결되어 있지 않으면 자동 종료 옵션을 보인다.
            if (!isSeatConnected())
            {
                offlinePanel.Visibility = Visibility.Visible;
                // Defaults to 30 minutes; the range label shows the same 5 and 1440 bounds that
                // readAutoEndMinutes clamps to.
                txtAutoEndMinutes.Text = 30.ToString(CultureInfo.InvariantCulture);
                lblAutoEndRange.Text = L.i.f("Seat_LoginAutoEndRangeFormat", 5.ToString(CultureInfo.InvariantCulture), 1440.ToString(CultureInfo.InvariantCulture));
            }

            // The offline panel is set up before this check, but a database that is not ready
            // closes the window before any member is loaded.
            if (!Global.isDbReady)
            {
                Alert.info(this, L.i["Common_DbNotReady"], L.i["Seat_MenuMemberLogin"]);
                Close();
                return;
            }

            try
            {
                // On any exception the window closes, so the search box is only usable with a
                // fully loaded list.
                _all = await Busy.runAsync(this, L.i["Seat_LoginBusyLoading"], () => MemberLookup.loadAsync(null));
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[Session] Failed to load members for a seat login.");
                Alert.info(this, L.i["Seat_LoginLoadFailed"], L.i["Seat_MenuMemberLogin"]);
                Close();
                return;
            }

            txtSearch.Focus();
        }

        // 검색 — 입력마다 후보를 거른다. 빈 칸이면 목록을 숨겨둔다.
        private void onSearchChanged(object sender, TextChangedEventArgs e)
        {
            // TextChanged can fire during InitializeComponent, before listCandidates is assigned,
            // so the handler does nothing until then.
            if (listCandidates == null)
            {
                return;
            }

            // The search text and 50 go to MemberLookup.filter; the result is both the list's
            // source and the count behind the no-match hint.
            var filtered = MemberLookup.filter(_all, txtSearch.Text, 50);

            // Replacing ItemsSource drops the selection and raises SelectionChanged; the flag
            // makes onCandidateChanged ignore that so _member survives the refilter.
            _isFiltering = true;
            try
            {
                listCandidates.ItemsSource = filtered;

                // 고른 회원이 거른 목록에 남아 있으면 그대로 선택해 둔다 — 보던 항목이 밀려나지 않는다.
                if (_member != null)
                {
                    // If the picked member was filtered out, SelectedItem becomes null but _member
                    // keeps the earlier pick, so submit still uses it.
                    listCandidates.SelectedItem = filtered.FirstOrDefault(i => i._id == _member._id);
                }
            }
            finally
            {
                // Reset in finally so a failure while binding cannot leave selection events muted
                // for good.
                _isFiltering = false;
            }

            // Text that is blank or only whitespace hides the box even when filtered holds items.
            candidateBox.Visibility = txtSearch.Text.Trim().Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            lblCandidateHint.Visibility = filtered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        // 검색칸에서 Enter — 후보가 하나면 그 회원을 고르고, 목록으로 포커스를 옮긴다.
        private void onSearchKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            e.Handled = true;

            // Before the first search ItemsSource is null, so Enter is only swallowed and nothing
            // is selected.
            if (listCandidates.ItemsSource is not IReadOnlyList<MemberLookupItem> candidates ||
                candidates.Count == 0)
            {
                return;
            }

            // With several candidates, focus moves to the list without choosing one, so the user
            // picks with the keyboard.
            if (candidates.Count == 1)
            {
                listCandidates.SelectedItem = candidates[0];
            }

            listCandidates.Focus();
        }

        private void onCandidateChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isFiltering)
            {
                return;
            }

            // A cleared selection is ignored, so this handler only replaces _member and never
            // resets it to null.
            if (listCandidates.SelectedItem is not MemberLookupItem picked)
            {
                return;
            }

            _member = picked;
            renderMember();
        }

        // 후보를 두 번 누르면 바로 시작한다.
        private void onCandidateDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (listCandidates.SelectedItem is not MemberLookupItem)
            {
                return;
            }

            // Reuses the full submit path, including the database check and the confirmation
            // dialog.
            onSubmitClick(sender, new RoutedEventArgs());
        }

        // 고른 회원의 그룹·양쪽 잔액·합계를 보인다 — 시작에 쓸 잔액을 직원이 본다.
        private void renderMember()
        {
            // With no member, all three amounts show "-" and the signature warning hides.
            if (_member == null)
            {
                lblMember.Text = L.i["Seat_LoginNoSelection"];
                lblMain.Text = lblBonus.Text = lblTotal.Text = "-";
                sigWarnPanel.Visibility = Visibility.Collapsed;
                return;
            }

            // The group is appended only when it is non-empty and not "-"; e.g. display "A" with
            // group "B" shows "A · B", and with group "-" shows just "A".
            lblMember.Text = _member.groupName.Length > 0 && _member.groupName != "-"
                ? _member.displayName + " · " + _member.groupName
                : _member.displayName;

            lblMain.Text = Money.format(_member.walletMain);
            lblBonus.Text = Money.format(_member.walletBonus);
            lblTotal.Text = Money.format(_member.remainMoney);

            // 잔액 서명 검증 결과. 안 맞으면 시작을 막지 않고 눈에 띄게 경고만 한다.
            if (_member.isSigValid)
            {
                sigWarnPanel.Visibility = Visibility.Collapsed;
            }
            else
            {
                lblSigWarn.Text = L.i["Seat_LoginSigWarn"];
                sigWarnPanel.Visibility = Visibility.Visible;

                // Logged each time this member is rendered, so selecting the same member again
                // repeats the log line.
                wLogger.log($"[Wallet] Signature mismatch. (accountId={_member._id})");
            }
        }

        // 선택한 회원으로 세션을 시작한다.
        private async void onSubmitClick(object sender, RoutedEventArgs e)
        {
            // Readiness is rechecked because the window can stay open after the load-time check.
            if (!Global.isDbReady)
            {
                Alert.info(this, L.i["Common_DbNotReady"], L.i["Seat_MenuMemberLogin"]);
                return;
            }

            if (_member == null)
            {
                Alert.info(this, L.i["Seat_LoginPickMember"], L.i["Seat_MenuMemberLogin"]);
                return;
            }

            // Auto-end applies only when the offline panel is showing and ticked; otherwise 0 is
            // passed, which the confirm text treats as off.
            int autoEndMinutes = offlinePanel.Visibility == Visibility.Visible && chkAutoEnd.IsChecked == true
                ? readAutoEndMinutes()
                : 0;

            // Connectivity is read again here, so the confirm wording can differ from what the
            // panel showed at load.
            var confirmText = isSeatConnected()
                ? L.i.f("Seat_LoginConfirmFormat", _seatLabel, _member.displayName)
                : L.i.f(
                    "Seat_LoginConfirmOfflineFormat",
                    _seatLabel,
                    _member.displayName,
                    autoEndMinutes > 0 ? L.i.f("Seat_LoginAutoEndOnFormat", autoEndMinutes) : L.i["Seat_LoginAutoEndOff"]);

            if (!Alert.confirm(this, confirmText, L.i["Seat_MenuMemberLogin"]))
            {
                return;
            }

            // Even on Ok the returned session may be null, or flagged awaitingSeat when the seat
            // is not yet connected.
            var (result, session) = await Busy.runAsync(
                this,
                L.i["Seat_BusyStarting"],
                () => SessionService.startAsync(_clientId, _member._id, false, autoEndMinutes));

            if (result != SessionStartResult.Ok)
            {
                // Results without their own key, including any result not listed in getMessageKey,
                // fall back to the local-database failure message.
                Alert.info(this, L.i[getMessageKey(result)], L.i["Seat_MenuMemberLogin"]);
                return;
            }

            // Set before the final message and Close so the caller can read it once the window has
            // closed.
            isSaved = true;
            wLogger.log($"[Session] Started by staff. (seat={_seatLabel}, loginId={_member.loginId}, " +
                $"staff={Global.currentAccount?._id}, seatNotConnected={session?.awaitingSeat ?? false})");

            // The rate line is empty without a session; the offline note is appended only when
            // awaitingSeat is true.
            var rateLine = session == null ? "" : L.i.f("Seat_RateLineFormat", Money.format(session.segmentRate));
            if (session?.awaitingSeat == true)
            {
                rateLine += L.i["Seat_LoginStartedOfflineLine"];
            }
            Alert.info(this, L.i.f("Seat_LoginStartedFormat", _seatLabel, _member.displayName, rateLine), L.i["Seat_MenuMemberLogin"]);
            Close();
        }

        private bool isSeatConnected()
        {
            // Re-evaluated on every call against the current timer value, not cached from load.
            return ClientLive.@get(_clientId).isBillingOnline(wCommon.getTimerMsLong());
        }

        private void onAutoEndChanged(object sender, RoutedEventArgs e)
        {
            if (autoEndPanel == null)
            {
                return;
            }

            // Typing focus jumps to the minutes box as soon as auto-end is ticked.
            autoEndPanel.IsEnabled = chkAutoEnd.IsChecked == true;
            if (autoEndPanel.IsEnabled)
            {
                txtAutoEndMinutes.Focus();
            }
        }

        private void onAutoEndPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Rejects typed non-digits; any other text that gets in is still bounded by the
            // Changed, LostFocus and read-time handling.
            e.Handled = !e.Text.All(char.IsDigit);
        }

        private void onAutoEndMinutesChanged(object sender, TextChangedEventArgs e)
        {
            if (txtAutoEndMinutes.Text.Length > 0)
            {
                // While typing the floor is 0, so a partial entry such as "1" is not bumped to 5;
                // an empty box is left empty so it can be cleared.
                normalizeAutoEndMinutes(0);
            }
        }

        private void onAutoEndLostFocus(object sender, RoutedEventArgs e)
        {
            // On leaving the box the floor is 5; e.g. "2" becomes "5".
            normalizeAutoEndMinutes(5);
        }

        private void normalizeAutoEndMinutes(long min)
        {
            var parsed = Lanrenor.Money.parse(txtAutoEndMinutes.Text, 1440L);
            var normalized = Math.Max(min, parsed).ToString(CultureInfo.InvariantCulture);
            // Writing Text raises TextChanged, which calls this again; the equality check ends
            // that second pass.
            if (txtAutoEndMinutes.Text == normalized)
            {
                return;
            }

            txtAutoEndMinutes.Text = normalized;
            // Replacing the text would move the caret, so it is put back at the end for continued
            // typing.
            txtAutoEndMinutes.CaretIndex = normalized.Length;
        }

        private int readAutoEndMinutes()
        {
            var raw = Lanrenor.Money.parse(txtAutoEndMinutes.Text, 1440L);
            // Bounded here regardless of what the box shows; e.g. 3 becomes 5 and 2000 becomes
            // 1440.
            return (int)Math.Clamp(raw, 5L, 1440L);
        }

        private static string getMessageKey(SessionStartResult result)
        {
            return result switch
            {
                SessionStartResult.InsufficientBalance => "Seat_StartInsufficient",
                SessionStartResult.FeeNotConfigured => "Seat_StartFeeNotConfigured",
                SessionStartResult.AlreadyInUse => "Seat_StartAlreadyInUseMember",
                SessionStartResult.SeatNotFound => "Seat_StartSeatNotFound",
                SessionStartResult.SeatPaused => "Seat_StartSeatPaused",
                SessionStartResult.PausedWithCombo => "Seat_StartPausedCombo",
                _ => "Seat_StartLocalDbFailed",
            };
        }

        private void onCancelClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
