/*
 * Lets staff choose a target seat for an existing session and previews how the member's combo
 * would be affected. On load it fills _all from StaffSeatMove.loadTargetsAsync, resolving per seat
 * the combo that would apply when the member has an active combo, then filter copies matching rows
 * into _visible, the collection the list is bound to. Selection changes refresh the effect text
 * and its colour. Submit hands the chosen seat to StaffSeatMove.runAsync and sets isSaved only
 * when that reports a save. _isFiltering mutes selection events while _visible is rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BelvoVex.Controls;
using BelvoVex.Models;
using BelvoVex.Utils;
using norveRio;
using Lanrenor;

namespace BelvoVex.Windows
{
    // 이동 대상 좌석 한 줄.
    public class SeatMoveItem
    {
        public string _id { get; init; } = "";
        public int number { get; init; }
        public string name { get; init; } = "";
        public string seatLabel { get; init; } = "";
        /// <summary>
        /// rate is the target's raw rate passed to the move; rateText is its display form from
        /// buildRateText.
        /// </summary>
        public long rate { get; init; }
        public string rateText { get; init; } = "";
        // 이동 시점에 적용되는 콤보(없으면 null) — 누르기 전에 뺏김/넘어감 안내를 미리 보여준다.
        public ComboResolution? comboAfter { get; init; }
    }

    /// <summary>
    /// 이동 대상 좌석 선택.
    /// </summary>
    public partial class SeatMoveTargetWindow : Window
    {
        // 이동하고 저장했는지 — 좌석 관리 화면이 그 뒤 새로 그릴지 판단한다.
        public bool isSaved { get; private set; }

        /// <summary>
        /// _visible is bound once in the constructor and changed in place; filter rebuilds it from
        /// _all, the full loaded set.
        /// </summary>
        private readonly ObservableCollection<SeatMoveItem> _visible = [];
        private readonly List<SeatMoveItem> _all = [];
        private readonly Session _session;

        // 효과 안내 글자색 — 보통/경고.
        private static readonly System.Windows.Media.Brush _normalBrush = makeBrush("#4A5A72");
        /// <summary>
        /// Static, so every window instance shares the same two frozen brushes.
        /// </summary>
        private static readonly System.Windows.Media.Brush _warningBrush = makeBrush("#DC2626");

        // 코드로 거르는 중엔 선택 이벤트가 사용자 선택으로 보이지 않으니 끈다.
        private bool _isFiltering;

        public SeatMoveTargetWindow(Session session)
        {
            InitializeComponent();

            _session = session;
            listSeats.ItemsSource = _visible;
            Loaded += onLoaded;
        }

        private async void onLoaded(object sender, RoutedEventArgs e)
        {
            // Labels are filled before the database check, so the header is set even if the window
            // then closes.
            lblMember.Text = StaffSeatMove.getMemberLabel(_session);
            lblFrom.Text = _session.isStaff()
                ? L.i.f("Seat_MoveFromFreeFormat", _session.getSeatLabel())
                : L.i.f("Seat_MoveFromRateFormat", _session.getSeatLabel(), Money.format(_session.segmentRate));

            // With nothing selected yet this just clears the effect text and applies the normal
            // colour.
            updateEffect();

            if (!Global.isDbReady)
            {
                Alert.info(this, L.i["Common_DbNotReady"], L.i["Seat_MenuMove"]);
                Close();
                return;
            }

            try
            {
                await Busy.runAsync(this, L.i["Seat_MoveBusyLoading"], loadAsync);
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[Session] Failed to load seats for a seat move.");
                Alert.info(this, L.i["Seat_MoveLoadFailed"], L.i["Seat_MenuMove"]);
                Close();
                return;
            }

            txtSearch.Focus();
        }

        // 이동 대상 좌석(+좌석별 콤보)으로 목록을 채운다.
        private async Task loadAsync()
        {
            var targets = await StaffSeatMove.loadTargetsAsync(_session);

            // 콤보 사용 중인 회원이면 대상 좌석마다 적용될 콤보를 미리 구한다.
            List<ComboTicket>? tickets = null;
            // One timestamp serves both the ticket query and every per-seat resolve, so all
            // previews refer to the same moment.
            var nowUtc = DateTime.UtcNow;
            // Staff sessions and members without an active combo skip tickets, leaving every
            // comboAfter null.
            if (!_session.isStaff() && _session.isComboActive())
            {
                try
                {
                    tickets = await ComboTicket.getUsableList(_session._accountId, nowUtc);
                }
                catch (Exception ex)
                {
                    // 실패하면 콤보 미리보기 없이 목록만 보인다.
                    wLogger.log(ex, "[Session] Failed to load tickets for a seat move. (loginId=" + _session.loginId + ")");
                }
            }

            // Cleared first so a repeated load does not duplicate rows.
            _all.Clear();
            foreach (var row in targets)
            {
                var c = row.client;
                _all.Add(new SeatMoveItem
                {
                    _id = c._id,
                    number = c.number,
                    name = c.name ?? "",
                    seatLabel = Session.buildSeatLabel(c.number, c.name),
                    rate = row.rate,
                    rateText = buildRateText(row.rate),
                    comboAfter = tickets == null ? null : ComboResolver.resolve(tickets, row.seatGroupId, row.rate, nowUtc),
                });
            }

            filter();
        }

        private string buildRateText(long rate)
        {
            // Staff sessions show no rate text at all.
            if (_session.isStaff())
            {
                return "";
            }
            if (rate <= 0)
            {
                return L.i["Seat_MoveNoRate"];
            }
            // E.g. with a current rate of 10,000, a target at 10,000 shows nothing, one at 12,000
            // shows the formatted amount plus " ₫", and 0 shows the no-rate text.
            return rate == _session.segmentRate ? "" : Money.format(rate) + " ₫";
        }

        private void onSearchChanged(object sender, TextChangedEventArgs e)
        {
            // 창이 뜨기 전(InitializeComponent 중)엔 거르지 않는다.
            if (!IsLoaded)
            {
                return;
            }

            filter();
        }

        // 검색어로 좌석번호·이름을 바로 거른다. 빈 칸이면 전체다.
        private void filter()
        {
            _isFiltering = true;
            // Clearing removes the selected item and raises SelectionChanged; the flag stops that
            // from refreshing the effect halfway through the rebuild.
            _visible.Clear();

            var keyword = txtSearch.Text?.Trim() ?? "";
            foreach (var item in _all)
            {
                // A row is kept when the label contains the keyword ignoring case or the seat
                // number's digits contain it; e.g. "12" keeps seats 12 and 112.
                if (keyword.Length > 0 &&
                    item.seatLabel.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) < 0 &&
                    item.number.ToString().IndexOf(keyword, StringComparison.Ordinal) < 0)
                {
                    continue;
                }
                _visible.Add(item);
            }

            _isFiltering = false;
            // The rebuild may have dropped the selection, so the effect is refreshed once at the
            // end.
            updateEffect();
        }

        // 검색칸에서 Enter — 좌석 하나면 그걸 집고 목록으로 옮긴다.
        private void onSearchKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                return;
            }
            e.Handled = true;

            if (_visible.Count == 0)
            {
                return;
            }
            // With several seats, focus moves to the list without selecting one.
            if (_visible.Count == 1)
            {
                listSeats.SelectedItem = _visible[0];
            }

            listSeats.Focus();
        }

        private void onSeatSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isFiltering)
            {
                return;
            }
            updateEffect();
        }

        // 좌석을 두 번 누르면 바로 이동한다.
        private void onSeatDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (listSeats.SelectedItem is not SeatMoveItem)
            {
                return;
            }

            // MouseButtonEventArgs is a RoutedEventArgs, so the double-click reuses submit
            // unchanged.
            onSubmitClick(sender, e);
        }

        // 누르기 전에 현재 콤보가 뺏기는지/이어지는지 미리 보여준다.
        private void updateEffect()
        {
            var item = listSeats.SelectedItem as SeatMoveItem;
            lblEffect.Text = item != null
                ? StaffSeatMove.describeEffect(_session, item.rate, item.comboAfter)
                : "";
            // The red brush is used only when a seat is selected and isComboLost reports the combo
            // would be lost.
            lblEffect.Foreground = item != null && StaffSeatMove.isComboLost(_session, item.comboAfter)
                ? _warningBrush
                : _normalBrush;
        }

        private static System.Windows.Media.Brush makeBrush(string color)
        {
            // Freezing makes the shared brush unmodifiable and usable from any thread.
            var brush = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(color)!;
            brush.Freeze();
            return brush;
        }

        private void onCancelClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private async void onSubmitClick(object sender, RoutedEventArgs e)
        {
            var selected = listSeats.SelectedItem;
            if (selected is not SeatMoveItem item)
            {
                Alert.info(this, L.i["Seat_MovePickTarget"], L.i["Seat_MenuMove"]);
                return;
            }

            // The window, session, target id, label, rate and the string "menu" go to
            // StaffSeatMove.runAsync; the window closes only when it reports saved.
            var (saved, moved) = await StaffSeatMove.runAsync(this, _session, item._id, item.seatLabel, item.rate, "menu");
            if (!saved)
            {
                return;
            }

            isSaved = true;

            // No rate line when no moved session is returned or it is a staff session.
            var rateLine = (moved == null || moved.isStaff()) ? "" :
                L.i.f("Seat_RateLineFormat", Money.format(moved.segmentRate));
            Alert.info(this, L.i.f("Seat_MoveDoneFormat", item.seatLabel, rateLine), L.i["Seat_MenuMove"]);
            Close();
        }
    }
}
