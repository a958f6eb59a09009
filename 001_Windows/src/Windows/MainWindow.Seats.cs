/*
 * Runs the seat board's context-menu actions and the snapping used while dragging seat tiles in
 * the manual layout. Power-off and screen unlock sort the chosen seats into groups, such as
 * offline, in use, idle or locked. They confirm once with a note about skipped seats, act on each
 * remaining seat, refresh the board and report any failures. Snapping runs in a fixed order:
 * beginSnap records the static tile rectangles and the dragged group's bounding box in
 * _snapStatics and _snapBox. snapDragDelta then corrects each drag delta and draws guides, and
 * endSnap clears that state. Holding Alt suspends snapping, and gap and grid settings are saved
 * with the layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BelvoVex.Controls;
using BelvoVex.Models;
using BelvoVex.Utils;

namespace BelvoVex.Windows
{
    public partial class MainWindow
    {
        /// <summary>시트 끄기 (정책 확인 후 Shutdown 명령). 진행 중 피시가 섞이면 정산 여부를 묻는다.</summary>
        private async void onSeatPowerOffClick(object sender, RoutedEventArgs e)
        {
            // Without the power permission the click does nothing and shows no message.
            if (!Models.Permission.has("seat.power")) return;
            List<Seat> targets = getMenuTargets(sender);
            if (targets.Count == 0) return;
            string title = L.i["Seat_MenuPowerOff"];

            //  오프라인 피시는 끌 수 없으므로 미리 덜어낸다.
            List<Seat> offline = targets.Where(i => !i.isConnected).ToList();
            // Except also removes duplicate entries, so each seat is counted once in the online,
            // in-use and idle lists.
            List<Seat> onlineAll = targets.Except(offline).ToList();
            List<Seat> inUse = onlineAll.Where(isSeatInUse).ToList();
            List<Seat> idle = onlineAll.Except(inUse).ToList();

            List<string> skipped = [];
            // The offline note is appended to whichever message is shown next, so the user learns
            // why those seats were left out.
            if (offline.Count > 0) skipped.Add(L.i.f("Seat_PowerSkipOfflineFormat", offline.Count, describeSeats(offline)));

            // If every chosen seat is offline, only an information box appears and no command is
            // sent.
            if (onlineAll.Count == 0)
            {
                Alert.info(this, withSkipped(L.i["Seat_PowerNothing"], skipped), title);
                return;
            }

            // Decides whether in-use seats are force-settled first; only seats whose settlement
            // succeeds join the shutdown list.
            bool settleFirst;
            // With only idle seats, a plain confirmation is enough and nothing is settled.
            if (inUse.Count == 0)   //  놀고 있는 피시만
            {
                string text = L.i.f("Seat_PowerOffConfirmFormat", idle.Count) + "\n" + describeSeats(idle);
                if (!Alert.confirm(this, withSkipped(text, skipped), title)) return;
                settleFirst = false;
            }
            else if (idle.Count == 0)   //  진행 중인 피시만 - 별도로 더 묻지 않는다
            {
                // With only in-use seats, confirming implies settling, because otherwise there
                // would be nothing to turn off.
                string text = L.i.f("Seat_PowerOffInUseOnlyFormat", inUse.Count) + "\n" + describeInUse(inUse);
                if (!Alert.confirm(this, withSkipped(text, skipped), title)) return;
                settleFirst = true;
            }
            else    //  섞임 - 정산 여부를 함께 묻는다
            {
                string text = L.i.f("Seat_PowerOffConfirmFormat", idle.Count) + "\n" + describeSeats(idle)
                    + "\n\n" + L.i.f("Seat_PowerInUseListFormat", inUse.Count, describeInUse(inUse));
                // In the mixed case, the confirm overload also shows a settle option and returns
                // its checked state through settleFirst; leaving it unchecked powers off only the
                // idle seats.
                if (!Alert.confirm(this, withSkipped(text, skipped), title, L.i.f("Seat_PowerOffSettleOptionFormat", inUse.Count), out settleFirst)) return;
            }

            // This is a copy of idle, so adding settled seats leaves idle.Count intact for the
            // settled count logged below.
            List<Seat> toPowerOff = new(idle);
            List<Seat> settleFailed = [];
            bool settleDown = false;
            if (settleFirst)
            {
                (List<Seat> settled, List<Seat> failed, bool daily) =
                    await Busy.runAsync(this, L.i["Seat_PowerBusySettling"], () => forceCloseSeatsAsync(inUse));

                toPowerOff.AddRange(settled);
                settleFailed = failed;
                // The daily flag from settlement is reported only when no individual seat failed;
                // see the else-if at the end.
                settleDown = daily;
                // The board is refreshed right after settlement, because session states have
                // changed.
                updateSeats();
            }

            //  진행 중이던 피시는 정산에 성공한 것만 꺼진다(실패하면 손님이 쓰는 피시를 끄지 않는다).
            List<Seat> powerTargets = toPowerOff.Where(isSeatOnline).ToList();
            foreach (Seat seat in powerTargets)
            {
                ClientLive.get(seat._clientId!).postPowerCommand(Lanrenor.SeatPowerCommand.Shutdown);
                SystemLog.write(SystemLogAction.SeatPowerOff, seat.seatLabel);
            }
            if (powerTargets.Count > 0)
            {
                // The settled figure is toPowerOff.Count - idle.Count; for example, 3 idle plus 2
                // settled gives 5 - 3 = 2. The count can be lower than toPowerOff if some went
                // offline.
                norveRio.wLogger.log("[Power] Asked seats to shut down. (count=" + powerTargets.Count +
                    ", settled=" + (toPowerOff.Count - idle.Count) +
                    ", seats=" + string.Join(",", powerTargets.Select(i => i.seatLabel)) + ")");
            }

            //  정산이 막혀 꺼지지 않은 피시가 있으면 알려 준다.
            if (settleFailed.Count > 0) Alert.info(this, L.i.f("Seat_PowerSettleFailedFormat", settleFailed.Count, describeSeats(settleFailed)), title);
            else if (settleDown) Alert.info(this, L.i["Seat_SettleFailed"], L.i["Seat_SettleFailedTitle"]);
        }

        /// <summary>선택한 진행 중 피시를 강제 정산한다. 성공 목록·실패 목록·그날 진입 막힘 여부를 함께 돌려준다.</summary>
        private static async System.Threading.Tasks.Task<(List<Seat> settled, List<Seat> failed, bool daily)> forceCloseSeatsAsync(List<Seat> seats)
        {
            (List<string> closedIds, List<string> failedIds, bool daily) = await StaffSeatActions.closeSessionsAsync(seats.Select(i => i._clientId!).ToList(), false);
            // Maps the returned client ids back to Seat objects with an exact string match; a seat
            // found in neither id list appears in neither result.
            List<Seat> settled = seats.Where(i => closedIds.Contains(i._clientId!)).ToList();
            List<Seat> failed = seats.Where(i => failedIds.Contains(i._clientId!)).ToList();

            return (settled, failed, daily);
        }

        /// <summary>화면 잠금 (문구·잠금 종류 설정).</summary>
        private void onSeatScreenLockClick(object sender, RoutedEventArgs e)
        {
            if (!Models.Permission.has("seat.screenLock")) return;
            // Works only on the single seat bound to the clicked element, unlike unlock, which
            // uses the whole menu selection.
            if (sender is not FrameworkElement element || element.DataContext is not Seat seat) return;
            string title = L.i["Seat_MenuScreenLock"];
            Session? session = SessionCache.getByClientId(seat._clientId!);
            // A seat without a cached session counts as not lockable, just like one that fails
            // canScreenLockNow.
            if (session == null || !canScreenLockNow(seat._clientId!, session))
            {
                Alert.info(this, L.i["Seat_ScreenLockNotLockable"], title);
                return;
            }

            //  클라이언트가 화면 잠금을 지원하지 않으면 업데이트가 필요하다고 알린다.
            if (!ClientLive.get(seat._clientId!).hasFeature(Lanrenor.ClientSeatFeature.ScreenLock))
            {
                Alert.info(this, L.i["Seat_ScreenLockNeedsUpdate"], title);
                return;
            }
            // The dialog applies the lock itself; the board is refreshed only if it reports a
            // save.
            SeatScreenLockWindow dialog = new(seat._clientId!, seat.seatLabel) { Owner = this };
            dialog.ShowDialog();
            if (dialog.isSaved) updateSeats();
        }

        /// <summary>화면 잠금 해제.</summary>
        private async void onSeatScreenUnlockClick(object sender, RoutedEventArgs e)
        {
            if (!Models.Permission.has("seat.screenLock")) return;
            List<Seat> targets = getMenuTargets(sender);
            if (targets.Count == 0) return;
            string title = L.i["Seat_MenuScreenUnlock"];
            List<Seat> ready = targets
                .Where(i => SessionCache.getByClientId(i._clientId!)?.isScreenLocked() == true)
                .ToList();
            // Seats without a cached session, or whose session is not locked, are reported as
            // skipped rather than failed.
            List<Seat> skipped = targets.Except(ready).ToList();
            List<string> extra = new();
            if (skipped.Count > 0) extra.Add(L.i.f("Seat_ScreenUnlockSkipFormat", skipped.Count, describeSeats(skipped)));
            if (ready.Count == 0)
            {
                Alert.info(this, withSkipped(L.i["Seat_ScreenUnlockNothing"], extra), title);
                return;
            }

            // The singular wording depends on how many seats were chosen, not on how many are
            // ready.
            string question = targets.Count == 1
                ? L.i.f("Seat_ScreenUnlockConfirmFormat", describeInUse(ready))
                : L.i.f("Seat_ScreenUnlockConfirmManyFormat", ready.Count, describeInUse(ready));
            if (!Alert.confirm(this, withSkipped(question, extra), title)) return;

            List<Seat> failed = await Busy.runAsync(this, L.i["Seat_BusyChangingState"], () => screenUnlockManyAsync(ready));
            // The board is refreshed even when some unlocks failed, so the successful ones show at
            // once.
            updateSeats();
            if (failed.Count > 0) Alert.info(this, L.i.f("Seat_ScreenUnlockFailedFormat", failed.Count, describeSeats(failed)), title);
        }

        /// <summary>이 자리의 세션을 지금 화면 잠금할 수 있는지.</summary>
        internal static bool canScreenLockNow(string clientId, Session session)
        {
            // All three must hold: policy allows locking, the screen is not already locked, and
            // the session is not unconfirmed for the live client state.
            return SessionService.canLockScreen(session)
                && !session.isScreenLocked()
                && !SessionService.isUnconfirmed(session, ClientLive.get(clientId));
        }

        private static async System.Threading.Tasks.Task<List<Seat>> screenUnlockManyAsync(List<Seat> seats)
        {
            // Seats are unlocked one at a time in order; each await finishes before the next seat
            // starts.
            List<Seat> failed = new();
            foreach (Seat seat in seats)
            {
                Session? session = SessionCache.getByClientId(seat._clientId!);
                // A session that disappeared after the confirmation is skipped silently and not
                // counted as a failure.
                if (session == null) continue;
                if (!await SessionService.unlockScreenAsync(session, 0, SessionService.ScreenUnlockBy.Staff)) failed.Add(seat);
            }
            return failed;
        }

        /// <summary>보드 위 자리 타일의 상자.</summary>
        private static Rect getTileRect(Seat seat)
        {
            // The tile is a square whose side is _tileSize times the seat's scale, offset by 2
            // like the board-edge snap and the grid origin.
            double size = _tileSize * seat.layoutScale;
            return new Rect(seat.layoutX + 2, seat.layoutY + 2, size, size);
        }

        /// <summary>드래그 시작 - 드래그 중인 피시를 뺀 정적 상자들과 드래그 박스를 잡아 둔다.</summary>
        private void beginSnap(List<Seat> targets)
        {
            // A HashSet keeps the exclusion check cheap; seats hidden by isFiltered are also left
            // out as snap targets.
            HashSet<Seat> moving = targets.ToHashSet();
            _snapStatics = seats.Where(i => !moving.Contains(i) && !i.isFiltered).Select(getTileRect).ToList();

            // Starting from Rect.Empty, Union grows to the bounding box of all dragged tiles; with
            // no targets it stays Empty.
            Rect box = Rect.Empty;
            foreach (Seat seat in targets) box.Union(getTileRect(seat));
            // The box is kept at its drag-start position; snapDragDelta offsets it by the total
            // delta, so deltas are measured from the drag origin.
            _snapBox = box;
        }

        private void endSnap()
        {
            // A null _snapStatics turns snapDragDelta and drawSnapGuides into no-ops until the
            // next beginSnap.
            _snapStatics = null;
            clearSnapGuides();
        }

        /// <summary>드래그 보정 - 축별로 보드 가장자리·다른 피시 가장자리·맞댐 간격 후보 중 가장 작은 이동을 취하고, 없으면 격자에 맞춘다.</summary>
        private (double dx, double dy) snapDragDelta(double dx, double dy)
        {
            // Before beginSnap, or after endSnap, the delta passes through unchanged.
            if (_snapStatics == null) return (dx, dy);

            //  Alt 를 누르고 있으면 스냅하지 않는다.
            if ((System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Alt) != 0)
            {
                // Records that Alt affected this drag, so handleSnapAltKey also consumes the later
                // Alt release.
                _isAltUsedForSnap = true;
                clearSnapGuides();
                return (dx, dy);
            }

            Rect box = _snapBox;
            box.Offset(dx, dy);
            // For each axis, an edge, center or gap candidate within 8 is preferred; only when
            // none qualifies does the grid shift apply.
            dx += findSnapShift(box, true) ?? getGridShift(box.Left);
            dy += findSnapShift(box, false) ?? getGridShift(box.Top);

            // The box is rebuilt from the original position with the corrected delta, so guides
            // are drawn where the tiles will actually land.
            box = _snapBox;
            box.Offset(dx, dy);
            drawSnapGuides(box);
            return (dx, dy);
        }

        /// <summary>격자가 보일 때 가장자리를 가장 가까운 10 간격 격자선에 맞춘다.</summary>
        private double getGridShift(double edge)
        {
            if (!_showLayoutGuides) return 0;

            const double limit = 2;
            // Grid lines sit at 2 plus multiples of 10. An edge at 48 gives round(4.6)=5, so
            // 2+50-48=+4. Math.Round's default to-even rounding sends an edge at 47 (4.5) to 42.
            double shift = limit + Math.Round((edge - limit) / 10.0) * 10.0 - edge;
            return shift;
        }

        /// <summary>한 축에서 보정을 고른다 - 드래그 상자 양 끝과 가운데가 후보 지점 중 가장 가까운 것(반경 8 이내).</summary>
        private double? findSnapShift(Rect box, bool isX)
        {
            (double start, double end, double crossStart, double crossEnd) = getSpan(box, isX);
            // The center is used for center-to-center alignment candidates.
            double center = (start + end) / 2;

            double? best = null;
            void consider(double shift)
            {
                // Candidates more than 8 units away are ignored; the smallest absolute shift wins,
                // and a tie keeps the earlier candidate.
                if (Math.Abs(shift) > 8) return;
                if (best == null || Math.Abs(shift) < Math.Abs(best.Value)) best = shift;
            }

            //  보드 가장자리
            consider(2 - start);

            // _snapStatics is non-null here, because snapDragDelta returns early when it is null.
            foreach (Rect rect in _snapStatics!)
            {
                (double staticStart, double staticEnd, double staticCrossStart, double staticCrossEnd) = getSpan(rect, isX);

                //  같은 종류 - 가장자리를 맞춤
                consider(staticStart - start);
                consider(staticEnd - end);
                // Aligns the dragged box's center with the static tile's center.
                consider((staticStart + staticEnd) / 2 - center);

                //  교차축이 겹치는 피시 - 양쪽으로 맞댐 간격
                if (crossStart < staticCrossEnd && crossEnd > staticCrossStart)
                {
                    // With a gap of 4 and a static end at 200, a box starting at 205 gets a shift
                    // of -1 and lands at 204. The overlap test above is strict, so tiles that
                    // merely touch corner to corner do not count.
                    consider(staticEnd + _snapGap - start);
                    consider(staticStart - _snapGap - end);
                }
            }

            return best;
        }

        /// <summary>축 방향으로 본 (시작, 끝, 직교축 시작, 직교축 끝) - X 축이면 가로/세로가 서로 뒤집힌다.</summary>
        private static (double start, double end, double crossStart, double crossEnd) getSpan(Rect rect, bool isX)
        {
            // For X, Left and Right form the span and Top and Bottom the cross range; for Y they
            // swap.
            return isX
                ? (rect.Left, rect.Right, rect.Top, rect.Bottom)
                : (rect.Top, rect.Bottom, rect.Left, rect.Right);
        }

        /// <summary>스냅 근거 보조선 그리기 - 정적 상자마다 가장자리 맞춤선과 맞댐 간격선을 그린다.</summary>
        private void drawSnapGuides(Rect box)
        {
            // A local copy keeps the null check and the loop on the same list.
            List<Rect>? statics = _snapStatics;
            if (statics == null)
            {
                clearSnapGuides();
                return;
            }

            // Guides are drawn for every static rectangle that matches within isNear, whichever
            // candidate findSnapShift actually picked.
            GeometryGroup geometry = new();
            foreach (Rect rect in statics)
            {
                addAlignGuides(geometry, box, rect, true);
                addAlignGuides(geometry, box, rect, false);
                addGapGuides(geometry, box, rect, true);
                addGapGuides(geometry, box, rect, false);
            }

            // With no matching guides, the path is cleared rather than given an empty group.
            if (geometry.Children.Count == 0)
            {
                clearSnapGuides();
                return;
            }
            // Freezing makes the geometry immutable, so WPF need not track it for changes.
            geometry.Freeze();
            seatSnapGuides.Data = geometry;
        }

        private void clearSnapGuides()
        {
            seatSnapGuides.Data = null;
        }

        /// <summary>가장자리 맞춤선 - 드래그 상자의 시작·끝(둘 다 아니면 가운데)이 정적 상자와 맞을 때만.
        /// 선은 두 상자의 직교축 범위를 모두 덮는다.</summary>
        private static void addAlignGuides(GeometryGroup group, Rect box, Rect rect, bool isX)
        {
            (double boxStart, double boxEnd, double boxCrossStart, double boxCrossEnd) = getSpan(box, isX);
            (double rectStart, double rectEnd, double rectCrossStart, double rectCrossEnd) = getSpan(rect, isX);
            // The line spans the union of both cross ranges, so it reaches across both tiles.
            double from = Math.Min(boxCrossStart, rectCrossStart);
            double to = Math.Max(boxCrossEnd, rectCrossEnd);

            bool alignStart = isNear(boxStart, rectStart);
            bool alignEnd = isNear(boxEnd, rectEnd);
            if (alignStart) group.Children.Add(axisLine(isX, rectStart, from, to));
            if (alignEnd) group.Children.Add(axisLine(isX, rectEnd, from, to));

            double center = (rectStart + rectEnd) / 2;
            // The center line is drawn only when neither edge lines up, which avoids stacking
            // guides on one alignment.
            if (!alignStart && !alignEnd && isNear((boxStart + boxEnd) / 2, center)) group.Children.Add(axisLine(isX, center, from, to));
        }

        /// <summary>맞댐 간격 보조선 - 교차축이 겹치고 맞댐 간격만큼 떨어져 있는 쪽만.</summary>
        private void addGapGuides(GeometryGroup group, Rect box, Rect rect, bool isX)
        {
            (double boxStart, double boxEnd, double boxCrossStart, double boxCrossEnd) = getSpan(box, isX);
            (double rectStart, double rectEnd, double rectCrossStart, double rectCrossEnd) = getSpan(rect, isX);
            // Unlike the align guides, gap marks use the intersection of the cross ranges.
            double from = Math.Max(boxCrossStart, rectCrossStart);
            double to = Math.Min(boxCrossEnd, rectCrossEnd);
            if (from >= to) return;     //  교차축이 겹치지 않으면 맞댐이 아니다

            // Marks a gap when the dragged box sits to the right of, or below, the static tile.
            if (isNear(boxStart, rectEnd + _snapGap)) addGapMark(group, isX, rectEnd, rectEnd + _snapGap, from, to);
            // Marks a gap when the dragged box sits before the static tile on this axis.
            if (isNear(boxEnd, rectStart - _snapGap)) addGapMark(group, isX, rectStart - _snapGap, rectStart, from, to);
        }

        private static void addGapMark(GeometryGroup group, bool isX, double a, double b, double from, double to)
        {
            group.Children.Add(axisLine(isX, a, from, to));
            if (b - a < 1) return;      //  간격 0 - 붙어 있다
            group.Children.Add(axisLine(isX, b, from, to));
            // The connector between the two gap lines runs through the middle of the shared cross
            // range.
            double middle = (from + to) / 2;
            group.Children.Add(isX
                ? new LineGeometry(new Point(a, middle), new Point(b, middle))
                : new LineGeometry(new Point(middle, a), new Point(middle, b)));
        }

        /// <summary>축 하나에 직교하는 선 하나 - 가장자리 맞춤선과 맞댐 간격선 모두 같은 모양 규칙을 쓴다.
        /// X 축이면 at 이 X 좌표, Y 는 from~to 범위. Y 축이면 at 이 Y 좌표, X 는 from~to 범위.</summary>
        private static LineGeometry axisLine(bool isX, double at, double from, double to)
        {
            return isX
                ? new LineGeometry(new Point(at, from), new Point(at, to))
                : new LineGeometry(new Point(from, at), new Point(to, at));
        }

        private static bool isNear(double a, double b)
        {
            // The tolerance is 1 unit, inclusive, so a position within a fraction of exact still
            // shows its guide.
            return Math.Abs(a - b) <= 1;
        }

        /// <summary>레이아웃 편집 상태·"보이기" 설정에 맞춰 격자 갱신.</summary>
        private void refreshLayoutGuides()
        {
            // The grid is visible only in manual layout with guides enabled, while getGridShift
            // checks only the guides setting.
            seatLayoutGrid.Visibility = _isManualLayout && _showLayoutGuides ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>드래그 중 Alt 키 — 자동 정렬 끄기. 처리했으면 true 를 돌려준다.</summary>
        private bool handleSnapAltKey(KeyEventArgs e)
        {
            // WPF reports Alt as Key.System and puts the actual key in SystemKey.
            if (e.Key != Key.System || (e.SystemKey != Key.LeftAlt && e.SystemKey != Key.RightAlt)) return false;

            bool isDragging = _dragOrigins != null;
            if (e.IsDown)
            {
                // An Alt press outside a drag is left unhandled, so it keeps its usual window
                // behaviour.
                if (!isDragging) return false;
                _isAltUsedForSnap = true;
            }
            else
            {
                // A release is consumed if a drag is running or Alt was used during one; the flag
                // is then reset.
                if (!isDragging && !_isAltUsedForSnap) return false;
                _isAltUsedForSnap = false;
            }
            e.Handled = true;

            //  드래그 중인 피시에도 즉시 반영한다
            if (isDragging && e.IsRepeat == false) applySeatDrag(_lastDragPoint);
            // applySeatDrag re-runs the drag at the last point, so the tiles jump to or from their
            // snapped position as Alt changes.
            return true;
        }

        /// <summary>맞댐 간격 줄이기.</summary>
        private void onSnapGapDownClick(object sender, RoutedEventArgs e)
        {
            stepSnapGap(-1);
        }

        /// <summary>맞댐 간격 늘리기.</summary>
        private void onSnapGapUpClick(object sender, RoutedEventArgs e)
        {
            stepSnapGap(1);
        }

        private void stepSnapGap(int delta)
        {
            // The gap is clamped to 0.._snapGapMax; at a bound the step changes nothing and no
            // save happens.
            int next = Math.Clamp(_snapGap + delta, 0, _snapGapMax);
            if (next == _snapGap) return;
            _snapGap = next;
            updateSnapGapUi();
            saveSeatLayoutAsync();
        }

        private void updateSnapGapUi()
        {
            snapGapText.Text = _snapGap.ToString(System.Globalization.CultureInfo.InvariantCulture) + "px";
            // Enabling each button only when its step is possible matches the clamp in
            // stepSnapGap.
            btnSnapGapDown.IsEnabled = _snapGap > 0;
            btnSnapGapUp.IsEnabled = _snapGap < _snapGapMax;
        }

        private void onLayoutGuidesClick(object sender, RoutedEventArgs e)
        {
            // An indeterminate (null) check state counts as off.
            _showLayoutGuides = chkSeatLayoutGuides.IsChecked.GetValueOrDefault();
            refreshLayoutGuides();
            saveSeatLayoutAsync();
        }

        /// <summary>개인 예약 모달.</summary>
        private void onSeatMemberReserveClick(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement element || element.DataContext is not Seat seat) return;

            SeatReserveWindow dialog = new(seat._clientId!, seat.seatLabel) { Owner = this };
            dialog.ShowDialog();
            if (dialog.isSaved) updateSeats();
        }

        /// <summary>단체 예약 모달. 단체 예약된 자리가 있으면 그 예약을, 없으면 고른 자리들(번호 순)로 새 예약을 연다.</summary>
        private void onSeatTeamReserveClick(object sender, RoutedEventArgs e)
        {
            List<Seat> targets = getMenuTargets(sender);
            if (targets.Count == 0) return;

            // The first team-reserved seat in the selection decides; its team's reservation opens
            // and other selected seats are ignored.
            Seat? reserved = targets.FirstOrDefault(i => i.isTeamReserved);

            SeatTeamReserveWindow dialog;
            if (reserved != null)
            {
                dialog = new SeatTeamReserveWindow(reserved.teamId!);
            }
            else
            {
                // A new team reservation needs at least two seats; otherwise the click silently
                // does nothing.
                if (targets.Count < 2) return;
                // Seats are passed in seat-number order, and a missing client id becomes an empty
                // string.
                dialog = new SeatTeamReserveWindow(targets.OrderBy(i => i.number).Select(i => i._clientId ?? "").ToList());
            }

            dialog.Owner = this;
            dialog.ShowDialog();
            if (dialog.isSaved) updateSeats();
        }

        /// <summary>고른 피시가 속한 단체 중 고르지 않은 단체원이 남은 단체별 (단체 ID, 고르지 않은 피시들) 목록.</summary>
        private List<(string teamId, List<Seat> ready)> findPartialTeams(List<Seat> ready)
        {
            DateTime now = DateTime.UtcNow;
            // Client ids are compared case-insensitively here and below.
            HashSet<string> picked = new(ready.Select(i => i._clientId ?? ""), StringComparer.OrdinalIgnoreCase);

            // Every reservation is checked at the same instant, now, and each team id is kept only
            // once, case-insensitively.
            return ready.Select(i => Prirafen.getClient(i._clientId!)?.getActiveReservation(now))
                .Where(i => i?.isTeam == true)
                .Select(i => i!._teamId!)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(teamId =>
                {
                    // Unpicked team members are mapped back to board seats by client id; members
                    // with no matching seat are dropped by OfType.
                    List<Seat> more = SeatTeam.getSeats(teamId, now)
                        .Where(i => !picked.Contains(i._id ?? ""))
                        .Select(i => seats.FirstOrDefault(s => string.Equals(s._clientId, i._id, StringComparison.OrdinalIgnoreCase)))
                        .OfType<Seat>()
                        .ToList();
                    // The ready element here holds the team's unpicked seats, not the input list,
                    // and teams with none left are filtered out next.
                    return (teamId, ready: more);
                })
                .Where(i => i.ready.Count > 0)
                .ToList();
        }

        /// <summary>시트 예약 ON</summary>
        private async void onSeatReserveClick(object sender, RoutedEventArgs e)
        {
            // The three block handlers differ only in the block value and title passed to
            // applySeatBlockAsync.
            await applySeatBlockAsync(sender, Lanrenor.SeatBlock.Reserved, L.i["Seat_MenuReserve"]);
        }

        /// <summary>시트 점검 ON</summary>
        private async void onSeatMaintenanceClick(object sender, RoutedEventArgs e)
        {
            await applySeatBlockAsync(sender, Lanrenor.SeatBlock.Maintenance, L.i["Seat_MenuMaintenance"]);
        }

        /// <summary>예약/점검 해제</summary>
        private async void onSeatUnblockClick(object sender, RoutedEventArgs e)
        {
            // SeatBlock.None clears either a reservation or maintenance through the same path.
            await applySeatBlockAsync(sender, Lanrenor.SeatBlock.None, L.i["Seat_MenuUnblock"]);
        }
    }
}
