using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BelvoVex.Controls;
using BelvoVex.Models;
using BelvoVex.Utils;

using norveRio;

namespace BelvoVex.Windows;

public partial class MainWindow
{
    #region — 툴바 UI 갱신 —

    /// <summary>
    /// 좌석 배치 변경(좌표, 배율, z 순서)을 DB에 저장한다.
    /// `_clientId` 키가 있는 좌석만 골라 한 번에 저장한다.
    /// <para>silent: busy 오버레이 없이 저장하고, 실패하면 로그만 남긴다 (드래그·키보드에 사용).
    /// 비-silent: busy 오버레이를 띄워 저장하고, 실패하면 알림을 띄운다.
    /// 기본값은 true(silent)다.</para>
    /// </summary>
    private async Task<bool> persistSeatPositionsAsync(IEnumerable<Seat> targets, string reason, bool isSilent = true)
    {
        var items = targets.Where(i => !string.IsNullOrEmpty(i._clientId))
            .Select(i => (i._clientId, x: (int)Math.Round(i.layoutX), y: (int)Math.Round(i.layoutY), i.layoutScalePercent, i.zIndex))
            .ToList();
        if (items.Count == 0) return true;
        try
        {
            if (isSilent)
            {
                await ClientLocal.updateLayouts(items);
            }
            else
            {
                await Busy.runAsync(this, L.i["Main_SeatLayoutBusySaving"],
                    () => ClientLocal.updateLayouts(items));
            }
        }
        catch (Exception ex)
        {
            wLogger.log(ex, $"[Layout] Failed to save the seat positions. (reason={reason})");
            if (!isSilent)
            {
                Alert.info(this, L.i["Main_SeatLayoutSaveFailed"], L.i["Main_SeatLayoutTitle"]);
            }
            return false;
        }
        wLogger.log($"[Layout] Saved the seat positions. (count={items.Count}, reason={reason})");
        Prirafen.refreshClientCacheAsync();
        return true;
    }

    /// <summary>
    /// 편집 중인 좌석 배치를 현재 정렬 순서대로 격자에 다시 놓는다 (저장은 하지 않음).
    /// </summary>
    private void onSeatLayoutResetClick(object sender, RoutedEventArgs e)
    {
        if (!_isEditingLayout) return;

        if (!Alert.confirm(this, L.i["Main_SeatLayoutResetConfirm"], L.i["Main_SeatLayoutTitle"])) return;

        var columns = getFlowColumns();
        var pitch = getTilePitch();
        var ordered = ClientLocal.sortForLayout(Prirafen.getClients(), _sort);
        var orderIndex = new Dictionary<string, int>(ordered.Count);
        for (var i = 0; i < ordered.Count; i++)
        {
            if (!string.IsNullOrEmpty(ordered[i]._id)) orderIndex[ordered[i]._id!] = i;
        }
        var extra = 0;
        foreach (var seat in seats)
        {
            var index = seat._clientId != null && orderIndex.TryGetValue(seat._clientId, out var knownIndex)
                ? knownIndex
                : (orderIndex.Count + extra);
            seat.layoutScalePercent = _autoScale;
            seat.layoutX = (index % columns) * pitch;
            seat.layoutY = (index / columns) * pitch;
            seat.hasPosition = true;
            seat.zIndex = 0;
            extra++;
        }

        clearSeatSelection();
        updateSeatCanvasExtent();
        wLogger.log($"[Layout] Reset the seat positions. (count={seats.Count}, columns={columns})");
    }

    /// <summary>
    /// 자동 배치 모드에서는 정렬, 수동 배치 모드에서는 배치 편집. 두 툴바는 서로 배제한다.
    /// </summary>
    private void updateSeatToolbarUi()
    {
        seatSortPanel.Visibility = _isManualLayout ? Visibility.Collapsed : Visibility.Visible;
        seatEditPanel.Visibility = _isManualLayout ? Visibility.Visible : Visibility.Collapsed;

        // 편집 버튼은 편집 중이 아니고 좌석이 있을 때만 보인다.
        btnSeatEdit.Visibility = !_isEditingLayout && seats.Count > 0
            ? Visibility.Visible : Visibility.Collapsed;

        var editVisibility = _isEditingLayout ? Visibility.Visible : Visibility.Collapsed;
        seatEditingPanel.Visibility = editVisibility;
        seatEditingToolsPanel.Visibility = editVisibility;
        chkSeatLayoutGuides.Visibility = _isEditingLayout || seats.Count > 0
            ? Visibility.Visible : Visibility.Collapsed;

        // 편집 중에는 배치 방식을 바꿀 수 없음.
        var sortPerm = BelvoVex.Models.Permission.has("seat.layout");
        radioLayoutAuto.IsEnabled = sortPerm && !_isEditingLayout;
        radioLayoutManual.IsEnabled = sortPerm && !_isEditingLayout;

        // 좌석 필터는 편집 중에는 숨긴다.
        var filterVisibility = _isEditingLayout ? Visibility.Collapsed : Visibility.Visible;
        seatFilterLabel.Visibility = filterVisibility;
        cmbSeatFilter.Visibility = filterVisibility;
        seatFilterCountText.Visibility = filterVisibility;

        // 좌석 선택 도구는 편집 중이 아니고 좌석이 있을 때만 보인다.
        var pickVisibility = !_isEditingLayout && seats.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        seatPickSeparator.Visibility = pickVisibility;
        btnSeatPickAll.Visibility = pickVisibility;
        seatPickCountText.Visibility = pickVisibility;

        updateAutoScaleUi();
        updateSnapGapUi();
        updateSeatSelectionUi();
    }

    #endregion

    #region — 선택 (클릭/사각형 드래그) —

    /// <summary>
    /// 선택 개수, 선택된 좌석의 배율(모두 같으면 그 값, 다르면 "혼합")과 ±버튼 활성 상태를 갱신한다. 선택이 없으면 ±버튼은 비활성.
    /// </summary>
    private void updateSeatSelectionUi()
    {
        // 선택은 편집 모드에서만 하므로 비편집 중에는 갱신하지 않는다.
        if (!_isEditingLayout) return;

        var selected = seats.Where(i => i.isSelected).ToList();
        seatSelectionText.Text = selected.Count == 0
            ? ""
            : L.i.f("Main_SeatSelectedCountFormat", selected.Count);
        updateSeatSelectAllLabel();
        btnSeatScaleDown.IsEnabled = selected.Count > 0;
        btnSeatScaleUp.IsEnabled = selected.Count > 0;
        if (selected.Count == 0) { seatScaleText.Text = "―"; return; }

        var first = selected[0].layoutScalePercent;
        seatScaleText.Text = selected.All(i => i.layoutScalePercent == first)
            ? $"{first}%"
            : L.i["Main_SeatScaleMixed"];
    }

    /// <summary>
    /// 편집 모드 툴바의 첫 버튼 문구: 좌석이 하나도 없거나 일부만 선택된 상태면 "전체 선택", 전부 선택된 상태면 "모두 선택 해제".
    /// </summary>
    private void updateSeatSelectAllLabel()
    {
        var allSelected = seats.Count > 0 && seats.All(i => i.isSelected);
        btnSeatSelectAll.Content = L.i[allSelected ? "Main_SeatDeselectAll" : "Common_SelectAll"];
    }

    /// <summary>편집 모드에서 모든 좌석 선택을 해제한다 (DB에는 영향 없음).</summary>
    private void clearSeatSelection()
    {
        foreach (var seat in seats)
            seat.isSelected = false;
        updateSeatSelectionUi();
    }

    /// <summary>
    /// 좌석 전체 선택 토글: 하나라도 선택되지 않은 상태(좌석이 없으면 항상)면 전체 선택, 모두 선택된 상태면 전체 해제.
    /// </summary>
    private void toggleSelectAllSeats()
    {
        var allSelected = seats.Count > 0 && seats.All(i => i.isSelected);
        foreach (var seat in seats)
            seat.isSelected = !allSelected;
        updateSeatSelectionUi();
    }

    private void onSeatSelectAllClick(object sender, RoutedEventArgs e)
    {
        if (_isEditingLayout) toggleSelectAllSeats();
    }

    /// <summary>
    /// 좌석 영역 단축키:
    /// - 좌석 이동 드래그 중 Esc: 드래그 취소
    /// - 비편집 중: 좌석 선택 키 처리로 넘긴다
    /// - 편집 중 Esc: 선택 해제 (DB에는 영향 없음)
    /// - 편집 중 Ctrl+A: 전체 선택 토글
    /// </summary>
    private void onSeatLayoutKeyDown(object sender, KeyEventArgs e)
    {
        // 좌석 이동 드래그 중 Esc로 취소
        if (_isMoveDragging && e.Key == Key.Escape)
        {
            cancelSeatMoveDrag();
            e.Handled = true;
            return;
        }
        if (!_isEditingLayout)
        {
            handleSeatPickKey(e);
            return;
        }

        if (handleSnapAltKey(e)) return;

        if (e.Key == Key.Escape)
        {
            clearSeatSelection();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.A && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
        {
            toggleSelectAllSeats();
            e.Handled = true;
        }
    }

    /// <summary>편집 모드에서 키를 떼면 스냅 키 처리로 넘긴다.</summary>
    private void onSeatLayoutKeyUp(object sender, KeyEventArgs e)
    {
        if (!_isEditingLayout) return;
        handleSnapAltKey(e);
    }

    /// <summary>이벤트 원본 요소가 속한 좌석 타일의 좌석 (없으면 null).</summary>
    private Seat? findSeatAt(object source)
    {
        if (source is not DependencyObject element) return null;
        if (seatItems.ContainerFromElement(element) is not FrameworkElement container) return null;
        return container.DataContext as Seat;
    }

    /// <summary>이벤트 원본이 ⤡ 리사이즈 핸들이면 그 좌석 (아니면 null).</summary>
    private static Seat? findResizeHandleSeat(object source)
    {
        if (source is not FrameworkElement element) return null;
        if (element.Tag as string != "seatResize") return null;
        return element.DataContext as Seat;
    }

    /// <summary>
    /// 비편집 중: 청소 배지 클릭 확인, 좌석 선택, 좌석 이동 드래그 준비.
    /// 편집 중: ⤡ 핸들이면 리사이즈 시작, 좌석이면 선택(Ctrl은 토글), 빈 곳이면 사각형 선택 시작.
    /// </summary>
    private void onSeatLayoutMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (!_isEditingLayout)
        {
            if (Keyboard.Modifiers == ModifierKeys.None)
            {
                var cleaned = findCleaningBadgeSeat(e.OriginalSource);
                if (cleaned != null)
                {
                    e.Handled = true;
                    Dispatcher.BeginInvoke(() => confirmSeatCleaned(cleaned));
                    return;
                }
            }
            if (!onSeatPickMouseDown(e)) onSeatMoveMouseDown(e);
            return;
        }

        _pressPoint = e.GetPosition(seatLayoutOverlay);
        _isPressed = true;
        _isDragging = false;
        _isRubberBanding = false;
        _pressSeat = null;
        _resizeSeat = null;

        var handleSeat = findResizeHandleSeat(e.OriginalSource);
        if (handleSeat != null)
        {
            _resizeSeat = handleSeat;
            _resizeStartScale = handleSeat.layoutScalePercent;
            _resizeOrigins = seats.Where(i => i.isSelected).Select(i => (i, i.layoutScalePercent)).ToList();
            foreach (var (seat, _) in _resizeOrigins)
                seat.zIndex = ++_zTop;
            Mouse.Capture(seatScroll, CaptureMode.SubTree);
            e.Handled = true;
            return;
        }

        _pressSeat = findSeatAt(e.OriginalSource);
        var isCtrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        if (_pressSeat == null)
        {
            if (!isCtrl) clearSeatSelection();
            _rubberBandBase = seats.Where(i => i.isSelected).ToHashSet();
            _isRubberBanding = true;
        }
        else if (isCtrl)
        {
            _pressSeat.isSelected = !_pressSeat.isSelected;
            updateSeatSelectionUi();
            _pressSeat = null;
        }
        else if (!_pressSeat.isSelected)
        {
            foreach (var seat in seats)
                seat.isSelected = ReferenceEquals(seat, _pressSeat);
            updateSeatSelectionUi();
        }
        Mouse.Capture(seatScroll, CaptureMode.SubTree);
        e.Handled = true;
    }

    /// <summary>편집 중 누른 채 움직이면 리사이즈, 사각형 선택 또는 선택된 좌석 이동을 진행한다.</summary>
    private void onSeatLayoutMouseMove(object sender, MouseEventArgs e)
    {
        if (!_isEditingLayout)
        {
            if (!onSeatPickMouseMove(e)) onSeatMoveMouseMove(e);
            return;
        }
        if (!_isPressed) return;

        if (e.LeftButton != MouseButtonState.Pressed)
        {
            endSeatDrag();
            return;
        }

        var point = e.GetPosition(seatLayoutOverlay);
        if (_resizeSeat != null)
        {
            resizeSeatByHandle(point);
            return;
        }

        if (!_isDragging)
        {
            var delta = _pressPoint - point;
            if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            _isDragging = true;
            if (!_isRubberBanding && _pressSeat != null) beginSeatDrag();
        }

        if (_isRubberBanding)
        {
            updateRubberBand(point);
            return;
        }
        applySeatDrag(point);
    }

    /// <summary>드래그 시작 위치 기준 이동량(스냅 적용)을 선택된 좌석에 반영한다. 좌표는 0 미만이 되지 않는다.</summary>
    private void applySeatDrag(Point point)
    {
        var origins = _dragOrigins;
        if (origins == null) return;

        _lastDragPoint = point;
        var (dx, dy) = snapDragDelta(point.X - _pressPoint.X, point.Y - _pressPoint.Y);
        foreach (var (seat, x, y) in origins)
        {
            seat.layoutX = Math.Max(0.0, Math.Round(x + dx));
            seat.layoutY = Math.Max(0.0, Math.Round(y + dy));
        }
    }

    private void onSeatLayoutMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isEditingLayout)
        {
            if (!onSeatPickMouseUp(e)) onSeatMoveMouseUp(e);
            return;
        }
        if (!_isPressed) return;

        var moved = _resizeSeat != null || (_isDragging && !_isRubberBanding);
        endSeatDrag();
        if (moved) updateSeatCanvasExtent();
        e.Handled = true;
    }

    private void onSeatLayoutLostCapture(object sender, MouseEventArgs e)
    {
        endSeatDrag();
        cancelSeatMoveDrag();
        endPickBand();
    }

    /// <summary>편집 모드의 누름/드래그/리사이즈/사각형 선택 상태를 모두 정리한다.</summary>
    private void endSeatDrag()
    {
        _isPressed = false;
        _isDragging = false;
        _isRubberBanding = false;
        _pressSeat = null;
        _resizeSeat = null;
        _resizeOrigins = null;
        _dragOrigins = null;
        _rubberBandBase = null;
        seatRubberBand.Visibility = Visibility.Collapsed;
        endSnap();
        if (Mouse.Captured == seatScroll) seatScroll.ReleaseMouseCapture();
    }

    /// <summary>선택된 좌석의 시작 위치를 기억하고 맨 위로 올린 뒤 스냅을 준비한다.</summary>
    private void beginSeatDrag()
    {
        var selected = seats.Where(i => i.isSelected).ToList();
        if (selected.Count == 0) return;

        _dragOrigins = selected.Select(i => (i, i.layoutX, i.layoutY)).ToList();
        foreach (var seat in selected)
            seat.zIndex = ++_zTop;
        beginSnap(selected);
    }

    /// <summary>사각형을 그리고, 사각형과 겹치는 좌석과 시작 시점의 선택 좌석을 선택한다.</summary>
    private void updateRubberBand(Point point)
    {
        var rect = new Rect(_pressPoint, point);
        Canvas.SetLeft(seatRubberBand, rect.X);
        Canvas.SetTop(seatRubberBand, rect.Y);
        seatRubberBand.Width = rect.Width;
        seatRubberBand.Height = rect.Height;
        seatRubberBand.Visibility = Visibility.Visible;

        var baseSelection = _rubberBandBase;
        foreach (var seat in seats)
        {
            var size = getSlotSize(seat);
            var hit = rect.IntersectsWith(new Rect(seat.layoutX, seat.layoutY, size, size));
            seat.isSelected = hit || (baseSelection != null && baseSelection.Contains(seat));
        }
        updateSeatSelectionUi();
    }

    /// <summary>편집 중에는 좌석 컨텍스트 메뉴를 열지 않는다.</summary>
    private void onSeatContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (_isEditingLayout)
        {
            e.Handled = true;
            return;
        }
        onSeatPickContextMenuOpening(e);
    }

    #endregion

    #region — 배율(편집 모드) —

    private void onSeatScaleDownClick(object sender, RoutedEventArgs e) => stepSeatScale(seats.Where(i => i.isSelected), -1);

    private void onSeatScaleUpClick(object sender, RoutedEventArgs e) => stepSeatScale(seats.Where(i => i.isSelected), +1);

    /// <summary>Ctrl+휠로 마우스 아래 좌석 하나의 배율을 한 단계 조정한다 (편집 모드에서만 동작, 선택 상태는 바꾸지 않음).
    /// 휠을 위로 굴리면(delta > 0) 확대, 아래로 굴리면 축소.</summary>
    private void onSeatLayoutMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (!_isEditingLayout) return;
        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0) return;

        var seat = findSeatAt(e.OriginalSource);
        if (seat == null) return; // 빈 곳이면 기본 휠 동작에 맡긴다.

        e.Handled = true;
        stepSeatScale(new[] { seat }, Math.Sign(e.Delta));
    }

    /// <summary>타일 배율을 스텝만큼 이동한다 -- +/-와 Ctrl+휠의 공통 경로(여러 좌석은 각 좌석별로 스텝).</summary>
    private void stepSeatScale(IEnumerable<Seat> targets, int delta)
    {
        if (!_isEditingLayout || delta == 0) return;

        var changed = false;
        foreach (var seat in targets)
        {
            var stepIndex = Array.IndexOf(_scaleSteps, seat.layoutScalePercent);
            if (stepIndex < 0) stepIndex = getNearestStep(_scaleSteps, seat.layoutScalePercent);
            var next = _scaleSteps[Math.Clamp(stepIndex + delta, 0, _scaleSteps.Length - 1)];
            if (next == seat.layoutScalePercent) continue;
            seat.layoutScalePercent = next;
            changed = true;
        }
        if (!changed) return;

        updateSeatSelectionUi();
        updateSeatCanvasExtent(); // 타일 크기가 바뀌었으니 캔버스 크기도 다시 맞춘다.
    }

    /// <summary>value에 가장 가까운 단계의 인덱스 (단계 목록에 없는 값일 때 쓴다).</summary>
    private static int getNearestStep(int[] steps, int value)
    {
        var result = 0;
        for (var i = 1; i < steps.Length; i++)
        {
            if (Math.Abs(steps[i] - value) < Math.Abs(steps[result] - value)) result = i;
        }
        return result;
    }

    /// <summary>⤡ 핸들을 끌어 선택된 좌석 전체의 배율을 조정한다 (여러 개 선택 시 같은 변화량으로).
    /// 배율은 드래그 시작 시점의 배율에 이동거리를 %로 환산한 값을 더한다 (핸들을 오른쪽/아래로 당기면 커짐).</summary>
    private void resizeSeatByHandle(Point point)
    {
        var origins = _resizeOrigins;
        if (origins == null) return;

        var dx = point.X - _pressPoint.X;
        var dy = point.Y - _pressPoint.Y;
        // 가로/세로 이동량 중 절댓값이 큰 쪽을 기준으로 한다 (핸들이 우하단이라 보통 한쪽이 더 크게 당겨짐)
        var delta = Math.Abs(dx) >= Math.Abs(dy) ? dx : dy;
        var newScale = (int)Math.Round((_tileSize * (_resizeStartScale / 100.0) + delta) / _tileSize * 100.0);
        // 모든 좌석에 같은 변화량을 더하고, 각 좌석은 배율 범위로 자른다.
        var minScale = _scaleSteps[0];
        var maxScale = _scaleSteps[_scaleSteps.Length - 1];
        var scaleDelta = Math.Clamp(newScale, minScale, maxScale) - _resizeStartScale;
        foreach (var (seat, startScale) in origins)
        {
            seat.layoutScalePercent = Math.Clamp(startScale + scaleDelta, minScale, maxScale);
        }
        updateSeatSelectionUi();
    }

    #endregion

    #region — 자동 배치 타일 크기 조정 —

    /// <summary>자동 배치 크기: 한 단계 작게.</summary>
    private void onAutoScaleDownClick(object sender, RoutedEventArgs e) => stepAutoScale(-1);

    /// <summary>자동 배치 크기: 한 단계 크게.</summary>
    private void onAutoScaleUpClick(object sender, RoutedEventArgs e) => stepAutoScale(+1);

    /// <summary>
    /// 자동 배치 타일 크기를 스텝만큼 이동한다. 현재 `_autoScale`과 가장 가까운 단계에서 시작해 범위를 벗어나지 않는다.
    /// 모든 좌석의 layoutScalePercent를 해당 크기로 갱신하고 배치 설정을 저장한다.
    /// </summary>
    private void stepAutoScale(int delta)
    {
        var current = Array.IndexOf(_scaleSteps, _autoScale);
        if (current < 0) current = getNearestStep(_scaleSteps, _autoScale);
        var next = _scaleSteps[Math.Clamp(current + delta, 0, _scaleSteps.Length - 1)];
        if (next == _autoScale) return;

        _autoScale = next;
        foreach (var seat in seats)
        {
            seat.layoutScalePercent = next;
        }
        updateAutoScaleUi();

        saveSeatLayoutAsync();
    }

    /// <summary>자동 배치 타일 크기 표시/버튼 활성 상태 갱신.</summary>
    private void updateAutoScaleUi()
    {
        autoScaleText.Text = $"{_autoScale}%";
        btnAutoScaleDown.IsEnabled = _autoScale > _scaleSteps[0];
        btnAutoScaleUp.IsEnabled = _autoScale < _scaleSteps[_scaleSteps.Length - 1];
    }

    #endregion

    #region — 드래그로 좌석 이동 —

    private void onSeatMoveMouseDown(MouseButtonEventArgs e)
    {
        if (_isSeatMoveBusy) return; // 이전 이동이 아직 진행 중이면 건드리지 않음
        cancelSeatMoveDrag();
        if (!BelvoVex.Models.Permission.has("seat.move")) return;
        var seat = findSeatAt(e.OriginalSource);
        if (seat == null || !seat.canMoveSeat) return;

        _moveSource = seat;
        _movePressPoint = e.GetPosition(seatLayoutOverlay);
    }

    /// <summary>
    /// 누른 좌석을 드래그 임계치 이상 움직이면 타일을 들어 올려 마우스를 따라가게 하고,
    /// 마우스 아래의 이동 가능한 좌석을 대상으로 강조한다.
    /// </summary>
    private void onSeatMoveMouseMove(MouseEventArgs e)
    {
        var seat = _moveSource;
        if (seat == null) return;

        if (e.LeftButton != MouseButtonState.Pressed)
        {
            cancelSeatMoveDrag();
            return;
        }

        var point = e.GetPosition(seatLayoutOverlay);
        if (!_isMoveDragging)
        {
            var delta = _movePressPoint - point;
            if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            if (!seat.canMoveSeat) // 누른 뒤 이동할 수 없는 상태로 바뀜
            {
                cancelSeatMoveDrag();
                return;
            }

            _isMoveDragging = true;
            seat.isMoveSource = true;
            liftSeatMoveTile(seat);
            Mouse.Capture(seatScroll, CaptureMode.SubTree);
        }

        if (_moveTransform != null)
        {
            _moveTransform.X = point.X - _movePressPoint.X;
            _moveTransform.Y = point.Y - _movePressPoint.Y;
        }

        var target = findMoveTargetAt(e.OriginalSource);
        if (!ReferenceEquals(target, _moveTarget))
        {
            if (_moveTarget != null) _moveTarget.isMoveTarget = false;
            _moveTarget = target;
            if (target != null) target.isMoveTarget = true;
        }
        seatScroll.Cursor = target != null ? Cursors.Hand : Cursors.No;
    }

    private void onSeatMoveMouseUp(MouseButtonEventArgs e)
    {
        var source = _moveSource;
        if (!_isMoveDragging || source == null)
        {
            cancelSeatMoveDrag(); // 움직임이 드래그 임계치 미만이면 그냥 클릭이다 -- MouseDown에서 준비한 상태를 정리
            return;
        }
        e.Handled = true;

        var target = findMoveTargetAt(e.OriginalSource);
        cancelSeatMoveDrag();
        if (target == null) return; // 대상이 없으면 원위치로 돌아간다

        // 이동이 끝날 때까지 원본·대상 강조를 유지한다 (runSeatMoveByDrag가 정리한다)
        source.isMoveSource = true;
        target.isMoveTarget = true;
        _isSeatMoveBusy = true;
        // 캡처 해제가 처리된 뒤 이동을 시작한다
        Dispatcher.BeginInvoke(() => runSeatMoveByDrag(source, target));
    }

    /// <summary>마우스 아래 좌석이 이동 대상이 될 수 있으면 돌려준다
    /// (원본 자신, 클라이언트가 없는 좌석, 로그인할 수 없는 좌석은 제외).</summary>
    private Seat? findMoveTargetAt(object source)
    {
        var seat = findSeatAt(source);
        if (seat == null || ReferenceEquals(seat, _moveSource) ||
            string.IsNullOrEmpty(seat._clientId) || !seat.canLogin) return null;
        return seat;
    }

    /// <summary>드롭된 좌석 쌍으로 좌석 이동을 진행한다: 사용 중 세션과 DB 상태를 확인하고 대상 좌석 요금을 읽은 뒤 이동을 실행한다.
    /// 끝나면 원본·대상 강조와 진행 상태를 정리한다.</summary>
    private async void runSeatMoveByDrag(Seat source, Seat target)
    {
        var title = L.i["Seat_MenuMove"];
        try
        {
            if (!BelvoVex.Models.Permission.has("seat.move")) return;
            if (SessionCache.getByClientId(source._clientId) is not Session session)
            {
                Alert.info(this, L.i["Seat_NotInUse"], title);
                return;
            }
            if (StaffSeatMove.refuseIfBlocked(this, session)) return;
            if (!Global.isDbReady)
            {
                Alert.info(this, L.i["Common_DbNotReady"], title);
                return;
            }

            long? rate;
            try
            {
                rate = await StaffSeatMove.loadRateAsync(session, target._clientId!);
            }
            catch (Exception ex)
            {
                wLogger.log(ex, $"[Session] Failed to load the fee for a seat move. (to={target.seatLabel})");
                Alert.info(this, L.i["Seat_StartLocalDbFailed"], title);
                return;
            }
            if (rate == null)
            {
                Alert.info(this, L.i["Seat_MemberLoadFailed"], title);
                return;
            }

            // 이동이 이루어졌으면 좌석 목록을 갱신한다
            if ((await StaffSeatMove.runAsync(this, session, target._clientId!, target.seatLabel, rate.Value, "drag")).Item1)
            {
                updateSeats();
            }
        }
        finally
        {
            source.isMoveSource = false;
            target.isMoveTarget = false;
            _isSeatMoveBusy = false;
        }
    }

    /// <summary>눌린 타일을 들어 올려 마우스를 따라 움직이게 한다 (RenderTransform 이동, 맨 위 표시, 반투명).</summary>
    private void liftSeatMoveTile(Seat seat)
    {
        if (seatItems.ItemContainerGenerator.ContainerFromItem(seat) is not FrameworkElement container) return;

        _moveContainer = container;
        _moveTransform = new TranslateTransform();
        container.RenderTransform = _moveTransform;
        Panel.SetZIndex(container, int.MaxValue);
        container.IsHitTestVisible = false; // 들어 올린 타일이 마우스 아래 좌석 판정을 가리지 않도록
        container.Opacity = 0.8;
    }

    /// <summary>들어 올린 타일을 원래 모양과 자리로 돌려놓는다.</summary>
    private void dropSeatMoveTile()
    {
        var container = _moveContainer;
        _moveContainer = null;
        _moveTransform = null;
        if (container == null) return;

        container.ClearValue(UIElement.RenderTransformProperty);
        container.ClearValue(Panel.ZIndexProperty);
        container.ClearValue(UIElement.IsHitTestVisibleProperty);
        container.ClearValue(UIElement.OpacityProperty);
    }

    /// <summary>드래그 상태를 전부 정리하고 타일을 원위치로 돌려놓는다.</summary>
    private void cancelSeatMoveDrag()
    {
        if (_moveSource != null) _moveSource.isMoveSource = false;
        if (_moveTarget != null) _moveTarget.isMoveTarget = false;
        _moveSource = null;
        _moveTarget = null;
        _isMoveDragging = false;
        dropSeatMoveTile();
        seatScroll.Cursor = null;
        if (Mouse.Captured == seatScroll) seatScroll.ReleaseMouseCapture();
    }

    #endregion
}
