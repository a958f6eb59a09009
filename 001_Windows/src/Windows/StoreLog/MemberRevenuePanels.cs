/*
 * Three WPF tabs show store revenue for one member, visit totals for one member, and revenue for a
 * whole period. Each panel runs reloadAsync through a ReloadQueue, requested when the panel
 * becomes visible or refresh is called. The first reload does one-time setup: it initializes the
 * period picker and, in the member tabs, loads the member list. Later reloads call load, which
 * reads the picker, runs the queries inside Busy.runAsync and renders the summary, ranking and
 * trend views. A failed load is logged and the panel falls back to an empty view.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MongoDB.Driver;
using norveRio;

using BelvoVex.Controls;
using BelvoVex.Models;
using BelvoVex.Utils;

namespace BelvoVex.Windows.StoreLog;

/// <summary>
/// 회원 매출 탭 행 모델
/// </summary>
public class MemberSalesItem
{
	/// <summary>
	/// Every property is a finished display string built by MemberSalesPanel.toItem; the defaults
	/// apply only when a field is not set.
	/// </summary>
	public string dateText { get; init; } = "";
	public string typeName { get; init; } = "";
	public string noteText { get; init; } = "-";
	public string amountText { get; init; } = "";
	public string methodName { get; init; } = "-";
	// 매출 유형 색상
	public string typeBackground { get; init; } = "#E8F0FE";
	public string typeForeground { get; init; } = "#2563EB";
	// 금액 색상 (음수 금액은 빨간색)
	public string amountForeground { get; init; } = "#1C2B4A";
}

/// <summary>
/// 회원별 매출 탭
/// </summary>
public partial class MemberSalesPanel : UserControl
{
	/// <summary>
	/// Rows per page, used for skip, limit and the page range text; for example, page index 2 skips
	/// 20 rows.
	/// </summary>
	private const int _pageSize = 10;

	private readonly ReloadQueue _reload;
	/// <summary>
	/// Stays null until a member is picked, and load does nothing while it is null.
	/// </summary>
	private MemberLookupItem? _member;
	/// <summary>
	/// Set by the first reloadAsync so that later reloads go straight to load.
	/// </summary>
	private bool _isInitialized;
	/// <summary>
	/// Zero-based page index; it is reset to 0 when the period, member or staff changes, and load
	/// clamps it to the real page count.
	/// </summary>
	private int _page;
	private int _totalCount;
	private string _staffId;
	/// <summary>
	/// Rows of the current page, kept so applyLanguage can rebuild the display items with new type
	/// names.
	/// </summary>
	private List<Ledger> _ledgers = [];
	/// <summary>
	/// Cleared by renderEmpty so the total-count text is blank after a failure.
	/// </summary>
	private bool _hasCount;

	// 회원 선택 결과 줄과 빈 표시처럼 값에 따라 문구가 바뀌는 줄은 (key, arg, color)를 함께 보관해 언어 변경 시 같은 규칙으로 다시 그린다
	private string _memberLabelKey = "MemberSales_Hint";
	private string _memberLabelArg = "";
	private string _memberLabelColor = "#9DAEC4";
	/// <summary>
	/// Switches between the no-rows text and the load-failed text, so a language change redraws the
	/// right one.
	/// </summary>
	private string _emptyKey = "MemberSales_Empty";

	public MemberSalesPanel()
	{
		InitializeComponent();
		_reload = new ReloadQueue(this.reloadAsync);

		// A new period starts again from the first page.
		this.picker.changed += () =>
		{
			_page = 0;
			this.load();
		};

		this.memberPicker.selected += this.selectMember;

		// Queries run only while the tab is shown; refresh ignores calls while it is hidden, and
		// the next show reloads.
		this.IsVisibleChanged += (_, _) =>
		{
			if (this.IsVisible)
			{
				_reload.request();
			}
		};
	}

	public void refresh()
	{
		if (this.IsVisible)
		{
			_reload.request();
		}
	}

	/// <summary>
	/// The first call sets up the picker and member list but does not call load, because no member
	/// is selected yet.
	/// </summary>
	private async Task reloadAsync()
	{
		if (_isInitialized)
		{
			await this.load();
			return;
		}
		_isInitialized = true;

		await this.picker.initializeAsync();
		this.setMemberLabel("MemberSales_Hint", "", "#9DAEC4");

		// Without the database the member list is not loaded and the hint text stays.
		if (!Global.isDbReady)
		{
			return;
		}

		try
		{
			await this.memberPicker.loadAsync();
		}
		catch (Exception ex)
		{
			wLogger.log(ex, "[Sales] Failed to load the member list for the member revenue tab.");
			// The failure is shown in red on the member line, in place of the hint.
			this.setMemberLabel("MemberSales_MemberLoadFailed", "", "#C0392B");
		}
	}

	/// <summary>
	/// A null staff id means all staff, which the log prints as "all".
	/// </summary>
	public void setStaff(string? staffId)
	{
		_staffId = staffId;
		_page = 0;
		this.refresh();
	}

	public void applyLanguage()
	{
		this.picker.applyLanguage();
		this.summary.applyLanguage();
		this.ranks.applyLanguage();
		this.trend.applyLanguage();
		this.renderMemberLabel();
		this.renderCount();
		this.renderEmptyLabel();

		// 매출 유형 등 표시 문구가 언어마다 달라 표시 행도 다시 만든다
		this.listLedgers.ItemsSource = _ledgers.Select(toItem).ToList();
	}

	private void setMemberLabel(string key, string arg, string color)
	{
		_memberLabelKey = key;
		_memberLabelArg = arg;
		_memberLabelColor = color;
		this.renderMemberLabel();
	}

	private void renderMemberLabel()
	{
		// With no argument the key text is used as is; otherwise the argument, such as the
		// member's display name, is formatted into it.
		this.lblMember.Text = _memberLabelArg.Length == 0
			? L.i[_memberLabelKey]
			: L.i.f(_memberLabelKey, _memberLabelArg);
		this.lblMember.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(_memberLabelColor));
	}

	private void renderCount()
	{
		// The count uses invariant N0 grouping, so 1234 shows as "1,234".
		this.lblCount.Text = _hasCount ? L.i.f("Common_TotalCountFormat", _totalCount.ToString("N0", CultureInfo.InvariantCulture)) : "";
	}

	private void renderEmptyLabel()
	{
		this.lblEmpty.Text = L.i[_emptyKey];
	}

	private void selectMember(MemberLookupItem item)
	{
		_member = item;
		_page = 0;
		this.setMemberLabel("MemberSales_MemberFormat", item.displayName, "#2563EB");
		this.load();
	}

	private async void onPageClick(object sender, RoutedEventArgs _)
	{
		// The page number buttons carry their zero-based page index in Tag; any other sender is
		// ignored.
		if (sender is not Button btn || btn.Tag is not int page)
		{
			return;
		}
		_page = page;
		await this.load();
	}

	private async void onFirstPageClick(object sender, RoutedEventArgs _)
	{
		if (_page <= 0)
		{
			return;
		}
		_page = 0;
		await this.load();
	}

	private async void onPrevPageClick(object sender, RoutedEventArgs _)
	{
		// load clamps _page back into range, so a step past either end lands on the first or last
		// page.
		_page--;
		await this.load();
	}

	private async void onNextPageClick(object sender, RoutedEventArgs _)
	{
		_page++;
		await this.load();
	}

	private async void onLastPageClick(object sender, RoutedEventArgs _)
	{
		// The last index is one less than the page count, and the click does nothing if the
		// current page is already there or past it.
		var lastPage = Pager.getPageCount(_totalCount, _pageSize) - 1;
		if (lastPage <= _page)
		{
			return;
		}
		_page = lastPage;
		await this.load();
	}

	private async Task load()
	{
		if (_member == null)
		{
			return;
		}
		if (!Global.isDbReady)
		{
			this.renderEmpty();
			return;
		}

		this.panelResult.Visibility = Visibility.Visible;

		// Picker values and staff are read before the awaits, so every query in this load uses the
		// same inputs.
		var from = this.picker.fromDate;
		var to = this.picker.toDate;
		var mode = this.picker.mode;
		var loginIds = new[] { _member._id };
		var staffId = _staffId;

		try
		{
			await Busy.runAsync(Window.GetWindow(this), L.i["Revenue_BusyMember"], async () =>
			{
				// The member, date range, cash-flow types, staff and real payment methods make one
				// filter, shared by the count and the page query.
				var filter = Ledger.buildFilter(loginIds, from, to, Ledger.cashFlowTypes, staffId) & wCollectionBase2<Ledger>.F.In(i => i.method, Lanrenor.PayMethods.realMethods);
				var periodTask = Revenue.getPeriodAsync(from, to, mode, loginIds, staffId);
				var countTask = wCollectionBase2<Ledger>.count(filter, 0, 0);
				var ranksTask = SalesRanking.getAsync(from, to, _member._id, staffId);
				// The period totals, row count and ranking run in parallel; the page query waits
				// because the clamp needs the total.
				await Task.WhenAll(periodTask, countTask, ranksTask);

				_totalCount = (int)countTask.Result;
				var pageCount = Pager.getPageCount(_totalCount, _pageSize);
				// For example, page 5 with only 3 pages becomes page 2.
				_page = Math.Clamp(_page, 0, pageCount - 1);
				// Newest records first, skipping _page * 10 rows and taking 10.
				var ledgers = await wCollectionBase2<Ledger>.getList(filter, wCollectionBase2<Ledger>.S.Descending(i => i.recordDate), null, _page * _pageSize, _pageSize);

				var period = periodTask.Result;
				this.summary.render(period.totals, period.baseline, Revenue.getBaselineLabel(mode));
				this.ranks.render(ranksTask.Result, _member.loginId);

				this.trend.render(from, to, period.days, new RevenueBreakdownQuery(from, to, loginIds, staffId, period.asOfUtc));
				this.renderList(ledgers, pageCount);
			});
		}
		catch (Exception ex)
		{
			wLogger.log(ex, $"[Sales] Failed to load the member revenue. (loginId={_member.loginId} staff={staffId ?? "all"})");
			// A failure shows the load-failed state rather than the previous member's data.
			this.renderEmpty();
		}
	}

	private void renderList(
		List<Ledger> ledgers,
		int pageCount
	)
	{
		_ledgers = ledgers;
		this.listLedgers.ItemsSource = ledgers.Select(toItem).ToList();
		_hasCount = true;
		_emptyKey = "MemberSales_Empty";
		this.renderCount();
		this.renderEmptyLabel();
		this.lblEmpty.Visibility = ledgers.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

		var offset = _page * _pageSize;
		// For example, offset 20 with 25 rows shows "21 - 25 / 25"; with no rows it shows "0 / 0".
		this.lblPageInfo.Text = _totalCount == 0
			? "0 / 0"
			: $"{offset + 1} - {Math.Min(offset + _pageSize, _totalCount)} / {_totalCount}";
		this.btnFirst.IsEnabled = this.btnPrev.IsEnabled = _page > 0;
		this.btnNext.IsEnabled = this.btnLast.IsEnabled = _page < pageCount - 1;
		// Page number buttons around the current page; 9 is passed to Pager.build.
		this.listPages.ItemsSource = Pager.build(_page, pageCount, 9);
	}

	private static MemberSalesItem toItem(Ledger ledger)
	{
		// The shown amount adds both deltas; for example, amount 10000 with mainDelta -2000 and
		// bonusDelta 0 shows 8000.
		var displayAmount = ledger.amount + ledger.mainDelta + ledger.bonusDelta;
		// Return types take the red style first, then product types get grey, and everything else
		// keeps the blue default.
		var isReturn = Ledger.givenBackTypes.Contains(ledger.type);
		var isProduct = Ledger.productRevenueTypes.Contains(ledger.type);

		return new MemberSalesItem
		{
			dateText = ledger.recordDate > DateTime.MinValue ? ledger.recordDate.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : "-",
			typeName = Ledger.getTypeName(ledger.type),
			noteText = buildNote(ledger),
			amountText = Lanrenor.Money.format(displayAmount),
			methodName = Lanrenor.PayMethods.getName(ledger.method),
			typeBackground = isReturn ? "#FDF0EC" : isProduct ? "#EEF3F8" : "#E8F0FE",
			typeForeground = isReturn ? "#C0392B" : isProduct ? "#5A6B82" : "#2563EB",
			amountForeground = displayAmount < 0 ? "#C0392B" : "#1C2B4A",
		};
	}

	private static string buildNote(Ledger ledger)
	{
		var text = ledger.getNoteText();
		// An empty note shows "-" in the list.
		return text.Length == 0 ? "-" : text;
	}

	/// <summary>
	/// Used both when the database is not ready and when a load fails; every page button is
	/// disabled and the page list is cleared.
	/// </summary>
	private void renderEmpty()
	{
		this.panelResult.Visibility = Visibility.Visible;
		this.summary.renderEmpty();
		this.trend.clear();
		_ledgers = [];
		this.listLedgers.ItemsSource = null;
		_hasCount = false;
		_emptyKey = "Revenue_LoadFailed";
		this.ranks.renderEmpty(_emptyKey);
		this.renderCount();
		this.renderEmptyLabel();
		this.lblEmpty.Visibility = Visibility.Visible;
		this.lblPageInfo.Text = "0 / 0";
		this.listPages.ItemsSource = null;
		this.btnFirst.IsEnabled = this.btnPrev.IsEnabled = this.btnNext.IsEnabled = this.btnLast.IsEnabled = false;
	}
}

/// <summary>
/// 회원별 방문 탭
/// </summary>
public partial class MemberVisitPanel : UserControl
{
	private readonly ReloadQueue _reload;
	private MemberLookupItem? _member;
	private bool _isInitialized;

	// 회원 선택 결과 줄은 (key, arg, color)를 함께 보관해 언어 변경 시 같은 규칙으로 다시 그린다
	private string _memberLabelKey = "Visit_MemberHint";
	private string _memberLabelArg = "";
	private string _memberLabelColor = "#9DAEC4";

	public MemberVisitPanel()
	{
		InitializeComponent();
		_reload = new ReloadQueue(this.reloadAsync);

		// The picker asks Session.getFirstStartedDate for its earliest date.
		this.picker.firstDateSource = Session.getFirstStartedDate;
		// There is no paging here, so a new period simply reloads.
		this.picker.changed += () => this.load();

		this.memberPicker.selected += this.selectMember;

		this.IsVisibleChanged += (_, _) =>
		{
			if (this.IsVisible)
			{
				_reload.request();
			}
		};
	}

	public void refresh()
	{
		if (this.IsVisible)
		{
			_reload.request();
		}
	}

	/// <summary>
	/// The same one-time setup as the sales tab: picker, hint, then the member list.
	/// </summary>
	private async Task reloadAsync()
	{
		if (_isInitialized)
		{
			await this.load();
			return;
		}
		_isInitialized = true;

		await this.picker.initializeAsync();
		this.setMemberLabel("Visit_MemberHint", "", "#9DAEC4");

		if (!Global.isDbReady)
		{
			return;
		}

		try
		{
			await this.memberPicker.loadAsync();
		}
		catch (Exception ex)
		{
			wLogger.log(ex, "[Visit] Failed to load the member list for the member visit tab.");
			// This reuses the sales tab's member-list failure text.
			this.setMemberLabel("MemberSales_MemberLoadFailed", "", "#C0392B");
		}
	}

	/// <summary>
	/// Only the member line is redrawn from stored state, since this tab has no ledger list.
	/// </summary>
	public void applyLanguage()
	{
		this.picker.applyLanguage();
		this.summary.applyLanguage();
		this.renderMemberLabel();
	}

	private void setMemberLabel(string key, string arg, string color)
	{
		_memberLabelKey = key;
		_memberLabelArg = arg;
		_memberLabelColor = color;
		this.renderMemberLabel();
	}

	private void renderMemberLabel()
	{
		this.lblMember.Text = _memberLabelArg.Length == 0
			? L.i[_memberLabelKey]
			: L.i.f(_memberLabelKey, _memberLabelArg);
		this.lblMember.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(_memberLabelColor));
	}

	private void selectMember(MemberLookupItem item)
	{
		_member = item;
		this.setMemberLabel("MemberSales_MemberFormat", item.displayName, "#2563EB");
		this.load();
	}

	private async Task load()
	{
		if (_member == null)
		{
			return;
		}
		this.summary.Visibility = Visibility.Visible;

		// Without the database the summary shows a short notice instead of totals.
		if (!Global.isDbReady)
		{
			this.summary.renderEmpty("Common_DbNotReadyShort");
			return;
		}

		var from = this.picker.fromDate;
		var to = this.picker.toDate;
		// The member is captured so the query and any failure log refer to the member selected
		// when loading began.
		var member = _member;

		try
		{
			await Busy.runAsync(Window.GetWindow(this), L.i["Visit_BusyMember"], async () =>
			{
				// Visit totals for the one member over the picked range.
				var totals = await Visits.getAsync(from, to, member._id);
				this.summary.render(totals);
			});
		}
		catch (Exception ex)
		{
			wLogger.log(ex, $"[Visit] Failed to load the member visit statistics. (loginId={member.loginId} from={from:yyyy-MM-dd} to={to:yyyy-MM-dd})");
			this.summary.renderEmpty("Visit_LoadFailed");
		}
	}
}

/// <summary>
/// 기간 매출 탭
/// 회원 매출 화면과 같은 구성에서 회원 선택과 내역 목록이 빠진다
/// 기간 선택은 공용 PeriodPicker, 요약 숫자는 SalesSummaryView를 쓴다
/// </summary>
public partial class PeriodSalesPanel : UserControl
{
	private readonly ReloadQueue _reload;
	private bool _isInitialized;
	private string? _staffId;

	public PeriodSalesPanel()
	{
		InitializeComponent();
		_reload = new ReloadQueue(this.reloadAsync);

		this.picker.changed += () => this.load();

		this.IsVisibleChanged += (_, _) =>
		{
			if (this.IsVisible)
			{
				_reload.request();
			}
		};
	}

	public void refresh()
	{
		if (this.IsVisible)
		{
			_reload.request();
		}
	}

	public void setStaff(string? staffId)
	{
		_staffId = staffId;
		this.refresh();
	}

	/// <summary>
	/// Unlike the member tabs, the first call also loads, because no member has to be picked first.
	/// </summary>
	private async Task reloadAsync()
	{
		if (!_isInitialized)
		{
			_isInitialized = true;
			await this.picker.initializeAsync();
		}
		await this.load();
	}

	public void applyLanguage()
	{
		this.picker.applyLanguage();
		this.summary.applyLanguage();
		this.ranks.applyLanguage();
		this.trend.applyLanguage();
	}

	private async Task load()
	{
		if (!Global.isDbReady)
		{
			this.renderEmpty("Common_DbNotReadyShort");
			return;
		}

		var from = this.picker.fromDate;
		var to = this.picker.toDate;
		var mode = this.picker.mode;
		var staffId = _staffId;

		try
		{
			await Busy.runAsync(Window.GetWindow(this), L.i["Revenue_BusyPeriod"], async () =>
			{
				// Null login ids mean all members, using the same helpers as the member tab.
				var periodTask = Revenue.getPeriodAsync(from, to, mode, null, staffId);
				var ranksTask = SalesRanking.getAsync(from, to, null, staffId);
				await Task.WhenAll(periodTask, ranksTask);

				var period = periodTask.Result;
				this.summary.render(period.totals, period.baseline, Revenue.getBaselineLabel(mode));

				// No member login id is passed, so the ranking has no member to point out.
				this.ranks.render(ranksTask.Result, null);

				this.trend.render(from, to, period.days, new RevenueBreakdownQuery(from, to, null, staffId, period.asOfUtc));
			});
		}
		catch (Exception ex)
		{
			wLogger.log(ex, $"[Sales] Failed to load the period revenue. (from={from:yyyy-MM-dd} to={to:yyyy-MM-dd} staff={staffId ?? "all"})");
			this.renderEmpty("Revenue_LoadFailed");
		}
	}

	/// <summary>
	/// The message key decides the text on the ranking view: not-ready or load-failed.
	/// </summary>
	private void renderEmpty(string messageKey)
	{
		this.summary.renderEmpty();
		this.ranks.renderEmpty(messageKey);
		this.trend.clear();
	}
}
