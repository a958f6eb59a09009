using System; // DateTime
using System.Collections.Generic; // List
using System.Globalization; // CultureInfo
using System.Linq; // Any, Select, Max, Where
using System.Threading.Tasks; // Task
using System.Windows; // 윈도우·의존성 속성
using System.Windows.Controls; // UserControl, ComboBox, DatePicker
using System.Windows.Input; // Keyboard 이벤트
using BelvoVex.Controls; // ReloadQueue, Busy, Alert
using BelvoVex.Models; // SystemLog, SystemLogType, Permission
using BelvoVex.Utils; // SystemLogText, Pager, StaffFilter
using MongoDB.Driver; // FilterDefinition

using norveRio; // wLogger

namespace BelvoVex.Windows.StoreLog;

/// <summary>
/// 매장 서브 로그의 "시스템 로그" 페이지.
/// 조회 기간(날짜 선택 또는 월 선택)·로그 종류로 필터링하고 페이지네이션해서 보여 준다.
/// </summary>
public partial class SystemLogPanel : UserControl
{
    private const int _defaultPageSize = 25;

    /// <summary>날짜 범위 프리셋 버튼(강조 스타일 적용 대상).</summary>
    private readonly Button[] _presetButtons;

    /// <summary>현재 페이지(0부터).</summary>
    private int _page;

    /// <summary>한 페이지에 보여 줄 행 수.</summary>
    private int _pageSize = _defaultPageSize;

    /// <summary>조건에 맞는 전체 로그 수.</summary>
    private int _totalCount;

    /// <summary>프리셋/월 변경에 따른 날짜 채움 동안 자동 조회를 막기 위한 플래그.</summary>
    private bool _isApplyingPreset;

    /// <summary>
    /// 첫 조회(담당자·월 콤보 채움 포함)를 마쳤는지.
    /// 기록 보기 창을 열 때마다 매번 새로 채우지 않도록 한다.
    /// </summary>
    private bool _isLoadedOnce;

    /// <summary>첫 조회가 진행 중일 때 들어온 새로고침 요청을 모으는 합류 큐.</summary>
    private readonly ReloadQueue _reload;

    /// <summary>화면에 그려진 SystemLogItem 객체(페이지 크기만큼).</summary>
    private List<SystemLogItem> _items = new List<SystemLogItem>();

    /// <summary>현재 페이지의 SystemLog 원본(언어 전환 시 행을 다시 만들기 위해 보관).</summary>
    private List<SystemLog> _logs = new List<SystemLog>();

    /// <summary>현재 페이지 첫 행의 순번(전체 건수에서 앞 페이지 행 수를 뺀 값).</summary>
    private int _orderBase;

    /// <summary>월 선택지(오늘이 속한 월부터 과거 방향, 각 달의 1일).</summary>
    private List<DateTime> _monthChoices = new List<DateTime>();

    /// <summary>
    /// 타입 콤보에 채우는 중이면 true — 옵션을 비우는 순간 SelectionChanged가 발화해
    /// 액션 콤보를 도중에 다시 채우는 일을 막는다.
    /// </summary>
    private bool _isFillingType;

    /// <summary>
    /// 결과가 비었을 때 보여 줄 문구 L.i 키. 실패(SysLog_LoadFailed)와 빈 결과(SysLog_Empty)를 가른다.
    /// </summary>
    private string _emptyKey = "SysLog_Empty";

    /// <summary>담당 계정 ObjectId(16진) → 화면 표시명</summary>
    private Dictionary<string, string> _staffNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>시스템 로그 서브 화면을 초기화한다.</summary>
    public SystemLogPanel()
    {
        InitializeComponent();
        _presetButtons = new Button[] { btnPresetToday, btnPresetWeek, btnPresetMonth, btnPresetCustom };
        fillTypeFilter(); // 언어가 없는 기본 라벨로 먼저 채운다 — 창 첫 표시 전에도 선택이 잡혀 있게
        applyPreset(btnPresetToday);
        _reload = new ReloadQueue(reloadAsync);
        IsVisibleChanged += (_, _) => { if (IsVisible) _reload.request(); };
    }

    /// <summary>새로고침한다(다른 화면에서 들어온 변경을 다시 당겨 온다) — 로그 서브 창 ↻ 버튼이 부른다.</summary>
    public void refresh()
    {
        if (IsVisible) _reload.request();
    }

    /// <summary>
    /// 합류 큐가 정리하는 실제 갱신 본체. 첫 조회일 때만 담당자·월 콤보를 채우고,
    /// 이후 요청은 스크롤 위치를 유지한 채 현재 페이지를 다시 불러온다. 조회 기간·검색어는
    /// 건드리지 않아, 보던 범위·조건을 유지한 채 최신 데이터로 갱신된다.
    /// </summary>
    private async Task reloadAsync()
    {
        bool isFirst = !_isLoadedOnce;
        _isLoadedOnce = true;
        if (isFirst)
        {
            await fillStaffFilterAsync();
            await fillMonthChoicesAsync();
        }
        await loadAsync(isFirst, false, !isFirst);
    }

    /// <summary>현재 세션이 관리자인지(일반 직원은 Worker 로그를 보지 못하므로 타입 선택지에서도 제외한다).</summary>
    private static bool isAdmin => Permission.isCurrentAdmin;

    /// <summary>
    /// 로그 타입 필터에 포함할 타입을 반환한다.
    /// 일반 직원은 관리자 전용(Worker) 타입을 제외한다.
    /// </summary>
    private static int[] getVisibleTypes() =>
        Enum.GetValues<SystemLogType>()
            .Where(i => isAdmin || i != SystemLogType.Worker)
            .Select(i => (int)i)
            .ToArray();

    /// <summary>로그 타입 필터 콤보를 채운다. 첫 항목은 "전체".</summary>
    private void fillTypeFilter()
    {
        int[] types = getVisibleTypes();
        List<NamedFilterItem> items = new List<NamedFilterItem>
            { new NamedFilterItem { name = L.i["Common_All"], states = isAdmin ? null : types } };
        int prevIndex = cmbType.SelectedIndex; // 언어 변경 시 다시 채우면서 없어진 선택을 복원하기 위해 보존한다.
        _isFillingType = true;
        foreach (int i in types)
            items.Add(new NamedFilterItem { name = SystemLogText.getTypeName(i), states = new[] { i } });
        try
        {
            cmbType.ItemsSource = items;
            cmbType.SelectedIndex = prevIndex < 0 ? 0 : prevIndex;
        }
        finally
        {
            _isFillingType = false;
        }
        fillActionFilter(); // 타입이 "전체"가 아니면 그 타입의 액션 선택지를 채운다.
    }

    /// <summary>
    /// 선택된 타입의 액션만 담은 필터 콤보를 다시 채운다(타입이 "전체"면 비활성 — 전체 목록은 세부분류 없는 블록까지 나열해 의미가 없다).
    /// </summary>
    private void fillActionFilter()
    {
        int[] states = (cmbType.SelectedItem as NamedFilterItem)?.states;
        List<NamedFilterItem> items = new List<NamedFilterItem>
            { new NamedFilterItem { name = L.i["Common_All"], kinds = null } };
        int prevIndex = cmbAction.SelectedIndex; // 언어 변경·항목 삭제로 비워졌을 때 복원용으로 보존
        if (states != null && states.Length == 1)
        {
            foreach (SystemLogAction action in Enum.GetValues<SystemLogAction>())
            {
                if ((int)action / 100 != states[0]) continue; // 선택 타입의 액션만
                items.Add(new NamedFilterItem { name = SystemLogText.getActionName(action), kinds = new[] { (int)action } });
            }
        }
        cmbAction.ItemsSource = items;
        cmbAction.SelectedIndex = prevIndex > 0 && prevIndex < items.Count ? prevIndex : 0;
        cmbAction.IsEnabled = items.Count > 1; // "전체"뿐이면(타입=전체) 비활성
    }

    /// <summary>로그 타입 필터가 바뀌면 액션 콤보가 보여 줄 항목을 다시 계산한다.</summary>
    private void onTypeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (cmbAction == null || _isFillingType) return; // InitializeComponent·옵션 재생성 중 발화분은 건너뛴다

        cmbAction.SelectedIndex = -1; // 타입이 바뀌면 이전 타입의 액션 위치를 이어받지 않고 "전체"로 시작한다
        fillActionFilter();
    }

    /// <summary>담당자 필터 콤보를 채운다(서브 로그 화면 공용 헬퍼).</summary>
    private async Task fillStaffFilterAsync()
    {
        var (items, map) = await StaffFilter.loadAsync(nameof(SystemLog));
        _staffNames = map;
        StaffFilter.fill(cmbStaff, items);
    }

    /// <summary>
    /// 월 선택지를 채운다: 첫 로그가 있는 달(또는 이번 달)부터 오늘이 속한 달까지,
    /// 최신 → 과거로.
    /// </summary>
    private async Task fillMonthChoicesAsync()
    {
        DateTime now = DateTime.Today;
        DateTime first = now;
        if (Global.isDbReady)
        {
            try { first = await SystemLog.getFirstRecordDate() ?? now; }
            catch (Exception ex) { wLogger.log(ex, "[SystemLog] Failed to read the first record date."); }
        }
        if (first > now) first = now; // 잘못된(미래) 데이터 방어

        _monthChoices = new List<DateTime>();
        for (DateTime m = new DateTime(now.Year, now.Month, 1); m >= new DateTime(first.Year, first.Month, 1); m = m.AddMonths(-1))
            _monthChoices.Add(m);
        renderMonthChoices();
    }

    /// <summary>월 필터 콤보를 채우되 현재 선택 위치를 복원한다(언어 변경 대응).</summary>
    private void renderMonthChoices()
    {
        List<NamedFilterItem> items = new List<NamedFilterItem>
            { new NamedFilterItem { name = L.i["Period_MonthOnlyLabel"] } };
        foreach (DateTime m in _monthChoices)
            items.Add(new NamedFilterItem { name = L.i.f("Period_YearMonthFormat", m.Year, m.Month), value = $"{m:yyyy-MM}" });

        int prevIndex = cmbMonth.SelectedIndex;
        _isApplyingPreset = true;
        try
        {
            cmbMonth.ItemsSource = items;
            // 첫 조회 중(월 콤보 아직 채우는 중) 언어 변경이 들어오면 prevIndex는 -1 — 기본값 0(월 지정 없음). 보고 있던 기간(DatePicker)은 건드리지 않는다.
            cmbMonth.SelectedIndex = prevIndex > 0 && prevIndex < items.Count ? prevIndex : 0;
        }
        finally
        {
            _isApplyingPreset = false;
        }
    }

    /// <summary>언어 전환: 첫 조회가 끝나 내용을 실제로 채운 뒤에만 불린다. 날짜 프리셋/월 필터/로그 종류와 의미가 같은 필터 선택은 보존한다.</summary>
    public void applyLanguage()
    {
        fillTypeFilter();
        renderMonthChoices();
        StaffFilter.relabel(cmbStaff);
        _items = _logs.Select((log, index) => toItem(log, _orderBase - index)).ToList();
        listLogs.ItemsSource = _items;
        renderLabels();
    }

    /// <summary>날짜 범위 프리셋을 적용해 해당 범위를 날짜 선택기에 채우고, 월 선택을 풀고, 버튼 강조를 바꾼다.</summary>
    private void applyPreset(Button target)
    {
        DateTime now = DateTime.Now.Date;
        _isApplyingPreset = true;
        try
        {
            if (target == btnPresetToday)
            {
                dateFrom.SelectedDate = now;
                dateTo.SelectedDate = now;
            }
            else if (target == btnPresetWeek)
            {
                dateFrom.SelectedDate = now.AddDays(-6).Date;
                dateTo.SelectedDate = now;
            }
            else if (target == btnPresetMonth)
            {
                dateFrom.SelectedDate = now.AddMonths(-1).Date;
                dateTo.SelectedDate = now;
            }
            if (cmbMonth.Items.Count > 0)
                cmbMonth.SelectedIndex = 0;
        }
        finally
        {
            _isApplyingPreset = false;
        }

        foreach (Button button in _presetButtons)
            button.Tag = button == target ? "Selected" : null;
    }

    /// <summary>날짜 범위 프리셋 버튼(오늘/최근 1주일/최근 1개월/범위 지정) 클릭 시 동작 — 조건을 날짜 선택기에 채우고 바로 조회한다(범위 지정은 조회하지 않는다).</summary>
    private async void onDatePresetClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button) return;
        applyPreset(button);
        if (button != btnPresetCustom) await loadAsync(true);
    }

    /// <summary>
    /// 월 선택 시 그 달 1일~말일로 기간을 채우고 바로 조회한다.
    /// </summary>
    private async void onMonthChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isApplyingPreset) return;
        if (cmbMonth.SelectedItem is not NamedFilterItem month || string.IsNullOrEmpty(month.value)) return; // (월 미지정) 항목이면 기간을 채우지 않는다

        if (!DateTime.TryParse($"{month.value}-01", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime monthStart))
            return;

        _isApplyingPreset = true;
        try
        {
            dateFrom.SelectedDate = monthStart;
            dateTo.SelectedDate = monthStart.AddMonths(1).AddDays(-1);
        }
        finally
        {
            _isApplyingPreset = false;
        }
        foreach (Button button in _presetButtons) button.Tag = null;
        await loadAsync(true);
    }

    /// <summary>조회 기간이 직접 바뀌면 자동 조회하지 않고 "범위 지정"으로 하이라이트만 바꾼다.</summary>
    private void onDateChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isApplyingPreset) return;
        applyPreset(btnPresetCustom);
    }

    /// <summary>검색어 입력칸에서 Enter로 조회한다(조건 검색은 비용이 크므로 "조회" 버튼·Enter로만 실행한다).</summary>
    private async void onKeywordKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        await loadAsync(true, true);
    }

    /// <summary>"조회" 버튼 → 새 조건으로 첫 페이지부터 다시 불러온다.</summary>
    private async void onSearchClick(object sender, RoutedEventArgs e)
    {
        await loadAsync(true, true);
    }

    /// <summary>
    /// 조건에 맞는 시스템 로그와 검색 결과 총 수를 읽어 페이지네이션 · 결과를 보여 준다.
    /// 조회는 Busy 표시 안에서 하고, 끝나면 목록·페이지네이션을 그린다.
    /// </summary>
    private async Task loadAsync(bool resetPage, bool alertOnError = false, bool keepScroll = false)
    {
        _items = new List<SystemLogItem>(); // 조회 실패 시 이전 목록이 남지 않도록 비운다
        if (!Global.isDbReady) { fail("Common_DbNotReadyShort", alertOnError); return; }

        DateTime? from = dateFrom.SelectedDate;
        DateTime? to = dateTo.SelectedDate;
        if (from.HasValue && to.HasValue && from > to)
        {
            fail("Period_ErrorFromAfterTo", alertOnError);
            return;
        }

        if (resetPage) _page = 0;

        NamedFilterItem typeItem = cmbType.SelectedItem as NamedFilterItem;
        NamedFilterItem actionItem = cmbAction.SelectedItem as NamedFilterItem;
        FilterDefinition<SystemLog> filter = SystemLog.buildFilter(txtKeyword.Text, from, to, typeItem?.states, actionItem?.kinds, StaffFilter.getSelected(cmbStaff));
        try
        {
            await Busy.runAsync(Window.GetWindow(this), L.i["SysLog_Busy"], async () =>
            {
                _totalCount = (int)await wCollectionBase2<SystemLog>.count(filter);
                int pageCount = Pager.getPageCount(_totalCount, _pageSize);
                _page = Math.Clamp(_page, 0, pageCount - 1);
                _logs = await wCollectionBase2<SystemLog>.getList(filter,
                    wCollectionBase2<SystemLog>.S.Descending(i => i.recordDate).Descending(i => i._id),
                    null, _page * _pageSize, _pageSize);
                int offset = _page * _pageSize;
                _orderBase = _totalCount - offset;
                _items = _logs.Select((log, index) => toItem(log, _orderBase - index)).ToList();
                _emptyKey = "SysLog_Empty";
                if (_totalCount == 0) // 로그가 아예 없는지(실제 빔), 조건에 맞는 로그가 없는지(조건 미스)
                {
                    long hasAnyLogs = await wCollectionBase2<SystemLog>.count();
                    wLogger.log($"[SystemLog] Empty result. (total={hasAnyLogs}, from={from:yyyy-MM-dd}, to={to:yyyy-MM-dd})");
                }
            });
        }
        catch (Exception ex) { wLogger.log(ex, "[SystemLog] Failed to load the system log."); fail("SysLog_LoadFailed", alertOnError); return; }
        renderPage(keepScroll);
    }

    /// <summary>DB가 준비되지 않았거나 조회가 실패했을 때의 화면을 그린다(alert면 알림 창도 띄운다).</summary>
    private void fail(string messageKey, bool alert)
    {
        _totalCount = 0;
        _logs = new List<SystemLog>();
        _emptyKey = messageKey;
        renderPage();
        lblEmpty.Visibility = Visibility.Visible;

        if (alert) Alert.info(Window.GetWindow(this), L.i[messageKey], L.i["Log_NavSystemLog"]);
    }

    /// <summary>SystemLog 한 줄을 화면 행 모델로 변환한다 — 순번·날짜·구분·내용·담당자. 위험 액션은 내용을 붉은 글씨로, 담당자는 표시명(없으면 계정 ID, 계정이 없으면 "-")으로 보여 준다.</summary>
    private SystemLogItem toItem(SystemLog log, int order)
    {
        var (background, foreground) = SystemLogText.getTypeColors(log.type);
        // 담당 계정이 없으면 "-"로 표시해 담당자가 비었음을 분명히 한다.
        string staff = "-";
        if (!string.IsNullOrEmpty(log._counterAccountId))
            staff = _staffNames.GetValueOrDefault(log._counterAccountId, log._counterAccountId);
        return new SystemLogItem
        {
            orderText = order.ToString(),
            dateText = log.recordDate.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"),
            typeText = SystemLogText.getTypeName(log.type),
            typeBackground = background,
            typeForeground = foreground,
            contentText = SystemLogText.format(log),
            contentForeground = SystemLogText.isDanger(log.action) ? "#C0392B" : "#1C2B4A",
            staffText = staff
        };
    }

    /// <summary>현재 페이지 목록을 그리고 건수·페이지네이션을 갱신한다(keepScroll이면 본문 스크롤 위치를 유지한다).</summary>
    private void renderPage(bool keepScroll = false)
    {
        listLogs.ItemsSource = _items;
        if (!keepScroll) scrollLogs.ScrollToTop();

        int pageCount = Pager.getPageCount(_totalCount, _pageSize);
        int offset = _page * _pageSize;

        renderLabels();
        lblEmpty.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        lblPageInfo.Text = _totalCount == 0
            ? "0 / 0"
            : $"{offset + 1} - {Math.Min(offset + _pageSize, _totalCount)} / {_totalCount}";
        btnFirst.IsEnabled = btnPrev.IsEnabled = _page > 0;
        btnNext.IsEnabled = btnLast.IsEnabled = _page < pageCount - 1;

        listPages.ItemsSource = Pager.build(_page, pageCount, 9);
    }

    /// <summary>전체 건수·빈 결과 문구를 현재 언어로 다시 그린다(renderPage와 applyLanguage가 공유).</summary>
    private void renderLabels()
    {
        lblCount.Text = L.i.f("Common_TotalCountFormat", _totalCount.ToString("N0", CultureInfo.InvariantCulture));
        lblEmpty.Text = L.i[_emptyKey];
    }

    /// <summary>페이지 크기 버튼(25/50/100) 클릭 시 동작 — 한 번에 보여 줄 행 수를 바꾸고 첫 페이지부터 다시 조회한다.</summary>
    private async void onPageSizeClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || !int.TryParse(button.Content?.ToString(), out int size)) return;

        _pageSize = size;
        btnSize25.Tag = button == btnSize25 ? "Selected" : null;
        btnSize50.Tag = button == btnSize50 ? "Selected" : null;
        btnSize100.Tag = button == btnSize100 ? "Selected" : null;
        await loadAsync(true);
    }

    /// <summary>페이지 숫자 버튼 클릭 시 해당 페이지로 이동한다. 현재 페이지는 비활성화 상태다.</summary>
    private async void onPageClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: int page }) return;
        _page = page;
        await loadAsync(false);
    }

    /// <summary>처음 페이지(⏮) 버튼 클릭 시 첫 페이지로 이동한다.</summary>
    private async void onFirstPageClick(object sender, RoutedEventArgs e)
    {
        if (_page <= 0) return;
        _page = 0;
        await loadAsync(false);
    }

    /// <summary>이전 페이지(◀) 버튼 클릭 시 페이지를 하나 줄인다.</summary>
    private async void onPrevPageClick(object sender, RoutedEventArgs e)
    {
        if (_page <= 0) return;
        _page--;
        await loadAsync(false);
    }

    /// <summary>다음 페이지(▶) 버튼 클릭 시 페이지를 하나 늘린다.</summary>
    private async void onNextPageClick(object sender, RoutedEventArgs e)
    {
        if (_page >= Pager.getPageCount(_totalCount, _pageSize) - 1) return;
        _page++;
        await loadAsync(false);
    }

    /// <summary>끝 페이지(⏭) 버튼 클릭 시 마지막 페이지로 이동한다.</summary>
    private async void onLastPageClick(object sender, RoutedEventArgs e)
    {
        int last = Pager.getPageCount(_totalCount, _pageSize) - 1;
        if (last <= _page) return;
        _page = last;
        await loadAsync(false);
    }
}
