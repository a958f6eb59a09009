/*
 * Lets the operator pick several seats on the seat layout and runs pause, pause release, power-on
 * and restart commands on them from the right-click menu. Picks are kept in two places: the
 * isPicked flag on each Seat and the _pickedIds set of client ids, which reapplyPicks uses to
 * restore the flags after the seats are rebound. Mouse, keyboard and context-menu handlers change
 * the picks. When a menu opens over two or more picked seats, the menu's DataContext becomes a
 * SeatPickGroup, and getMenuTargets reads it back in the command handlers. Each command splits its
 * targets into ready and skipped seats, shows why seats were skipped, asks for confirmation, runs
 * the command and then reports failures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using BelvoVex.Controls;
using BelvoVex.Models;
using BelvoVex.Utils;

namespace BelvoVex.Windows
{
    public partial class MainWindow
    {
        private async void onSeatPauseClick(object sender, RoutedEventArgs e)
        {
            // Without the permission the click does nothing and shows no message.
            if (!Permission.has("seat.pause")) return;
            List<Seat> targets = getMenuTargets(sender);
            if (targets.Count == 0) return;

            var title = L.i["Seat_MenuPause"];
            // skipped holds every target that canPauseNow rejects, and those seats are only
            // reported, never paused.
            var ready = targets.Where(canPauseNow).ToList();
            var skipped = targets.Except(ready).ToList();

            // 1차 안내는 건너뛴 좌석이 있을 때만. 확정 문구에도 건너뛴만큼 덧붙는다.
            // 정지할 수 있는 게 하나도 없으면 그 사실만 알리고 끝낸다.
            var skipNotes = new List<string>();
            if (skipped.Count > 0) skipNotes.Add(L.i.f("Seat_PauseSkipFormat", skipped.Count, describeSeats(skipped)));
            // If no seat can be paused, only the reasons are shown and no confirmation is asked.
            if (ready.Count == 0) { Alert.info(this, withSkipped(L.i["Seat_PauseNothing"], skipNotes), title); return; }

            // The minutes are read once, so the confirmation text and the pause calls use the same
            // duration.
            var minutes = Prirafen.getPauseMinutes();
            // The choice of wording depends on the number of targets, not the number of ready
            // seats. For example, three targets with one pausable seat get the many-seat format
            // with a count of 1.
            var confirmMsg = targets.Count == 1
                ? L.i.f("Seat_PauseConfirmFormat", describeInUse(ready), minutes)
                : L.i.f("Seat_PauseConfirmManyFormat", ready.Count, describeInUse(ready), minutes);
            if (!Alert.confirm(this, withSkipped(confirmMsg, skipNotes), title)) return;

            // pauseManyAsync runs behind the busy indicator and returns the seats it could not
            // pause.
            var failed = await Busy.runAsync(this, L.i["Seat_BusyChangingState"], () => pauseManyAsync(ready, minutes));

            // Seats are refreshed whether or not some pauses failed.
            updateSeats();

            if (failed.Count > 0)
                Alert.info(this, L.i.f("Seat_PauseFailedFormat", failed.Count, describeSeats(failed)), title);
        }

        private async void onSeatPauseReleaseClick(object sender, RoutedEventArgs e)
        {
            if (!Permission.has("seat.pause")) return;
            List<Seat> targets = getMenuTargets(sender);
            if (targets.Count == 0) return;

            var title = L.i["Seat_MenuPauseRelease"];
            // A seat counts as ready only if it has a cached session that reports paused. A
            // missing session counts as not ready through the null fallback.
            var ready = targets.Where(i => SessionCache.getByClientId(i._clientId)?.isPaused() ?? false).ToList();
            var skipped = targets.Except(ready).ToList();

            var skipNotes = new List<string>();
            if (skipped.Count > 0) skipNotes.Add(L.i.f("Seat_PauseReleaseSkipFormat", skipped.Count, describeSeats(skipped)));
            if (ready.Count == 0) { Alert.info(this, withSkipped(L.i["Seat_PauseReleaseNothing"], skipNotes), title); return; }

            var confirmMsg = targets.Count == 1
                ? L.i.f("Seat_PauseReleaseConfirmFormat", describeInUse(ready))
                : L.i.f("Seat_PauseReleaseConfirmManyFormat", ready.Count, describeInUse(ready));
            if (!Alert.confirm(this, withSkipped(confirmMsg, skipNotes), title)) return;

            var failed = await Busy.runAsync(this, L.i["Seat_BusyChangingState"], () => releasePauseManyAsync(ready));

            updateSeats();

            if (failed.Count > 0)
                Alert.info(this, L.i.f("Seat_PauseReleaseFailedFormat", failed.Count, describeSeats(failed)), title);
        }

        private static bool canPauseNow(Seat seat)
        {
            // A seat can be paused only when it has a session that is not staff, is in the Active
            // state and is not unconfirmed for the seat's live client.
            var session = SessionCache.getByClientId(seat._clientId);
            return session != null
                && !session.isStaff()
                && session.getState() == Lanrenor.SessionState.Active
                && !SessionService.isUnconfirmed(session, ClientLive.get(seat._clientId));
        }

        /// <summary>동시에 눌러도 결과 순서가 입력과 같도록 DB 왕복을 겹치지 않게 처리한다.</summary>
        private static async Task<List<Seat>> pauseManyAsync(List<Seat> seats, int minutes)
        {
            // The checks are repeated for each seat because the session can change while the
            // confirmation dialog is open.
            var failed = new List<Seat>();
            foreach (var seat in seats)
            {
                var session = SessionCache.getByClientId(seat._clientId);
                // The checks short-circuit, so pauseAsync runs only for seats that still qualify,
                // and any non-default result counts as a failure.
                if (session == null || !canPauseNow(seat) || await SessionService.pauseAsync(session, DateTime.UtcNow, minutes, true) != default) failed.Add(seat);
            }
            return failed;
        }

        private static async Task<List<Seat>> releasePauseManyAsync(List<Seat> seats)
        {
            var failed = new List<Seat>();
            foreach (var seat in seats)
            {
                var session = SessionCache.getByClientId(seat._clientId);
                // releasePauseAsync returns false on failure, and a session that is missing or no
                // longer paused also counts as failed.
                if (session == null || !session.isPaused() || !await SessionService.releasePauseAsync(session, DateTime.UtcNow, true)) failed.Add(seat);
            }
            return failed;
        }

        /// <summary>
        /// Filtered seats are left out even if their isPicked flag is still set.
        /// </summary>
        private List<Seat> getPickedSeats()
            => seats.Where(i => i.isPicked && !i.isFiltered).ToList();

        /// <summary>
        /// Keeps _pickedIds in step with the flag. A seat with no client id gets only the flag, so
        /// reapplyPicks cannot restore its pick.
        /// </summary>
        private void setPicked(Seat seat, bool value)
        {
            seat.isPicked = value;
            if (string.IsNullOrEmpty(seat._clientId)) return;
            if (value) _pickedIds.Add(seat._clientId);
            else _pickedIds.Remove(seat._clientId);
        }

        private void clearPicks()
        {
            // The flags are set directly, without setPicked, because the whole id set is cleared
            // right after. The anchor is dropped, so the next Shift click starts a new range.
            foreach (var seat in seats) seat.isPicked = false;
            _pickedIds.Clear();
            _pickAnchorId = null;
            updateSeatPickUi();
        }

        private void pickOnly(Seat seat)
        {
            // Every other seat is unpicked, and the picked seat is matched by reference. It
            // becomes the anchor for later Shift ranges.
            foreach (var i in seats) setPicked(i, ReferenceEquals(i, seat));
            _pickAnchorId = seat._clientId;
            updateSeatPickUi();
        }

        private void pickAllVisible()
        {
            // Filtered seats are unpicked here, so hidden seats never stay picked after a
            // select-all.
            foreach (var seat in seats) setPicked(seat, !seat.isFiltered);
            updateSeatPickUi();
        }

        private void togglePickAll()
        {
            var visible = seats.Where(i => !i.isFiltered).ToList();
            // Picks are cleared only when at least one seat is visible and all visible seats are
            // picked. With no visible seats, pickAllVisible runs and picks nothing.
            if (visible.Count > 0 && visible.All(i => i.isPicked))
            {
                clearPicks();
                return;
            }
            pickAllVisible();
        }

        /// <summary>재바인딩으로 isPicked가 날아가도 선택을 보존하도록 다시 적용한다.</summary>
        private void reapplyPicks()
        {
            // The flags are rebuilt from the stored ids, and then ids that no seat has any more
            // are dropped. For example, with {A, B} stored and only A still present, A is picked
            // and the set becomes {A}.
            var alive = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var seat in seats)
            {
                var key = seat._clientId ?? "";
                seat.isPicked = key.Length > 0 && _pickedIds.Contains(key);
                if (seat.isPicked) alive.Add(key);
            }
            _pickedIds.IntersectWith(alive);
            updateSeatPickUi();
        }

        private void onSeatPickAllClick(object sender, RoutedEventArgs e)
        {
            // Select-all is ignored while the layout is being edited.
            if (_isEditingLayout) return;
            togglePickAll();
        }

        private void updateSeatPickUi()
        {
            var visible = seats.Where(i => !i.isFiltered).ToList();
            // Only visible seats are counted, so the button label and count ignore hidden picks.
            var picked = visible.Count(i => i.isPicked);
            var allPicked = visible.Count > 0 && picked == visible.Count;
            var label = L.i[allPicked ? "Main_SeatDeselectAll" : "Common_SelectAll"];
            // The content and text are assigned only when they change.
            if (!Equals(btnSeatPickAll.Content, label)) btnSeatPickAll.Content = label;

            // With nothing picked the count text is empty.
            var count = picked == 0 ? "" : L.i.f("Main_SeatSelectedCountFormat", picked);
            if (seatPickCountText.Text != count) seatPickCountText.Text = count;
        }

        /// <summary>빈 곳 누름과 Ctrl/Shift 누름은 직접 처리하고 true를 돌려준다.</summary>
        private bool onSeatPickMouseDown(MouseButtonEventArgs e)
        {
            // The seat is reset on every press, so an earlier press cannot cause a pickOnly on
            // release.
            _pickClickSeat = null;
            // Presses on a scroll bar are not handled here, so scrolling keeps working.
            if (isInScrollBar(e.OriginalSource)) return false;

            var seat = findSeatAt(e.OriginalSource);
            var ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
            var shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);

            if (seat == null)
            {
                // A press on empty space clears the picks unless Ctrl is held. With Ctrl, the
                // current picks become the base that the band adds to.
                if (!ctrl) clearPicks();
                _pickBandBase = ctrl ? seats.Where(i => i.isPicked).ToHashSet() : null;
                _pickPressPoint = e.GetPosition(seatLayoutOverlay);
                _isPickPressed = true;
                _isPickBanding = false;
                // Capturing the scroll viewer's subtree keeps move and up events arriving while
                // the band is dragged.
                Mouse.Capture(seatScroll, CaptureMode.SubTree);
                e.Handled = true;
                return true;
            }

            // Shift is checked before Ctrl, so Ctrl+Shift picks a range.
            if (shift)
            {
                pickRange(seat);
                e.Handled = true;
                return true;
            }
            if (ctrl)
            {
                setPicked(seat, !seat.isPicked);
                _pickAnchorId = seat._clientId;
                updateSeatPickUi();
                e.Handled = true;
                return true;
            }
            // A plain press on a seat is applied only on release and returns false, so other
            // handling of the press, such as a move drag, can still start.
            _pickClickSeat = seat;
            return false;
        }

        private bool onSeatPickMouseMove(MouseEventArgs e)
        {
            if (!_isPickPressed) return false;
            // If the button is no longer down, the band ends, even when no up event arrived.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                endPickBand();
                return true;
            }

            var point = e.GetPosition(seatLayoutOverlay);
            if (!_isPickBanding)
            {
                // The band starts only after the pointer moves at least the system drag distance
                // on one axis. Smaller moves are swallowed, and the picks stay as they were on
                // press.
                var delta = _pickPressPoint - point;
                if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance
                    && Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance)
                    return true;
                _isPickBanding = true;
            }
            updatePickBand(point);
            return true;
        }

        private bool onSeatPickMouseUp(MouseButtonEventArgs e)
        {
            // A press that began on empty space ends here. A click on empty space without a drag
            // has already cleared the picks on press.
            if (_isPickPressed)
            {
                endPickBand();
                e.Handled = true;
                return true;
            }
            // The stored seat is consumed once, so a later release without a new press does
            // nothing.
            var seat = _pickClickSeat;
            _pickClickSeat = null;
            // 옮기기 모드로 넘어간 누름은 기존 선택을 보존한다.
            if (seat != null && !_isMoveDragging) pickOnly(seat);
            return false;
        }

        private void endPickBand()
        {
            // Resets all band state, hides the rectangle and releases capture only if the seat
            // scroll viewer still holds it.
            _isPickPressed = false;
            _isPickBanding = false;
            _pickBandBase = null;
            seatRubberBand.Visibility = Visibility.Collapsed;
            if (Mouse.Captured == seatScroll) seatScroll.ReleaseMouseCapture();
        }

        private void updatePickBand(Point point)
        {
            // A Rect built from two points gets a positive size in every drag direction, including
            // up and to the left.
            var band = new Rect(_pickPressPoint, point);
            Canvas.SetLeft(seatRubberBand, band.X);
            Canvas.SetTop(seatRubberBand, band.Y);
            seatRubberBand.Width = band.Width;
            seatRubberBand.Height = band.Height;
            seatRubberBand.Visibility = Visibility.Visible;

            var baseSet = _pickBandBase;
            foreach (var seat in seats)
            {
                if (seat.isFiltered) continue;
                var bounds = getSeatBounds(seat);
                var hit = bounds.HasValue && band.IntersectsWith(bounds.Value);
                // Picks are recomputed in full on each move, so shrinking the band unpicks seats
                // it no longer touches. Seats in the Ctrl base set stay picked, and filtered seats
                // are skipped.
                setPicked(seat, hit || (baseSet != null && baseSet.Contains(seat)));
            }
            updateSeatPickUi();
        }

        private Rect? getSeatBounds(Seat seat)
        {
            // A seat with no generated or no visible container gets no bounds, so the band cannot
            // hit it.
            if (seatItems.ItemContainerGenerator.ContainerFromItem(seat) is not FrameworkElement element || !element.IsVisible) return null;
            try
            {
                // TransformToVisual throws InvalidOperationException when the two elements share
                // no visual ancestor, and such a seat is treated as having no bounds.
                return element.TransformToVisual(seatLayoutOverlay).TransformBounds(new Rect(element.RenderSize));
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        private void pickRange(Seat seat)
        {
            var visible = seats.Where(i => !i.isFiltered).ToList();
            var index = visible.IndexOf(seat);
            // The anchor is looked up by client id, ignoring case, so it still works after the
            // seats are rebound.
            var anchor = _pickAnchorId == null
                ? -1
                : visible.FindIndex(i => string.Equals(i._clientId, _pickAnchorId, StringComparison.OrdinalIgnoreCase));

            // 앵커가 없으면 현재 가리킨 좌석을 첫 번째 선택으로 한다.
            if (anchor < 0)
            {
                anchor = index;
                _pickAnchorId = seat._clientId;
            }
            // Only the range between the anchor and the clicked seat stays picked. For example,
            // with the anchor at 2 and a click at 5, visible seats 2 to 5 are picked and all other
            // visible seats are unpicked. The anchor itself does not move.
            var from = Math.Min(anchor, index);
            var to = Math.Max(anchor, index);
            for (var i = 0; i < visible.Count; i++) setPicked(visible[i], i >= from && i <= to);
            updateSeatPickUi();
        }

        private bool isInScrollBar(object source)
        {
            // Walks up through visual parents, or logical parents for nodes that are not visuals,
            // and stops at the seat scroll viewer.
            for (var node = source as DependencyObject; node != null && !ReferenceEquals(node, seatScroll);
                 node = node is Visual ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node))
            {
                if (node is ScrollBar) return true;
            }
            return false;
        }

        private void handleSeatPickKey(KeyEventArgs e)
        {
            // Keys are left alone while a text or password box has focus, so Escape and Ctrl+A
            // keep their editing behaviour there.
            if (Keyboard.FocusedElement is TextBoxBase or PasswordBox) return;

            if (e.Key == Key.Escape)
            {
                // Escape with nothing picked is left unhandled for other handlers.
                if (_pickedIds.Count == 0) return;
                clearPicks();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.A && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                togglePickAll();
                e.Handled = true;
            }
        }

        private void onSeatPickContextMenuOpening(ContextMenuEventArgs e)
        {
            // Both a seat and the menu of an element above it must be found, or the menu is left
            // as it is.
            var seat = findSeatAt(e.OriginalSource);
            var menu = findSeatMenu(e.OriginalSource);
            if (seat == null || menu == null) return;

            // Right-clicking an unpicked seat replaces the picks with that seat. Right-clicking a
            // picked seat keeps the whole group.
            if (!seat.isPicked) pickOnly(seat);

            var picked = getPickedSeats();
            // For a single seat, the local DataContext is cleared so the menu falls back to its
            // inherited value. getMenuTargets then sees a single Seat instead of a group.
            if (picked.Count >= 2) menu.DataContext = new SeatPickGroup(picked);
            else menu.ClearValue(FrameworkElement.DataContextProperty);
        }

        private ContextMenu? findSeatMenu(object source)
        {
            for (var node = source as DependencyObject; node != null && !ReferenceEquals(node, seatScroll);
                 node = node is Visual ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node))
            {
                // Returns the menu of the nearest element that has one.
                if (node is FrameworkElement element && element.ContextMenu is { } menu) return menu;
            }
            return null;
        }

        /// <summary>우클릭 메뉴가 향한 좌석들. 그룹이면 그 목록, 단일이면 그 좌석만.</summary>
        private static List<Seat> getMenuTargets(object sender)
        {
            // The menu item's DataContext is either the group set on menu opening or the seat.
            if (sender is FrameworkElement { DataContext: var data })
            {
                if (data is SeatPickGroup group) return group.seats;
                if (data is Seat seat) return new List<Seat> { seat };
            }
            // An empty list makes each command handler return without doing anything.
            return new List<Seat>();
        }

        private static string describeSeats(IEnumerable<Seat> seats)
            => describeLabels(seats.Select(i => i.seatLabel).ToList());

        /// <summary>
        /// A seat with a member name shows the label and the name. Other seats show only the label.
        /// </summary>
        private static string describeInUse(IEnumerable<Seat> seats)
            => describeLabels(seats.Select(i => i.memberName.Length > 0 ? $"{i.seatLabel} · {i.memberName}" : i.seatLabel).ToList());

        private static string describeLabels(List<string> labels)
        {
            // At most ten labels are listed. For example, thirteen labels give the first ten plus
            // the more-format with 3.
            var text = string.Join(", ", labels.Take(10));
            return labels.Count <= 10 ? text : L.i.f("Seat_PowerListMoreFormat", text, labels.Count - 10);
        }

        /// <summary>건너뛴 좌석 안내를 확정 문구 뒤에 덧붙인다.</summary>
        private static string withSkipped(string body, List<string> skipped)
            => skipped.Count == 0 ? body : body + "\n\n" + string.Join("\n", skipped);

        /// <summary>
        /// A seat counts as online when its live client reports billing online at the current timer
        /// value.
        /// </summary>
        private static bool isSeatOnline(Seat seat)
            => ClientLive.get(seat._clientId).isBillingOnline(norveRio.wCommon.getTimerMsLong());

        private static bool isSeatInUse(Seat seat)
            => SessionCache.getByClientId(seat._clientId) != null;

        /// <summary>
        /// Counts as in use when the seat has a session that is not staff. The restart confirmation
        /// uses this count.
        /// </summary>
        private static bool isSeatResumable(Seat seat)
        {
            var session = SessionCache.getByClientId(seat._clientId);
            return session != null && !session.isStaff();
        }

        private void onSeatPowerOnClick(object sender, RoutedEventArgs e)
        {
            if (!Permission.has("seat.power")) return;
            List<Seat> targets = getMenuTargets(sender);
            if (targets.Count == 0) return;

            var title = L.i["Seat_MenuPowerOn"];
            // A seat that is already connected needs no wake-on-LAN.
            var alreadyOn = targets.Where(i => i.isConnected).ToList();
            var noMac = targets.Where(i => !i.isConnected && Prirafen.parseMac(Prirafen.getClient(i._clientId)?.mac) == null).ToList();
            // MAC이 겹치는 좌석은 브로드캐스트에 못 맡긴다. 잘못된 좌석을 켜는 쪽이 한 대 건너뛰는 쪽보다 나쁘다.
            var macCounts = Prirafen.getClients().Select(i => Prirafen.normalizeMac(i.mac)).Where(i => i.Length > 0)
                .GroupBy(i => i).ToDictionary(g => g.Key, g => g.Count());
            // The MAC counts cover all clients, after normalizing and ignoring empty MACs. For
            // example, two clients that share one MAC make any target with that MAC skipped.
            var sharedMac = targets.Except(alreadyOn).Except(noMac)
                .Where(i => macCounts.GetValueOrDefault(Prirafen.normalizeMac(Prirafen.getClient(i._clientId)?.mac)) > 1).ToList();
            // Because of the exclusion order, each skipped seat appears under only one reason.
            var ready = targets.Except(alreadyOn).Except(noMac).Except(sharedMac).ToList();

            // 켤 수 없는 사유가 있으면 그 사실과 이유를 먼저 보인다.
            // 조용히 빼고 확인창으로 가면 "성공 0/30"을 보고서야 이유를 알게 된다.
            var skipNotes = new List<string>();
            if (alreadyOn.Count > 0) skipNotes.Add(L.i.f("Seat_PowerSkipOnFormat", alreadyOn.Count, describeSeats(alreadyOn)));
            if (noMac.Count > 0) skipNotes.Add(L.i.f("Seat_PowerSkipNoMacFormat", noMac.Count, describeSeats(noMac)));
            if (sharedMac.Count > 0) skipNotes.Add(L.i.f("Seat_PowerSkipSharedMacFormat", sharedMac.Count, describeSeats(sharedMac)));
            if (ready.Count == 0) { Alert.info(this, withSkipped(L.i["Seat_PowerNothing"], skipNotes), title); return; }

            // The confirmation lists only the seats that will get a packet.
            var confirmMsg = L.i.f("Seat_PowerOnConfirmFormat", ready.Count) + "\n" + describeSeats(ready);
            if (!Alert.confirm(this, withSkipped(confirmMsg, skipNotes), title)) return;

            // Only seats whose wake-on-LAN send returns true are logged.
            var sent = ready.Where(i => Prirafen.sendWakeOnLan(Prirafen.getClient(i._clientId)?.mac)).ToList();
            foreach (var seat in sent)
                SystemLog.write(SystemLogAction.SeatPowerOn, seat.seatLabel);

            // 명령을 보낸 수만 남긴다. 메시지 인식을 껐거나 지원하지 않는 PC에서도 켜질 수 있으므로 "켜짐"으로 단정하지 않는다.
            if (sent.Count > 0)
                norveRio.wLogger.log($"[Power] Sent wake-on-LAN. (count={sent.Count}, seats={string.Join(",", sent.Select(i => i.seatLabel))})");

            // A single general message covers any sends that failed.
            if (sent.Count < ready.Count)
                Alert.info(this, L.i["Seat_PowerWolFailed"], title);
        }

        private void onSeatRestartClick(object sender, RoutedEventArgs e)
        {
            if (!Permission.has("seat.power")) return;
            List<Seat> targets = getMenuTargets(sender);
            if (targets.Count == 0) return;

            var title = L.i["Seat_MenuRestart"];
            // Seats that are not connected are skipped, because a restart command needs a live
            // client.
            var offline = targets.Where(i => !i.isConnected).ToList();
            var ready = targets.Except(offline).ToList();

            var skipNotes = new List<string>();
            if (offline.Count > 0) skipNotes.Add(L.i.f("Seat_PowerSkipOfflineFormat", offline.Count, describeSeats(offline)));
            if (ready.Count == 0) { Alert.info(this, withSkipped(L.i["Seat_PowerNothing"], skipNotes), title); return; }

            var confirmMsg = L.i.f("Seat_RestartConfirmFormat", ready.Count) + "\n" + describeSeats(ready);
            // In-use seats are only noted in the confirmation. They are still restarted.
            var inUse = ready.Count(isSeatResumable);
            if (inUse > 0) confirmMsg += "\n\n" + L.i.f("Seat_RestartInUseNoteFormat", inUse);
            if (!Alert.confirm(this, withSkipped(confirmMsg, skipNotes), title)) return;

            // 명령 행이 남으므로 보낸 게 분명해도 문구는 "켜졌다"로 단정할 수 없다.
            var sent = ready.Where(isSeatOnline).ToList();
            // Only ready seats that isSeatOnline also reports online get the command, and only
            // they are logged and counted.
            foreach (var seat in sent)
            {
                // The command is posted to the seat's live client, and then a system log entry is
                // written for that seat.
                ClientLive.get(seat._clientId).postPowerCommand(Lanrenor.SeatPowerCommand.Restart);
                SystemLog.write(SystemLogAction.SeatRestart, seat.seatLabel);
            }

            if (sent.Count > 0)
                norveRio.wLogger.log($"[Power] Asked seats to restart. (count={sent.Count}, seats={string.Join(",", sent.Select(i => i.seatLabel))})");
        }
    }
}
