/*
 * Shows status banners and one-time popups for two health conditions: the head-office connection
 * being offline, along with the time left on the device lease, and the database being down. It
 * also runs the manual seat-layout edit mode. updateHealthBanners refreshes both banners first and
 * then decides on a popup. _isHealthActionRunning keeps a retry or recovery from overlapping with
 * another one or with a popup, and _isClosed is checked after every await and before any deferred
 * popup. Layout editing takes a snapshot of every seat when it starts, blocks publishSeatMap while
 * it runs, and on exit either restores the snapshot or persists the seats.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using BelvoVex.Controls;
using BelvoVex.Models;
using BelvoVex.Utils;
using norveRio;
using static BelvoVex.Global;

namespace BelvoVex.Windows;

public partial class MainWindow : Window, ILocalizable, IDarkWindow
{
    // ---------------------------------------------------------------
    // 배너·팝업 상태
    //
    // 한 번 띄운 임차 단계(_shownLeaseTier)와 데이터베이스 장애 시각(_shownDbPopupFor)을 기억해
    // 같은 상태로 팝업을 되풀이하지 않는다. _isHealthPopupPending은 예약된 팝업이 겹치지 않게 한다.
    // ---------------------------------------------------------------
    private int _shownLeaseTier;
    /// <summary>
    /// Holds the downSinceUtc value of the outage whose popup was already scheduled, so an outage
    /// with a different start time gets its own popup.
    /// </summary>
    private DateTime? _shownDbPopupFor;
    /// <summary>
    /// Set by schedulePopup and cleared when the dispatched callback runs, so canShowHealthPopup
    /// refuses a second popup until then.
    /// </summary>
    private bool _isHealthPopupPending;
    /// <summary>
    /// Stays true from the user's confirmation to the end of a sync or recovery, so another click
    /// or a popup cannot start a second action meanwhile.
    /// </summary>
    private bool _isHealthActionRunning;
    /// <summary>
    /// Checked after awaits and inside deferred popups so that no alert opens over a window that
    /// has already closed.
    /// </summary>
    private bool _isClosed;

    /// <summary>
    /// Freezes the brush so it becomes unmodifiable and can be shared as a static value.
    /// </summary>
    private static Brush healthBrush(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>배너를 갱신하고 팝업의 조건을 살핀다.</summary>
    private void updateHealthBanners()
    {
        // Banners are updated before the popup check, so a popup never shows while its banner
        // still holds stale text.
        updateCentralBanner();
        updateDbBanner();
        maybeShowHealthPopup();
    }

    /// <summary>본사 연결 현황. 정상일 땐 숨기고, 끊기면 남은 임차 시간을 보여준다.</summary>
    private void updateCentralBanner()
    {
        if (!CentralStatus.isOffline)
        {
            centralBanner.Visibility = Visibility.Collapsed;
            return;
        }

        // A null remainder means no lease expiry is known, so the message leaves out the remaining
        // time.
        var remain = leaseRemaining();
        var message = remain is null
            ? L.i["Main_WarnCentralOffline"]
            : L.i.f("Main_WarnCentralOfflineFormat", formatLeaseRemain(remain.Value));

        // 임차가 팝업 임계에 들어오면 빨강으로 표시한다.
        setBanner(centralBanner, centralBannerIcon, centralBannerText, message,
            isDanger: remain is not null && leaseTier(remain.Value) > 0);
    }

    /// <summary>단말 임차의 남은 시간. 만료 시각이 없으면 null.</summary>
    private static TimeSpan? leaseRemaining()
    {
        if (DeviceAuth.leaseExpiresUtc is not { } expiresUtc)
            return null;

        var remain = expiresUtc - DateTime.UtcNow;
        // An expired lease is clamped to zero, so it shows as 0 minutes and reaches the highest
        // tier.
        return remain < TimeSpan.Zero ? TimeSpan.Zero : remain;
    }

    /// <summary>남은 임차의 팝업 단계 — 0: 없음, 1: 전체 기간(`DeviceAuth.leaseLength`)의 70% 이하,
    /// 2: 25% 이하. 임계는 기간에 대한 비율이다.</summary>
    private static int leaseTier(TimeSpan remain)
    {
        // Every ratio that the remainder falls under sets tier to i + 1, and the last match wins;
        // with the 70% and 25% ratios from the summary and a 10-day lease, 2 days left passes both
        // checks (2 ≤ 7 and 2 ≤ 2.5) and gives tier 2.
        var tier = 0;
        for (var i = 0; i < _leaseTierRatios.Length; i++)
            if (remain.Ticks <= DeviceAuth.leaseLength.Ticks * _leaseTierRatios[i])
                tier = i + 1;

        return tier;
    }

    /// <summary>임차 잔량. 일·시간, 시간·분, 분 중 큰 단위부터 두 개까지만 쓴다.</summary>
    private static string formatLeaseRemain(TimeSpan remain)
    {
        // Rounding up shows 30 seconds as 1 minute instead of 0; for example 1 day 2 h 30.5 min
        // becomes 1591 minutes, so days = 1, hours = 151 / 60 = 2, minutes = 31, and the day-hour
        // format drops the minutes.
        var totalMinutes = (long)Math.Ceiling(remain.TotalMinutes);
        var days = totalMinutes / (24 * 60);
        var hours = totalMinutes % (24 * 60) / 60;
        var minutes = totalMinutes % 60;

        if (days > 0) return L.i.f("Main_WarnRemainDayHourFormat", number(days), number(hours));
        if (hours > 0) return L.i.f("Main_WarnRemainHourMinuteFormat", number(hours), number(minutes));
        return L.i.f("Main_WarnRemainMinuteFormat", number(minutes));
    }

    /// <summary>
    /// Uses invariant culture so the digits do not depend on the user's regional settings.
    /// </summary>
    private static string number(long value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns "-" for null or DateTime.MinValue; otherwise converts UTC to local time in a fixed
    /// 24-hour format.
    /// </summary>
    private static string formatLocal(DateTime? utc)
        => utc is { } u && u > DateTime.MinValue ? u.ToLocalTime().ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) : "-";

    /// <summary>이 카운터의 마지막 본사 인증 시각.</summary>
    private static string lastContactText()
    {
        // A missing current counter or a missing auth date both produce "-".
        return formatLocal(Global.currentCounter?.lastAuthDate);
    }

    /// <summary>배너를 누르면 상세를 보이고, 확인하면 본사 동기화를 다시 시도한다.</summary>
    private async void onCentralBannerClick(object sender, MouseButtonEventArgs e)
    {
        if (_isHealthActionRunning)
            return;

        var remain = leaseRemaining();
        var detail = L.i.f("Main_WarnCentralDetailFormat",
            lastContactText(), formatLocal(DeviceAuth.leaseExpiresUtc),
            remain is null ? "-" : formatLeaseRemain(remain.Value));
        // Cancelling the details dialog leaves everything unchanged; only confirming starts a
        // retry.
        if (!Alert.confirm(this, detail, L.i["Main_WarnCentralTitle"]))
            return;

        _isHealthActionRunning = true;
        try
        {
            // Awaits the head-office sync inside Busy.runAsync with the busy message; the window
            // stays on the UI thread during the wait.
            await Busy.runAsync(this, L.i["Main_WarnCentralBusy"], () => StoreSync.syncNowAsync());
            // The window may have closed during the await; in that case no result dialog is shown.
            if (_isClosed)
                return;

            // Success is judged by CentralStatus.isOffline after the sync, not by a value returned
            // from the sync call.
            Alert.info(this,
                CentralStatus.isOffline ? L.i["Main_WarnCentralRetryFail"] : L.i["Main_WarnCentralRetryOk"],
                L.i["Main_WarnCentralTitle"]);
        }
        finally
        {
            // Runs in finally so the guard is released even if the sync throws.
            _isHealthActionRunning = false;
        }
    }

    /// <summary>데이터베이스 장애 배너. 장애가 끝날 때까지 보인다.</summary>
    private void updateDbBanner()
    {
        if (!DbHealth.isDown)
        {
            dbBanner.Visibility = Visibility.Collapsed;
            return;
        }

        // Maps the recovery state to a message: with None, a running service means it is not
        // answering and a stopped one counts as recovering; Failed, NoHelper, Disabled,
        // NotInstalled and any other state ask for action.
        var key = DbHealth.recovery switch
        {
            DbHealth.Recovery.Starting => "Main_WarnDbRecovering",
            DbHealth.Recovery.None => isDbServiceRunning() ? "Main_WarnDbNoResponse" : "Main_WarnDbRecovering",
            DbHealth.Recovery.NotLocal => "Main_WarnDbRemote",
            _ => "Main_WarnDbActionNeeded"
        };
        setBanner(dbBanner, dbBannerIcon, dbBannerText, L.i[key], isDanger: true);
    }

    private static bool isDbServiceRunning()
    {
        var status = DbHealth.serviceStatus;
        // A null, unknown or missing service status all count as not running.
        return status is { isUnknown: false, exists: true } s && s.state == 4; // 4 = SERVICE_RUNNING
    }

    private void onDbBannerClick(object sender, MouseButtonEventArgs e)
    {
        showDbDialog();
    }

    private async void showDbDialog()
    {
        // Also returns if the database came back before a deferred popup ran this method.
        if (_isHealthActionRunning || !DbHealth.isDown)
            return;

        var title = L.i["Main_WarnDbTitle"];
        var since = formatLocal(DbHealth.downSinceUtc);
        // A NotLocal database can only be described, so the dialog lists each configured server
        // that has a non-blank host, as host:port; if there are none, the list is empty.
        if (DbHealth.recovery == DbHealth.Recovery.NotLocal)
        {
            // 원격 서버는 여기서 복구할 수 없으니 서버 목록과 함께 안내만 한다.
            var hosts = string.Join(", ", Global.settings.db.servers
                .Where(s => !string.IsNullOrWhiteSpace(s.host))
                .Select(s => s.host + ":" + s.port.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            Alert.info(this, L.i.f("Main_WarnDbRemoteDetailFormat", since, hosts), title);
            return;
        }

        if (DbHealth.recovery == DbHealth.Recovery.NotInstalled)
        {
            // 설치되지 않았으면 복구할 것이 없으니 안내만 한다.
            Alert.info(this, L.i.f("Main_WarnDbDetailInfoFormat", since, L.i["Main_WarnDbStateNotInstalled"]), title);
            return;
        }

        // 확인을 받은 뒤에 복구를 실행한다.
        if (!Alert.confirm(this, L.i.f("Main_WarnDbDetailFormat", since, describeDbState()), title))
            return;

        // The guard is raised only after the user confirms, so a cancelled dialog never blocks
        // later popups.
        _isHealthActionRunning = true;
        try
        {
            // recoverNowAsync returns the success flag that picks the OK or failure message.
            var ok = await Busy.runAsync(this, L.i["Main_WarnDbBusy"], () => DbHealth.recoverNowAsync());
            if (_isClosed)
                return;

            Alert.info(this, L.i[ok ? "Main_WarnDbRecoverOk" : "Main_WarnDbRecoverFail"], title);
        }
        finally
        {
            _isHealthActionRunning = false;
        }
    }

    /// <summary>상세 대화 창에 보일 데이터베이스 서비스 상태.</summary>
    private static string describeDbState()
    {
        // Only Disabled, NoHelper, Starting and Failed get their own text; every other state falls
        // through to the running-service check.
        switch (DbHealth.recovery)
        {
            case DbHealth.Recovery.Disabled:
                return L.i["Main_WarnDbStateDisabled"];
            case DbHealth.Recovery.NoHelper:
                return L.i["Main_WarnDbStateNoHelper"];
            case DbHealth.Recovery.Starting:
                return L.i["Main_WarnDbStateStarting"];
            case DbHealth.Recovery.Failed:
            {
                // 1066(ERROR_SERVICE_SPECIFIC_ERROR)이면 서비스가 남긴 자체 종료 코드를 보인다.
                var status = DbHealth.serviceStatus;
                // If the status is null the code shown is 0; otherwise it is the Win32 exit code,
                // except when that code is 1066.
                var code = status is { win32ExitCode: 1066 } s
                    ? s.serviceSpecificExitCode
                    : (status?.win32ExitCode ?? 0);
                return L.i.f("Main_WarnDbStateFailedFormat", number(code));
            }
        }

        return isDbServiceRunning() ? L.i["Main_WarnDbStateNoResponse"] : L.i["Main_WarnDbStateStopped"];
    }

    /// <summary>상태 배너 하나의 색과 글을 맞추고 보인다. 글이 같으면 다시 쓰지 않는다.</summary>
    private static void setBanner(Border banner, TextBlock icon, TextBlock text, string message, bool isDanger)
    {
        // A danger banner uses its fill colour for the border as well; a caution banner uses the
        // line colour for the border, icon and text.
        banner.Background = isDanger ? _dangerFill : _cautionFill;
        banner.BorderBrush = isDanger ? _dangerFill : _cautionLine;
        icon.Foreground = isDanger ? _dangerText : _cautionLine;
        text.Foreground = isDanger ? _dangerText : _cautionLine;

        // Banners are refreshed again and again, so the text and tooltip are assigned only when
        // the message actually changes.
        if (text.Text != message)
        {
            text.Text = message;
            // 전문을 말풍선으로도 붙인다.
            text.ToolTip = message;
        }

        banner.Visibility = Visibility.Visible;
    }

    // ------------------------------------------------------------------
    // 예고 없는 팝업
    // ------------------------------------------------------------------

    /// <summary>팝업을 띄울 수 있는 상태 — 창이 보이고, 다른 팝업·조치가 진행 중이 아니며,
    /// 모달 창이 떠 있지 않을 때만.</summary>
    private bool canShowHealthPopup()
    {
        // IsThreadModal is true while a modal dialog runs on this thread, so no popup stacks on
        // top of one.
        return !_isClosed
            && IsVisible
            && WindowState != WindowState.Minimized
            && !_isHealthPopupPending
            && !_isHealthActionRunning
            && !System.Windows.Interop.ComponentDispatcher.IsThreadModal;
    }

    /// <summary>조건이 맞으면 팝업을 예약한다. 본사 연결이 돌아오면 띄운 단계를 비워, 다시 끊기면 한 번 더 띄운다.</summary>
    private void maybeShowHealthPopup()
    {
        // Runs before the visibility check, so the tier resets whenever the connection is back,
        // even while the window is hidden.
        if (!CentralStatus.isOffline)
            _shownLeaseTier = 0;

        if (!canShowHealthPopup())
            return;

        // 데이터베이스 장애 — 같은 장애에는 한 번만 상세 대화 창을 띄운다.
        if (DbHealth.isDown
            && DbHealth.downSinceUtc is { } downSince
            && _shownDbPopupFor != downSince
            && needsDbAttention(downSince))
        {
            // Recorded before scheduling, so later refreshes during the same outage do not
            // schedule the popup again.
            _shownDbPopupFor = downSince;
            schedulePopup(() => showDbDialog());
            // A database popup takes priority; a lease popup due at the same moment waits for a
            // later refresh.
            return;
        }

        // 본사 오프라인 — 임계를 **처음** 넘길 때만 띄우고, 더 낮은 임계에서 다시 한 번 띄운다.
        if (CentralStatus.isOffline
            && leaseRemaining() is { } remain
            && leaseTier(remain) is var tier && tier > _shownLeaseTier)
        {
            // The shown tier only rises while offline; for example tier 1 pops up at 70%, tier 2
            // pops up once more at 25%, and nothing repeats until the connection returns and
            // resets it to 0.
            _shownLeaseTier = tier;
            // The message is built now, so the popup shows the remaining time from when it was
            // scheduled.
            var message = L.i.f("Main_WarnCentralPopupFormat",
                lastContactText(), formatLeaseRemain(remain), formatLocal(DeviceAuth.leaseExpiresUtc));
            schedulePopup(() => Alert.info(this, message, L.i["Main_WarnCentralTitle"]));
        }
    }

    /// <summary>조치가 필요한 장애는 바로, 응답 부재·원격 장애는 _dbPopupDelay가 지난 뒤에 띄운다.
    /// 복구가 진행 중이면 띄우지 않는다.</summary>
    private static bool needsDbAttention(DateTime downSince)
    {
        // Failed, NoHelper, Disabled and NotInstalled pop up at once; None and NotLocal wait until
        // _dbPopupDelay has passed since the outage began; any other state, such as Starting, gets
        // no popup.
        return DbHealth.recovery switch
        {
            DbHealth.Recovery.Failed or DbHealth.Recovery.NoHelper or DbHealth.Recovery.Disabled or DbHealth.Recovery.NotInstalled => true,
            DbHealth.Recovery.None or DbHealth.Recovery.NotLocal => DateTime.UtcNow - downSince >= _dbPopupDelay,
            _ => false // 복구 중
        };
    }

    /// <summary>팝업을 디스패처에 미뤄 띄운다. 그사이 창이 닫혔으면 띄우지 않는다.</summary>
    private void schedulePopup(Action show)
    {
        // Set before BeginInvoke so that any refresh before the callback runs sees a popup already
        // pending.
        _isHealthPopupPending = true;
        // BeginInvoke defers the popup until the current dispatcher work, including this refresh,
        // has finished.
        Dispatcher.BeginInvoke(() =>
        {
            _isHealthPopupPending = false;
            if (_isClosed)
                return;
            show();
        });
    }

    // ---------------------------------------------------------------
    // 좌석 수동 레이아웃 편집
    //
    // 모드를 시작하면 각 좌석의 원위치(위치·배율·순서)를 스냅샷으로 떠 둔다. 저장 없이 떠나면
    // 스냅샷으로 화면을 되돌린다.
    // ---------------------------------------------------------------
    private const double _tileSize = 165d;
    private const double _tileGap = 4d;
    /// <summary>
    /// At scale 1 one tile plus its gap takes 169 units.
    /// </summary>
    private const double _tilePitch = _tileSize + _tileGap;

    /// <summary>
    /// The canvas comes from the items panel template; it is captured on Loaded and is null while
    /// the flow panel is in use.
    /// </summary>
    private Canvas? _layoutCanvas;
    private bool _isEditingLayout;
    private bool _seatReloadPending;
    private List<(Seat seat, double x, double y, int scale, int z)>? _layoutSnapshot;

    /// <summary>
    /// The gap is added after scaling, so a layoutScale of 2 gives 165 × 2 + 4 = 334.
    /// </summary>
    private static double getSlotSize(Seat seat)
    {
        return _tileSize * seat.layoutScale + _tileGap;
    }

    /// <summary>
    /// _autoScale is a percentage: 100 gives 169 and 150 gives 251.5.
    /// </summary>
    private double getTilePitch()
    {
        return _tileSize * (_autoScale / 100d) + _tileGap;
    }

    /// <summary>
    /// Falls back from the viewport width to the scroll viewer width to the window width, removes
    /// an 8-unit margin, and always returns at least 1; a width of 700 gives 692 / 169 = 4 columns.
    /// </summary>
    private int getFlowColumns()
    {
        var width = seatScroll.ViewportWidth;
        if (width <= 0)
            width = seatScroll.ActualWidth;
        if (width <= 0)
            width = ActualWidth;

        width -= 8;
        return Math.Max(1, (int)(width / getTilePitch()));
    }

    private void onSeatCanvasLoaded(object sender, RoutedEventArgs e)
    {
        _layoutCanvas = sender as Canvas;
        updateSeatCanvasExtent();
    }

    private void onSeatCanvasUnloaded(object sender, RoutedEventArgs e)
    {
        // Clears the field only if the unloading canvas is the stored one, so a canvas that was
        // already replaced stays in place.
        if (ReferenceEquals(_layoutCanvas, sender))
            _layoutCanvas = null;
    }

    private void onSeatScrollSizeChanged(object sender, SizeChangedEventArgs e)
    {
        updateSeatCanvasExtent();
    }

    /// <summary>배치 방식에 맞는 배치판을 붙인다.</summary>
    private void applySeatPanelMode()
    {
        var panel = (ItemsPanelTemplate)FindResource(_isManualLayout ? "SeatCanvasPanelTemplate" : "SeatWrapPanelTemplate");

        // The template is assigned only when it differs, which avoids regenerating the panel on
        // every call.
        if (!ReferenceEquals(seatItems.ItemsPanel, panel))
            seatItems.ItemsPanel = panel;

        // 흐름 배치는 창에 맞춰 줄을 접으니 좌우 스크롤이 없다.
        seatScroll.HorizontalScrollBarVisibility = _isManualLayout
            ? ScrollBarVisibility.Auto
            : ScrollBarVisibility.Disabled;

        if (_isManualLayout)
            updateSeatCanvasExtent();

        refreshLayoutGuides();
    }

    private void updateSeatCanvasExtent()
    {
        if (_layoutCanvas is null)
            return;

        var width = 0d;
        var height = 0d;

        // The extent is the farthest right and bottom edge of any seat's slot.
        foreach (var item in seats)
        {
            var slot = getSlotSize(item);
            width = Math.Max(width, item.layoutX + slot);
            height = Math.Max(height, item.layoutY + slot);
        }

        // 스크롤 범위는 놓인 자리와 뷰포트 중 큰 쪽.
        _layoutCanvas.Width = Math.Max(width, seatScroll.ViewportWidth - 8);
        _layoutCanvas.Height = Math.Max(height, seatScroll.ViewportHeight - 8);
    }

    /// <summary>수동 배치에서 자리가 정해지지 않은 좌석을 기존 좌석 아래에 흐름 순서로 놓고 저장한다.</summary>
    private void ensureSeatPositions()
    {
        if (!_isManualLayout)
            return;

        // Copied to a list because the loop below changes hasPosition, which the filter depends
        // on.
        var unpositioned = seats.Where(i => !i.hasPosition).ToList();
        if (unpositioned.Count == 0)
            return;

        // If no seat has a position yet, the new seats start at y = 0.
        var bottom = 0d;
        foreach (var item in seats)
            if (item.hasPosition)
                bottom = Math.Max(bottom, item.layoutY + getSlotSize(item));

        var columns = getFlowColumns();
        var pitch = getTilePitch();

        for (var i = 0; i < unpositioned.Count; i++)
        {
            var item = unpositioned[i];
            // They are placed row by row below the existing seats; with 4 columns and pitch 169,
            // the sixth one (i = 5) goes to x = 169, y = bottom + 169.
            item.layoutX = (i % columns) * pitch;
            item.layoutY = bottom + (i / columns) * pitch;
            item.hasPosition = true;
        }

        updateSeatCanvasExtent();
        wLogger.log($"[Layout] Placed unpositioned seats. (count={unpositioned.Count}, columns={columns})");
        // Not awaited; the placement is already applied on screen whatever the save result.
        _ = persistSeatPositionsAsync(unpositioned, "placement", true);
    }

    /// <summary>현재 좌석 배치를 표시판용 스냅샷으로 내보낸다 — 수동 배치는 정해진 자리와 배율·순서,
    /// 자동 배치는 흐름 자리와 자동 배율.</summary>
    private void publishSeatMap()
    {
        if (_isEditingLayout)
            return; // 편집 중에는 내보내지 않는다.

        if (seatScroll.ViewportWidth <= 0)
            return; // 아직 레이아웃 되지 않았다 — 흐름 배치 계산이 무의미하다.

        var columns = getFlowColumns();
        var pitch = getTilePitch();
        // Keys are compared case-insensitively; if two seats share a client ID, the later one
        // overwrites the earlier.
        var places = new Dictionary<string, SeatMapSnapshot.Place>(seats.Count, StringComparer.OrdinalIgnoreCase);

        for (var i = 0; i < seats.Count; i++)
        {
            var item = seats[i];
            if (string.IsNullOrEmpty(item._clientId))
                continue;

            if (_isManualLayout)
            {
                // In manual layout a seat without a position is left out; coordinates are rounded
                // to whole units.
                if (item.hasPosition)
                    places[item._clientId] = new SeatMapSnapshot.Place(
                        (int)Math.Round(item.layoutX), (int)Math.Round(item.layoutY),
                        item.layoutScalePercent, item.zIndex);
            }
            else
            {
                // The flow slot comes from the index in seats, so a seat skipped for lacking a
                // client ID still occupies its slot.
                places[item._clientId] = new SeatMapSnapshot.Place(
                    (int)Math.Round((i % columns) * pitch), (int)Math.Round((i / columns) * pitch),
                    _autoScale, 0);
            }
        }

        SeatMapSnapshot.set(places);
    }

    private void onSeatEditClick(object sender, RoutedEventArgs e)
    {
        if (_isEditingLayout || !_isManualLayout)
            return;

        // 좌석 배치 권한이 없으면 편집을 시작하지 않는다.
        if (!Permission.has("seat.layout"))
            return;

        clearPicks(); // 편집 전에 좌석 선택을 비운다.

        _isEditingLayout = true;
        // Records every seat's original position, scale and order; isSeatLayoutDirty and
        // restoreSeatSnapshot compare against this and roll back to it.
        _layoutSnapshot = seats.Select(i => (i, i.layoutX, i.layoutY, i.layoutScalePercent, i.zIndex)).ToList();

        // 편집은 모든 좌석이 보이는 필터에서 한다.
        _isFilling = true;
        try
        {
            cmbSeatFilter.SelectedIndex = 0;
        }
        finally
        {
            _isFilling = false;
        }
        // _isFilling is held only for the index change; the filter state is then reset and applied
        // directly.
        _filterStates = null;
        applySeatFilter();

        updateSeatToolbarUi();
        wLogger.log($"[Layout] Began editing the seat layout. (seats={seats.Count})");
    }

    private void endSeatEdit()
    {
        // Does not restore or save anything; cancel restores first and save persists first.
        _isEditingLayout = false;
        _layoutSnapshot = null;
        endSeatDrag();
        clearSeatSelection();
        updateSeatToolbarUi();

        // A seat reload postponed during editing runs here, after the editing flag is cleared.
        if (_seatReloadPending)
        {
            _seatReloadPending = false;
            wLogger.log("[Layout] Applying the seat reload deferred during editing.");
            reloadSeats();
        }
    }

    /// <summary>편집 모드 이탈 확인 — 바뀐 게 있으면 확인을 받고, 떠나면 스냅샷으로 화면을 되돌린다.</summary>
    private bool confirmLeaveSeatEdit()
    {
        if (!_isEditingLayout)
            return true;

        // If nothing changed, the user leaves without being asked.
        if (isSeatLayoutDirty() && !Alert.confirm(this, L.i["Main_SeatLayoutLeaveConfirm"], L.i["Main_SeatLayoutTitle"]))
            return false;

        restoreSeatSnapshot();
        endSeatEdit();
        return true;
    }

    private bool isSeatLayoutDirty()
    {
        if (_layoutSnapshot is null)
            return false;

        // Positions are compared exactly, so any drag counts as a change even if the seat lands
        // back near where it started.
        foreach (var (seat, x, y, scale, z) in _layoutSnapshot)
            if (seat.layoutX != x || seat.layoutY != y || seat.layoutScalePercent != scale || seat.zIndex != z)
                return true;

        return false;
    }

    /// <summary>스냅샷으로 모든 좌석의 위치·배율·순서를 되돌린다.</summary>
    private void restoreSeatSnapshot()
    {
        if (_layoutSnapshot is null)
            return;

        foreach (var (seat, x, y, scale, z) in _layoutSnapshot)
        {
            seat.layoutX = x;
            seat.layoutY = y;
            seat.layoutScalePercent = scale;
            seat.zIndex = z;
        }

        updateSeatCanvasExtent();
    }

    private void onSeatLayoutCancelClick(object sender, RoutedEventArgs e)
    {
        // The result is ignored; if the user declines, edit mode simply continues.
        confirmLeaveSeatEdit();
    }

    private async void onSeatLayoutSaveClick(object sender, RoutedEventArgs e)
    {
        if (!_isEditingLayout)
            return;

        // Saving needs the database; without it, edit mode stays active and the changes are kept.
        if (!isDbReady)
        {
            Alert.info(this, L.i["Common_DbNotReady"], L.i["Main_SeatLayoutTitle"]);
            return;
        }

        if (!Alert.confirm(this, L.i.f("Main_SeatLayoutSaveConfirmFormat", seats.Count), L.i["Main_SeatLayoutTitle"]))
            return;

        // If persisting fails, edit mode stays on with the edits intact so the user can retry or
        // cancel.
        if (!await persistSeatPositionsAsync(seats, "save", false))
            return;

        // The snapshot is dropped only after a successful save, so the saved positions become the
        // new baseline.
        endSeatEdit();
    }
}
