/*
 * Shows the machine's time zone as reported by a counter service and lets an admin pin a different
 * one. Each time the panel becomes visible or the refresh button is pressed, refreshAsync stores
 * the service status in _reply and the pinned zone ID in _pinned, and paint then redraws every
 * label from those two fields. saveAsync sends the combo selection to the service only when
 * hasDirty is true. On success it writes a system log entry if the service reports a created
 * sequence number, then repaints from the new reply.
 */
using Lanrenor;
using BelvoVex.Controls;
using BelvoVex.Models;
using BelvoVex.Utils;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using norveRio;

namespace BelvoVex.Windows.SystemSettings;

public partial class TimeZonePanel: UserControl, ILocalizable
{
    #region Fields
    
    /// <summary>
    /// A combo entry that pairs a system time zone's display name with the ID that is compared and
    /// sent to the service.
    /// </summary>
    private sealed class ZoneItem
    {
        public string name { get; init; } = "";
        public string id { get; init; } = "";
    }

    private static readonly Brush _okBrush = new SolidColorBrush(Color.FromRgb(22, 163, 74));
    private static readonly Brush _badBrush = new SolidColorBrush(Color.FromRgb(239, 68, 68));
    private static readonly Brush _valueBrush = new SolidColorBrush(Color.FromRgb(28, 43, 74));

    /// <summary>
    /// Built once in the constructor from the system time zone list and never rebuilt, so
    /// selectZone finds nothing for an ID outside that list and clears the selection.
    /// </summary>
    private readonly List<ZoneItem> _zones;

    /// <summary>
    /// True only while the constructor or selectZone sets the combo's items or selection from code.
    /// </summary>
    private bool _isFilling;
    /// <summary>
    /// Stops refreshAsync from running twice at once: a second visibility change or click during a
    /// refresh returns at once.
    /// </summary>
    private bool _isLoading;

    /// <summary>
    /// Null until the first refresh finishes, which keeps isChangeable false and the combo
    /// disabled.
    /// </summary>
    private CounterServiceLink.Reply? _reply;

    /// <summary>마지막으로 핀한 타임존 ID</summary>
    private string? _pinned;

    #endregion Fields

    #region ctor

    public TimeZonePanel()
    {
        InitializeComponent();

        _zones = TimeZoneInfo.GetSystemTimeZones()
            .Select(z => new ZoneItem { name = z.DisplayName, id = z.Id })
            .ToList();

        _isFilling = true;
        comboZone.ItemsSource = _zones;
        _isFilling = false;

        IsVisibleChanged += onIsVisibleChanged;
    }

    #endregion ctor

    #region Properties

    /// <summary>선택이 바뀌었는지 (핀한 값과 다를 때만 true)</summary>
    public bool hasDirty
    {
        get
        {
            // Without a working service, a response and admin rights nothing can be saved, so
            // nothing counts as changed and saveAsync returns true without calling the service.
            if (isChangeable() == false) return false;
            if (comboZone.SelectedItem is not ZoneItem zone) return false;
            // The comparison ignores case, so "utc" against a pinned "UTC" is not a change, while
            // a null _pinned with any selection counts as one.
            return string.Equals(zone.id, _pinned,
                StringComparison.OrdinalIgnoreCase) == false;
        }
    }

    #endregion Properties

    #region Methods

    private bool isChangeable()
    {
        return _reply?.availability == CounterServiceLink.Availability.Ok
               && _reply.response != null && Permission.isCurrentAdmin;
    }

    private void onIsVisibleChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        if (IsVisible == false) return;
        _ = refreshAsync();
    }

    private void onRefreshClick(object? sender, RoutedEventArgs e)
    {
        _ = refreshAsync();
    }

    private async Task refreshAsync()
    {
        if (_isLoading) return;

        _isLoading = true;
        btnRefresh.IsEnabled = false;

        try
        {
            // OS의 로컬 제외를 늘 새로 보기 위해 캐시 비우기
            TimeZoneInfo.ClearCachedData();

            // 선택 중이던 걸 상태 받아오면서 덮어쓰지 않기
            bool keepEdit = hasDirty;

            var reply = await CounterServiceLink.statusAsync(0, false);
            _reply = reply;
            // When there is no response or it has no desired ID, the pinned ID is read from the
            // registry instead, so the match label still has something to compare while the
            // service is down.
            _pinned = reply.response?.desiredTimeZoneId
                      ?? CounterServiceLink.readPinnedFromRegistry();

            // Only an unedited combo is moved to the pinned zone. With an edit pending, the user's
            // choice stays but _pinned still updates, so hasDirty is judged against the new value.
            if (keepEdit == false) selectZone(_pinned);

            paint();
        }
        catch (Exception exception)
        {
            // A failure leaves _reply, _pinned and the screen as they were, and finally still
            // re-enables the refresh button.
            wLogger.log(exception,
                "[TimeZone] Failed to refresh the status.");
        }
        finally
        {
            _isLoading = false;
            btnRefresh.IsEnabled = true;
        }
    }

    /// <summary>
    /// Selects the zone whose ID matches, ignoring case, or clears the selection when id is null or
    /// matches nothing.
    /// </summary>
    private void selectZone(string? id)
    {
        _isFilling = true;
        comboZone.SelectedItem = _zones.FirstOrDefault(z =>
            string.Equals(z.id, id, StringComparison.OrdinalIgnoreCase));
        _isFilling = false;
    }

    private void onZoneChanged(object sender, SelectionChangedEventArgs e)
    {
        _ = _isFilling;
    }

    /// <summary>선택한 타임존을 핀해 달라고 서비스에 부탁 (service.md §8)</summary>
    public async Task<bool> saveAsync()
    {
        // Having nothing to send counts as success, and that includes a panel that is not
        // changeable.
        if (hasDirty == false) return true;
        if (comboZone.SelectedItem is not ZoneItem selected) return true;

        var owner = Window.GetWindow(this);
        string? before = _pinned;

        var reply = await Busy.runAsync(owner, L.i["SysTime_Applying"],
            () => CounterServiceLink.setTimeZoneAsync(selected.id));

        // A non-null key means failure. The attempt is logged with the old and new IDs, an alert
        // shows the localized reason, and _pinned and the selection stay unchanged, so hasDirty
        // remains true.
        string? failKey = getFailKey(reply);
        if (failKey != null)
        {
            wLogger.log($"[TimeZone] Failed to pin the time zone. " +
                        $"({before} -> {selected.id}, " +
                        $"availability={reply.availability}, result={reply.response?.result})");

            Alert.info(owner,
                L.i.f("SysTime_SaveFailedFormat", L.i[failKey]),
                L.i["SysTime_Title"]);
            return false;
        }

        // getFailKey returns null only when availability is Ok and the response is non-null, so
        // the response is present here.
        var response = reply.response!;

        // A system log record is written only for a positive sequence number, and the before and
        // guardId texts are added only when they are non-empty.
        if (response.createdSeq > 0)
        {
            var texts = new Dictionary<string, string> { ["after"] = selected.id };
            if (string.IsNullOrEmpty(before) == false) texts["before"] = before;
            if (string.IsNullOrEmpty(response.guardId) == false)
                texts["guardId"] = response.guardId;

            SystemLog.write(SettingsFields.getAction(SettingsField.TimeZone),
                texts: texts,
                numbers: new Dictionary<string, long> { ["seq"] = response.createdSeq },
                codes: new Dictionary<string, int> { ["field"] = (int) SettingsField.TimeZone },
                recordDate: null);
        }

        // Drops cached zone data so that TimeZoneInfo.Local, which paint uses as the fallback
        // current zone, reflects the change.
        TimeZoneInfo.ClearCachedData();

        wLogger.log($"[TimeZone] Pinned the time zone. ({before} -> {selected.id})");

        _reply = reply;
        // The zone the service reports as desired wins over the one requested, and reselecting it
        // turns hasDirty false.
        _pinned = response.desiredTimeZoneId ?? selected.id;
        selectZone(_pinned);
        paint();

        // Not awaited, so saveAsync returns true without waiting for the poll.
        CounterServiceJob.pollNowAsync();

        return true;
    }

    /// <summary>
    /// Maps a reply to a localization key for the failure alert, or to null on success. Any result
    /// value other than the four listed falls to the rejected key.
    /// </summary>
    private static string? getFailKey(CounterServiceLink.Reply reply)
    {
        if (reply.availability != CounterServiceLink.Availability.Ok || reply.response == null) return "SysTime_FailNoService";

        switch ((CounterServiceResult) reply.response.result)
        {
            case CounterServiceResult.Ok: return null;
            case CounterServiceResult.InvalidZone: return "SysTime_FailInvalidZone";
            case CounterServiceResult.ApplyFailed: return "SysTime_FailApply";
            case CounterServiceResult.BadRequest: return "SysTime_FailOldService";
            default: return "SysTime_FailRejected";
        }
    }

    public void applyLanguage()
    {
        paint();
    }

    /// <summary>
    /// Redraws every label from _reply and _pinned. With no reply yet, availability reads as
    /// NoResponse and the service-dependent labels show "-".
    /// </summary>
    private void paint()
    {
        var response = _reply?.response;
        var availability = _reply?.availability
                           ?? CounterServiceLink.Availability.NoResponse;
        bool up = availability == CounterServiceLink.Availability.Ok
                  && response != null;

        comboZone.IsEnabled = isChangeable();

        // Without a response, the current zone falls back to this process's local zone.
        string currentId = response?.currentTimeZoneId
                           ?? TimeZoneInfo.Local.Id;
        lblCurrent.Text = describeZone(currentId,
            response?.dstDisabled == true);

        // 표시만 하는 곳이라 실제로 맞지 않으면 색으로 알림
        if (string.IsNullOrEmpty(_pinned))
        {
            lblMatch.Text = "";
        }
        else
        {
            // When a response exists, the service's own verdict is used. Otherwise the two IDs are
            // compared, ignoring case.
            bool ok = response?.isZoneOk
                      ?? string.Equals(currentId, _pinned,
                          StringComparison.OrdinalIgnoreCase);

            lblMatch.Text = L.i[ok ? "SysTime_Match" : "SysTime_Mismatch"];
            lblMatch.Foreground = ok ? _okBrush : _badBrush;
        }

        // 서비스 상태
        lblService.Text = availability switch
        {
            CounterServiceLink.Availability.Ok =>
                L.i.f("SysTime_ServiceRunningFormat", response?.serviceVersion ?? "-"),
            CounterServiceLink.Availability.NotInstalled => L.i["SysTime_ServiceNotInstalled"],
            CounterServiceLink.Availability.Stopped => L.i["SysTime_ServiceStopped"],
            CounterServiceLink.Availability.Untrusted => L.i["SysTime_ServiceUntrusted"],
            _ => L.i["SysTime_ServiceNoResponse"],
        };
        lblService.Foreground = up ? _valueBrush : _badBrush;

        if (up)
        {
            lblPrivilege.Text = L.i[response!.usersCanChangeZone
                ? "SysTime_Open"
                : "SysTime_Blocked"];
            // Here the bad brush marks the enabled state: users being able to change the zone, or
            // automatic zone being on, is painted as a problem.
            lblPrivilege.Foreground = response.usersCanChangeZone ? _badBrush : _valueBrush;

            lblAutoZone.Text = L.i[response.autoTimeZoneOn ? "SysTime_On" : "SysTime_Off"];
            lblAutoZone.Foreground = response.autoTimeZoneOn ? _badBrush : _valueBrush;

            lblClock.Text = describeClock(response);
            // Only the Ok and Corrected clock states use the normal brush.
            lblClock.Foreground = response.clockState is
                (int) CounterServiceClockState.Ok
                or (int) CounterServiceClockState.Corrected
                    ? _valueBrush
                    : _badBrush;
        }
        else
        {
            lblPrivilege.Text = lblAutoZone.Text = lblClock.Text = "-";
            lblPrivilege.Foreground = lblAutoZone.Foreground = lblClock.Foreground = _valueBrush;
        }

        // 서비스가 들고 있는 최근 기록을 그대로 보여 줌
        var recent = (response?.events ?? [])
            .OrderByDescending(e => e.seq)
            .Select(describeEvent)
            .Where(line => line != null)!
            .Cast<string>()
            .Take(10)
            .ToList();
        
        // Events are sorted newest first by seq, and the ones describeEvent drops are removed
        // before Take, so up to ten displayable events are shown even when some are skipped.
        listRecent.ItemsSource = recent;
        lblRecentNone.Visibility = recent.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Formats an ID with its current UTC offset. For example, an offset of -3:30 gives Hours -3
    /// and Minutes -30, printed as "UTC-03:30". The DST note is added only when the zone has
    /// daylight saving, and unknown or invalid IDs come back unchanged.
    /// </summary>
    private static string describeZone(string id, bool dstDisabled)
    {
        try
        {
            var zone = TimeZoneInfo.FindSystemTimeZoneById(id);
            var offset = zone.GetUtcOffset(DateTime.UtcNow);
            string sign = offset < TimeSpan.Zero ? "-" : "+";

            string text = $"{id} (UTC{sign}{Math.Abs(offset.Hours):D2}:{Math.Abs(offset.Minutes):D2})";

            return dstDisabled && zone.SupportsDaylightSavingTime
                ? $"{text} · {L.i["SysTime_DstOff"]}"
                : text;
        }
        catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            return id;
        }
    }

    private static string describeClock(CounterServiceResponse response)
    {
        // A timestamp of zero or less means no check has happened, so "-" is shown.
        string when = response.lastClockCheckMs <= 0
            ? "-"
            : DateTimeOffset.FromUnixTimeMilliseconds(response.lastClockCheckMs)
                .LocalDateTime.ToString("HH:mm", CultureInfo.InvariantCulture);

        string offset = CounterServiceText.formatOffset(response.lastClockOffsetMs);

        return (CounterServiceClockState) response.clockState switch
        {
            CounterServiceClockState.Ok => L.i.f("SysTime_ClockOkFormat", when, offset),
            CounterServiceClockState.Corrected => L.i.f("SysTime_ClockCorrectedFormat", when, offset),
            CounterServiceClockState.Unreachable => L.i["SysTime_ClockUnreachable"],
            CounterServiceClockState.SingleSource => L.i["SysTime_ClockSingleSource"],
            _ => L.i["SysTime_ClockNever"],
        };
    }

    /// <summary>
    /// Builds one list line. Memo and file-access events, and events that CounterServiceText.map
    /// cannot map, return null and are dropped by paint.
    /// </summary>
    private static string? describeEvent(CounterServiceEvent item)
    {
        // 메모와 키오스크 풀파일 제한은 다른 화면에서 보여 주므로 생략
        if (item.kind is (int) CounterServiceEventKind.Memo
                       or (int) CounterServiceEventKind.FileAccess)
        {
            return null;
        }

        var mapped = CounterServiceText.map(item);
        if (mapped == null) return null;

        // type is the action divided by 100 with integer division, so an action of 1203 gives a
        // type of 12.
        var log = new SystemLog
        {
            action = (int) mapped.action,
            type = (int) mapped.action / 100,
            texts = mapped.texts,
            codes = mapped.codes,
        };

        string when = DateTimeOffset.FromUnixTimeMilliseconds(item.atMs)
            .LocalDateTime.ToString("MM-dd HH:mm", CultureInfo.InvariantCulture);

        return $"{when}   {SystemLogText.format(log)}";
    }

    #endregion Methods
}
