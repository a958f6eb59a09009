/*
 * Shows a paged list of detected hardware changes per seat, filtered by seat and by open or
 * confirmed state, and lets staff confirm one change in a dialog or all open ones at once.
 * loadAsync queries the page and its total count, then looks up last-user display names in one
 * batch. It stores the results in `_items`, `_names` and `_totalCount`, and renderPage draws from
 * those fields and from `_page`/`_pageSize`. `_isFillingFilter` stops combo-box refills from
 * triggering queries. `_isResolving` blocks overlapping confirms and the silent refresh that fires
 * when HardwareChangeCache changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using BelvoVex.Controls;
using BelvoVex.Models;
using BelvoVex.Utils;
using MongoDB.Driver;
using norveRio;

namespace BelvoVex.Windows.Notification;

/// <summary>
/// Display row built from one HardwareChange by toItem. Every text is computed once in the current
/// language, so a language switch has to rebuild the rows from `source`.
/// </summary>
public class HardwareChangeItem
{
    // 원본 문서. 상세 창에 넘긴다.
    public HardwareChange source { get; init; }

    // 감지 시각(UTC)을 로컬 표시형으로 바꾼 값.
    public string detectedText { get; init; } = "";

    // 좌석 표시형.
    public string seatText { get; init; } = "";

    /// <summary>
    /// One line per diff entry, or a single placeholder line when the document has no entries.
    /// </summary>
    public List<HardwareChangeLine> lines { get; init; } = new List<HardwareChangeLine>();

    // 마지막 이용자 표시형.
    public string lastUserText { get; init; } = "";

    // 마지막 세션 종료 시각.
    public string lastEndText { get; init; } = "";

    // 확인 전에는 빈 문자열.
    public string confirmedByText { get; init; } = "";

    /// <summary>
    /// Drives both Visibility properties below, so exactly one of them is Visible.
    /// </summary>
    public bool isConfirmed { get; init; }

    // 확인 전에만 보인다.
    public Visibility openVisibility => isConfirmed ? Visibility.Collapsed : Visibility.Visible;

    // 확인 후에만 보인다.
    public Visibility confirmedVisibility => isConfirmed ? Visibility.Visible : Visibility.Collapsed;
}

public partial class HardwareChangePanel : UserControl, ILocalizable
{
    private const int _defaultPageSize = 25;

    // 페이지는 0부터.
    private int _page;

    // 조건에 맞는 전체 건수.
    private int _totalCount;

    // 확인 처리 중에는 자동 갱신과 중복 처리를 막는다.
    private bool _isResolving;

    // 필터 채움 중에는 SelectionChanged가 일어나도 다시 조회하지 않는다.
    private bool _isFillingFilter;

    // 현재 화면에 표시된 문서.
    private List<HardwareChangeItem> _items = new List<HardwareChangeItem>();

    // 마지막 이용자 ClientAccount._id → 표시 이름.
    private Dictionary<string, string> _names = new Dictionary<string, string>();

    // 페이지당 조회 건 수. 버튼으로 25 / 50 / 100을 고른다.
    private int _pageSize = _defaultPageSize;

    // 빈 목록일 때 보여줄 L.i 키.
    private string _emptyKey = "HwChange_Empty";

    public HardwareChangePanel()
    {
        InitializeComponent();
        // The state filter is built here because it needs no data. The seat filter waits for
        // Loaded, because it reads the client list.
        fillStateFilter();
        Loaded += onLoaded;
        Unloaded += onUnloaded;
    }

    /// <summary>
    /// The first entry carries a null value. getSeatFilter returns it unchanged, and buildFilter
    /// receives null to mean every seat. The other seats are sorted by label.
    /// </summary>
    private void fillSeatFilter()
    {
        List<ClientLocal> seats = Prirafen.getClients();
        seats.Sort(ClientLocal.compareByLabel);

        List<NamedFilterItem> items = new List<NamedFilterItem>()
        {
            new NamedFilterItem { name = L.i["Common_AllSeats"], value = null },
        };
        foreach (ClientLocal c in seats)
        {
            items.Add(new NamedFilterItem
            {
                name = Session.buildSeatLabel(c.number, c.name),
                value = c._id,
            });
        }
        // Assigning ItemsSource and SelectedIndex raises SelectionChanged. Running them inside
        // withFilling keeps onFilterChanged from starting a query in the middle of the refill.
        withFilling(() =>
                    {
                        cmbSeat.ItemsSource = items;
                        cmbSeat.SelectedIndex = 0;
                    });
    }

    private void fillStateFilter()
    {
        withFilling(() =>
                    {
                        cmbState.ItemsSource = new List<NamedFilterItem>()
                        {
                            new NamedFilterItem { name = L.i["Common_All"], states = new int[] { 0 } },
                            new NamedFilterItem { name = L.i["HwChange_StateOpen"], states = new int[] { 1 } },
                            new NamedFilterItem { name = L.i["HwChange_Confirmed"], states = new int[] { 2 } },
                        };
                        cmbState.SelectedIndex = 0;
                    });
    }

    /// <summary>
    /// Saves and restores the previous flag value instead of clearing it. A nested call, such as
    /// applyLanguage calling fillSeatFilter, therefore leaves the flag true until the outer call
    /// ends, and the finally restores it even if the action throws.
    /// </summary>
    private void withFilling(Action action)
    {
        bool old = _isFillingFilter;
        _isFillingFilter = true;
        try
        {
            action();
        }
        finally
        {
            _isFillingFilter = old;
        }
    }

    private async void onFilterChanged(object sender, SelectionChangedEventArgs e)
    {
        // Changes before Loaded are skipped because onLoaded performs the first load itself.
        if (_isFillingFilter || !IsLoaded)
        {
            return;
        }
        await loadAsync(true, true);
    }

    private HardwareChangeFilter getStateFilter()
    {
        // Casts the single state value to the enum. For example, the open entry holds {1} and
        // yields (HardwareChangeFilter)1. No selection, or an array of any other length, falls
        // back to All.
        return (cmbState.SelectedItem as NamedFilterItem)?.states is int[] s && s.Length == 1
            ? (HardwareChangeFilter)s[0]
            : HardwareChangeFilter.All;
    }

    private string getSeatFilter()
    {
        return (cmbSeat.SelectedItem as NamedFilterItem)?.value;
    }

    private async void onSearchClick(object sender, RoutedEventArgs e)
    {
        await loadAsync(true, true);
    }

    private async void onLoaded(object sender, RoutedEventArgs e)
    {
        // Seats are filled only on the first load. The cache subscription is added on every load
        // and removed in onUnloaded, so the handler stays attached only while the panel is loaded.
        if (cmbSeat.ItemsSource == null)
        {
            fillSeatFilter();
        }
        HardwareChangeCache.changed += onCacheChanged;
        await loadAsync(true, false, true);
    }

    private void onUnloaded(object sender, RoutedEventArgs e)
    {
        HardwareChangeCache.changed -= onCacheChanged;
    }

    // 캐시가 바뀌면 첫 페이지를 보고 있을 때만 조용히 다시 읽는다.
    private void onCacheChanged()
    {
        // The cache event may be raised off the UI thread, so the check and the reload run through
        // the Dispatcher. The returned task is discarded, and the reload is silent so it shows no
        // busy window or alert.
        Dispatcher.BeginInvoke((Action)(() =>
                                        {
                                            if (_page != 0 || _isResolving)
                                            {
                                                return;
                                            }
                                            _ = loadAsync(false, false, true, true);
                                        }));
    }

    /// <summary>목록을 다시 읽어 화면에 바인딩한다</summary>
    /// <param name="silent">true면 로딩 창 없이 조회한다(자동 갱신용)</param>
    /// <param name="keepScroll">true면 맨 위로 올리지 않는다(자동 갱신용)</param>
    private async Task loadAsync(bool resetPage, bool alertOnError = false, bool silent = false, bool keepScroll = false)
    {
        if (!Global.isDbReady)
        {
            // fail puts the message key into the empty label, so the panel states the reason
            // instead of showing a blank list.
            fail("Common_DbNotReadyShort", alertOnError);
            return;
        }
        if (resetPage)
        {
            _page = 0;
        }
        // The filter is built from the combo selections at call time, so it reflects the newest
        // filter choices.
        FilterDefinition<HardwareChange> filter = HardwareChange.buildFilter(getSeatFilter(), getStateFilter());
        // Results go into locals and are copied into the fields only after the fetch succeeds. If
        // a step throws, fail replaces the list rather than leaving half-updated fields.
        List<HardwareChange> list = new List<HardwareChange>();
        Dictionary<string, string> names = new Dictionary<string, string>();
        try
        {
            // The count comes first, then the page, with skip = _page * _pageSize. For example,
            // page 2 with size 25 skips 50 documents. `_totalCount` is written directly, so if a
            // later step throws, fail sets it back to 0.
            async Task fetchAsync()
            {
                _totalCount = (int)await HardwareChange.count(filter);
                list = await HardwareChange.getList(filter, HardwareChange.S.Descending(i => i.detectedAt), null,
                                                    _page * _pageSize, _pageSize);
                // 같은 이용자가 연달아 걸리는 경우가 많아서 묶어서 한 번에 조회한다.
                List <string> ids = list.Select(i => i._lastAccountId).Where(i => !string.IsNullOrEmpty(i)).Distinct().ToList();
                // When no row has an account id, the name lookup is skipped and `names` stays
                // empty.
                if (ids.Count == 0)
                {
                    return;
                }
                List<ClientAccount> users = await ClientAccount.getListByIds(ids);
                foreach (ClientAccount u in users)
                {
                    if (!string.IsNullOrEmpty(u._id))
                    {
                        names[u._id] = u.getDisplayName();
                    }
                }
            }
            if (silent)
            {
                await fetchAsync();
            }
            else
            {
                // When not silent, the fetch runs under the busy window owned by this panel's
                // window.
                await Busy.runAsync(Window.GetWindow(this), L.i["HwChange_BusyLoading"], fetchAsync);
            }
        }
        catch (Exception ex)
        {
            wLogger.log(ex, "[Hardware] Failed to load hardware changes.");
            fail("HwChange_LoadFailed", alertOnError);
            return;
        }
        // `_names` must be assigned before toItem runs, because toItem reads it through
        // getLastUserText.
        _names = names;
        _items = list.Select(toItem).ToList();
        // A successful load restores the normal empty message, which a previous fail may have
        // replaced.
        _emptyKey = "HwChange_Empty";
        renderPage(keepScroll);
    }

    /// <summary>
    /// Clears the list and count and shows the message key in the empty label. The alert is shown
    /// only when `alert` is true, as it is for user-triggered searches.
    /// </summary>
    private void fail(string messageKey, bool alert)
    {
        _items = new List<HardwareChangeItem>();
        _totalCount = 0;
        _emptyKey = messageKey;
        renderPage();
        if (alert)
        {
            Alert.info(Window.GetWindow(this), L.i[messageKey], L.i["HwChange_Title"]);
        }
    }

    private HardwareChangeItem toItem(HardwareChange c)
    {
        // confirmedByText reads confirmedAt.Value only when the document is confirmed. If the
        // confirmer id is missing, it shows the Unknown text; the time is local and formatted
        // MM-dd HH:mm.
        bool isConfirmed = c.isConfirmed();
        return new HardwareChangeItem
               {
                   source = c,
                   detectedText = formatTime(c.detectedAt),
                   seatText = c.getSeatLabel(),
                   lines = buildLines(c, isConfirmed),
                   lastUserText = getLastUserText(c, _names),
                   lastEndText = getLastEndText(c),
                   isConfirmed = isConfirmed,
                   confirmedByText = isConfirmed
                                         ? $"{c._confirmedBy ?? L.i["Common_Unknown"]} · {c.confirmedAt.Value.ToLocalTime().ToString("MM-dd HH:mm", CultureInfo.InvariantCulture)}"
                                         : "",
               };
    }

    // entries가 없는 문서는 빈 칸 대신 한 줄짜리로 보여준다.
    private static List<HardwareChangeLine> buildLines(HardwareChange c, bool isConfirmed)
    {
        List<HardwareDiffEntry> entries = c.getEntries();
        if (entries.Count == 0)
        {
            return new List<HardwareChangeLine> { new HardwareChangeLine { text = L.i["HwChange_NoDetail"], isConfirmed = isConfirmed } };
        }
        // Each diff entry becomes one line, and entries of kind Removed are flagged with
        // isRemoved.
        return entries.Select(e => new HardwareChangeLine
                                  {
                                      text = HardwareDiff.formatLine(e),
                                      kindText = HardwareDiff.getKindName(e.kind),
                                      isRemoved = e.kind == HardwareChangeKind.Removed,
                                      isConfirmed = isConfirmed,
                                  }).ToList();
    }

    // 마지막 세션이 없으면 "-", 잠금 해제면 전용 단어, 직원 세션이면 직원 ID, 아니면 이용자 이름.
    public static string getLastUserText(HardwareChange c, IReadOnlyDictionary<string, string> names)
    {
        if (string.IsNullOrEmpty(c._lastSessionId))
        {
            return "-";
        }
        if (c.lastIsUnlock)
        {
            return L.i["Seat_UnlockTileName"];
        }
        if (!string.IsNullOrEmpty(c._lastStaffId))
        {
            return c._lastStaffId;
        }
        // An account whose id was not returned by the batch lookup falls through to the Unknown
        // text.
        if (!string.IsNullOrEmpty(c._lastAccountId) && names.TryGetValue(c._lastAccountId, out string name))
        {
            return name;
        }
        return L.i["Common_Unknown"];
    }

    // 종료 시각이 아직 없으면 아직 쓰는 중으로 본다.
    public static string getLastEndText(HardwareChange c)
    {
        if (string.IsNullOrEmpty(c._lastSessionId))
        {
            return "-";
        }
        return c.lastClosedAtUtc != null
                   ? formatTime(c.lastClosedAtUtc.Value)
                   : L.i["HwChange_InUse"];
    }

    // UTC → 로컬 yyyy-MM-dd HH:mm 표시형
    public static string formatTime(DateTime utc)
    {
        // SpecifyKind makes the value count as UTC even if it is tagged Local, since ToLocalTime
        // leaves Local values unchanged. The invariant culture keeps the digits and separators the
        // same in every UI language.
        DateTime localTime = DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime();
        return localTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
    }

    // 한 줄짜리 TextBlock은 셀보다 길면 잘린다. 잘렸을 때만 툴팁을 붙인다.
    private void onTextToolTipOpening(object sender, ToolTipEventArgs e)
    {
        Lanrenor.TextTrim.onToolTipOpening(sender, e);
    }

    private async void onConfirmClick(object sender, RoutedEventArgs e)
    {
        // The row item travels in the button's Tag. Clicks without a HardwareChangeItem Tag are
        // ignored.
        if (!(sender is Button { Tag: HardwareChangeItem item }))
        {
            return;
        }
        Window window = Window.GetWindow(this);
        if (window == null || _isResolving)
        {
            return;
        }
        // The flag stays set for the whole modal dialog so onCacheChanged skips reloads meanwhile.
        // The finally clears it even if the dialog throws.
        _isResolving = true;
        try
        {
            new HardwareChangeWindow(item) { Owner = window }.ShowDialog();
        }
        finally
        {
            _isResolving = false;
        }
        // Reloads the current page silently without scrolling, so the confirmed row updates in
        // place.
        await loadAsync(false, false, true, true);
    }

    // 권한은 이 진입점에서 확인한다.
    private async void onConfirmAllClick(object sender, RoutedEventArgs e)
    {
        // Returns silently when the permission is missing.
        if (!Permission.has("seat.hardwareConfirm"))
        {
            return;
        }
        Window owner = Window.GetWindow(this);
        if (owner == null || _isResolving)
        {
            return;
        }
        if (!Global.isDbReady)
        {
            Alert.info(owner, L.i["Common_DbNotReady"], L.i["HwChange_Title"]);
            return;
        }
        string title = L.i["HwChange_ConfirmAll"];
        // The seat is captured once and used for both the count and the update. Null means all
        // seats, and the state combo is ignored because only open changes are counted and
        // confirmed.
        string clientId = getSeatFilter();
        _isResolving = true;
        try
        {
            long count;
            try
            {
                count = await HardwareChange.count(HardwareChange.buildFilter(clientId, HardwareChangeFilter.Open));
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[Hardware] Failed to count unconfirmed hardware changes.");
                Alert.info(owner, L.i["HwChange_LoadFailed"], title);
                return;
            }
            if (count == 0)
            {
                Alert.info(owner, L.i["HwChange_NothingToConfirm"], title);
                return;
            }
            NamedFilterItem seatItem = cmbSeat.SelectedItem as NamedFilterItem;
            // The prompt names the seat only when one is chosen, and both forms include the open
            // count.
            string ask = clientId == null
                             ? L.i.f("HwChange_ConfirmAllAskFormat", count)
                             : L.i.f("HwChange_ConfirmSeatAskFormat", seatItem?.name ?? "", count);
            if (!Alert.confirm(owner, ask, title))
            {
                return;
            }
            // The staff id may be null when no account is signed in. It is passed through as is.
            string staffId = Global.currentAccount?._id;
            try
            {
                long updated = await Busy.runAsync(owner, L.i["HwChange_BusyConfirming"],
                                                   () => HardwareChange.confirmAllAsync(clientId, staffId, DateTime.UtcNow));
                wLogger.log($"[Hardware] Confirmed hardware changes. (count={updated}, clientId={clientId ?? "all"}, by={staffId})");
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[Hardware] Failed to confirm hardware changes.");
                Alert.info(owner, L.i["HwChange_ConfirmFailed"], title);
            }
            // The cache is reloaded even after a failed confirm so its open count matches the
            // database. A failure here is only logged.
            try
            {
                await HardwareChangeCache.reloadAsync();
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[Hardware] Failed to reload unconfirmed hardware changes.");
            }
        }
        finally
        {
            _isResolving = false;
        }
        // Runs after the finally has cleared `_isResolving`, so the panel is free again before the
        // list refreshes.
        await loadAsync(false, false, true, true);
    }

    // 목록·페이지 표시 갱신. keepScroll=true면 올리지 않는다(자동 갱신용)
    private void renderPage(bool keepScroll = false)
    {
        listItems.ItemsSource = _items;
        if (!keepScroll)
        {
            scrollList.ScrollToTop();
        }

        int pageCount = Pager.getPageCount(_totalCount, _pageSize);
        int skip = _page * _pageSize;
        // The open total comes from the cache and is not narrowed by the panel's filters, so it
        // can differ from `_totalCount`.
        int openTotal = HardwareChangeCache.count;
        lblCount.Text = openTotal > 0
                            ? L.i.f("HwChange_CountWithOpenFormat", _totalCount, openTotal)
                            : L.i.f("Common_TotalCountFormat", _totalCount);
        lblEmpty.Text = L.i[_emptyKey];
        lblEmpty.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // For example, 60 results on page 2 with size 25 give skip 50 and show "51 - 60 / 60". An
        // empty result shows "0 / 0".
        lblPageInfo.Text = _totalCount == 0 ? "0 / 0" : $"{skip + 1} - {Math.Min(skip + _pageSize, _totalCount)} / {_totalCount}";
        btnFirst.IsEnabled = btnPrev.IsEnabled = _page > 0;
        // Next and Last are disabled once `_page` reaches pageCount - 1.
        btnNext.IsEnabled = btnLast.IsEnabled = _page < pageCount - 1;
        listPages.ItemsSource = Pager.build(_page, pageCount, 9);
    }

    private async void onPageSizeClick(object sender, RoutedEventArgs e)
    {
        if (!(sender is Button b))
        {
            return;
        }
        // The new size is parsed from the button's caption, so a non-numeric caption makes the
        // click do nothing.
        if (!int.TryParse(b.Content?.ToString(), out int size))
        {
            return;
        }
        _pageSize = size;
        // Only the clicked button keeps the "Selected" tag, which marks the active size.
        btnSize25.Tag = b == btnSize25 ? "Selected" : null;
        btnSize50.Tag = b == btnSize50 ? "Selected" : null;
        btnSize100.Tag = b == btnSize100 ? "Selected" : null;
        // Returns to page 0, because the old page index may not exist at the new size.
        await loadAsync(true);
    }

    private async void onPageClick(object sender, RoutedEventArgs e)
    {
        // The page button carries its page index in Tag, and buttons without an int Tag are
        // ignored.
        if (!(sender is Button { Tag: int p }))
        {
            return;
        }
        _page = p;
        await loadAsync(false);
    }

    private async void onFirstPageClick(object sender, RoutedEventArgs e)
    {
        if (_page <= 0)
        {
            return;
        }
        _page = 0;
        await loadAsync(false);
    }

    private async void onPrevPageClick(object sender, RoutedEventArgs e)
    {
        if (_page <= 0)
        {
            return;
        }
        _page--;
        await loadAsync(false);
    }

    private async void onNextPageClick(object sender, RoutedEventArgs e)
    {
        // Checks against the page count from the last load, so the click does nothing on the last
        // page.
        if (_page >= Pager.getPageCount(_totalCount, _pageSize) - 1)
        {
            return;
        }
        _page++;
        await loadAsync(false);
    }

    private async void onLastPageClick(object sender, RoutedEventArgs e)
    {
        int last = Pager.getPageCount(_totalCount, _pageSize) - 1;
        if (last <= _page)
        {
            return;
        }
        _page = last;
        await loadAsync(false);
    }

    // 언어는 표시만 바뀐다. 목록은 원본에서 다시 만든다.
    public void applyLanguage()
    {
        // Both combos are refilled inside one withFilling, so restoring the previous selections by
        // position does not start a query.
        withFilling(() =>
                    {
                        int seat = cmbSeat.SelectedIndex;
                        fillSeatFilter();
                        if (seat >= 0)
                        {
                            cmbSeat.SelectedIndex = seat;
                        }
                        int state = cmbState.SelectedIndex;
                        fillStateFilter();
                        if (state >= 0)
                        {
                            cmbState.SelectedIndex = state;
                        }
                    });
        // Rebuilds the rows from the stored documents and the current `_names`, with no database
        // query.
        _items = _items.Select(i => toItem(i.source)).ToList();
        renderPage(keepScroll: true);
    }
}
