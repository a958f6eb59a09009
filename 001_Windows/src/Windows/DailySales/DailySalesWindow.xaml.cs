/*
 * Shows one day's sales for the chosen staff filter. Every way of moving the date (arrow buttons,
 * today button, date picker, refresh) first normalizes it through applyDate and then reloads
 * through loadAsync. loadAsync fetches the ledger summary and the product ranking together under a
 * busy overlay and then draws both. When the database is not ready or a query throws, renderEmpty
 * is shown instead. The last rows or failure key are kept so applyLanguage can redraw text without
 * querying again, and two guard flags stop code-driven control updates from starting extra loads.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using BelvoVex.Controls;
using BelvoVex.Models;
using BelvoVex.Utils;
using Lanrenor;
using norveRio;

namespace BelvoVex.Windows
{
  /// <summary>
  /// 일별 매출 윈도우.
  /// 선택한 날짜, 담당자의 매출을 한눈에(PC요금·프로덕트 합계, 결제 수단별 금액·건수,
	/// 거스름돈 합계, 상품 판매 순위).
	/// 이전 영업일은 ← 버튼으로, 다음 날은 → 버튼으로 갈 수 있다(오늘 이후로는 가지 못한다).
  /// </summary>
  public partial class DailySalesWindow : Window, ILocalizable
  {
    /// <summary>
    /// Message key of the last failure; empty means no failure is showing, and while it is set,
    /// applyLanguage redraws the message instead of figures.
    /// </summary>
    private string _failKey = "";
    /// <summary>
    /// Last drawn summary rows, kept so a language change can relabel them without a query; null
    /// before the first load and after a failure.
    /// </summary>
    private List<LedgerSummary>? _rows;
    private DateTime _date = DateTime.Today;
    /// <summary>
    /// True while applyDate writes the picker, so onDateChanged ignores that change instead of
    /// loading a second time.
    /// </summary>
    private bool _isApplyingDate;
    /// <summary>
    /// True while the staff combo is filled or relabelled, so onStaffChanged does not start a load.
    /// </summary>
    private bool _isFillingStaff;

    public DailySalesWindow ()
    {
      InitializeComponent ();
      // Stops the calendar from offering days after today; refresh moves this bound forward once
      // midnight has passed.
      datePicker.DisplayDateEnd = DateTime.Today;
      Loaded += onLoaded;
    }

    public void applyLanguage ()
    {
      // Runs first so the date label is rebuilt in the new language even when there is nothing
      // else to redraw.
      applyDate (_date);
      _isFillingStaff = true;
      try { StaffFilter.relabel (cmbStaff); }
      finally { _isFillingStaff = false; }
      if (_failKey.Length > 0)
      {
        renderEmpty (_failKey);
        return;
      }
      if (_rows == null) return;
      renderSummary (_rows);
      ranks.applyLanguage ();
    }

    private async void onLoaded (object sender, RoutedEventArgs e)
    {
      applyDate (DateTime.Today);
      var (items, _) = await StaffFilter.loadAsync ("Sales");
      _isFillingStaff = true;
      try { StaffFilter.fill (cmbStaff, items); }
      finally { _isFillingStaff = false; }
      await loadAsync ();
    }

    private void applyDate (DateTime date)
    {
      // Clamps future dates: pressing → while today is shown would give tomorrow, which becomes
      // today again.
      if (date.Date > DateTime.Today) date = DateTime.Today;
      _date = date.Date;
      _isApplyingDate = true;
      try { datePicker.SelectedDate = _date; }
      finally { _isApplyingDate = false; }
			// 오늘 이후로는 → 버튼으로 가지 못하게 막는다(달력도 DisplayDateEnd=오늘로 잠겨 있다).
			var isCurrent = _date == DateTime.Today;
			btnNextDay.IsEnabled = !isCurrent;
			// This tag is how refresh later tells that today was pinned.
			btnToday.Tag = isCurrent ? "Selected" : null;
			// 오늘은 아직 끝나지 않았으니 "지금"이라고 적어 둔다.
      lblDate.Text = L.i.f ("Revenue_DateWithDayFormat", _date.Year, _date.Month, _date.Day,
			  ComboText.getWeekdayName ((int)_date.DayOfWeek))
			  + L.i.f ("Revenue_TimeRangeFormat", L.i[isCurrent ? "Revenue_TimeNow" : "Revenue_TimeEndOfDay"]);
    }

    private async void onPrevDayClick (object sender, RoutedEventArgs e)
    {
      applyDate (_date.AddDays (-1));
      await loadAsync ();
    }

    private async void onNextDayClick (object sender, RoutedEventArgs e)
    {
      applyDate (_date.AddDays (1));
      await loadAsync ();
    }

    private async void onTodayClick (object sender, RoutedEventArgs e)
    {
      applyDate (DateTime.Today);
      await loadAsync ();
    }

    private async void onDateChanged (object sender, SelectionChangedEventArgs e)
    {
      if (_isApplyingDate) return;
      // A cleared picker (null) falls back to today.
      applyDate (datePicker.SelectedDate ?? DateTime.Today);
      await loadAsync ();
    }

    private async void onRefreshClick (object sender, RoutedEventArgs e)
    {
      await loadAsync ();
    }

    public async void refresh ()
    {
      if (!IsLoaded) return;
      // "오늘" 고정은 오늘 날짜로 옮겨야 한다(그 사이 자정이 지났으면).
      var wasToday = Equals (btnToday.Tag, "Selected");
      datePicker.DisplayDateEnd = DateTime.Today;
      applyDate (wasToday ? DateTime.Today : _date);
      await loadAsync ();
    }

    private async void onStaffChanged (object sender, SelectionChangedEventArgs e)
    {
      if (_isFillingStaff) return;
      await loadAsync ();
    }

    private void onCloseClick (object sender, RoutedEventArgs e)
    {
      Close ();
    }

    private async Task loadAsync ()
    {
      if (!Global.isDbReady) { renderEmpty ("Common_DbNotReadyShort"); return; }

      // Copied before the await, so the query and the log line use the date and staff that were
      // current when this load started.
      var date = _date;
      var staffId = StaffFilter.getSelected (cmbStaff);
      try
      {
        await Busy.runAsync (this, L.i["DailySales_Busy"], async () =>
        {
          var filter = Ledger.buildFilter (null, date, date, Ledger.cashFlowTypes, staffId);
          var summaryTask = Ledger.getSummary (filter);
          var ranksTask = SalesRanking.getAsync (date, date, null, staffId);
          // The two queries run at the same time; if either throws, WhenAll rethrows and the catch
          // shows the failure instead.
          await Task.WhenAll (summaryTask, ranksTask);
          // Cleared only after both queries succeed, so a failed load keeps its error state.
          _failKey = "";
          renderSummary (summaryTask.Result);
          ranks.render (ranksTask.Result, null);
        });
      }
      catch (Exception ex)
      {
        wLogger.log (ex, $"[Sales] Failed to load the daily sales. (date={date:yyyy-MM-dd} staff={staffId ?? "all"})");
        renderEmpty ("Revenue_LoadFailed");
      }
    }

		// ── 그림 ───────────────────────────────────────────────────────────

    private void renderSummary (List<LedgerSummary> rows)
    {
      // Stored first so applyLanguage can redraw these same rows later.
      _rows = rows;

      var totals = Revenue.fold (rows);
      lblPcValue.Text = $"{Money.format (totals.pc)} ₫";
      lblProductValue.Text = $"{Money.format (totals.product)} ₫";

      var tiles = new List<SalesTile> ();
      // Adds one tile per method, in the order of Revenue.methodsInOrder.
      foreach (PayMethod method in Revenue.methodsInOrder)
      {
        tiles.Add (new SalesTile
        {
          caption = PayMethods.getName ((int)method),
          valueText = $"{Money.format (totals.getAmount (method))} ₫",
          subText = L.i.f ("Revenue_CountFormat", count (totals.getCount (method))),
				});
      }
      // 거스름돈은 결제수단별이 아니라 합계라서 따로 붙인다(색을 달리해서).
      tiles.Add (new SalesTile
      {
        caption = L.i["Revenue_GivenBack"],
        valueText = $"{Money.format (totals.givenBack)} ₫",
        subText = L.i.f ("Revenue_GivenBackSubFormat", count (totals.givenBackCount)),
        background = "#FDF0EC",
        borderBrush = "#F0C9BC",
        captionForeground = "#B4593C",
        valueForeground = "#C0392B",
      });
      listMethods.ItemsSource = tiles;
    }

    /// <summary>건수는 세 자리마다 쉼표를(13,394건). 지역 설정과 무관하게 늘 같은 모양으로.</summary>
    private static string count (long value) => value.ToString ("N0",
      System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>목록을 치우고(로딩 실패를 0으로 보이지 않게) 한 줄로 표시한다.</summary>
    private void renderEmpty (string messageKey)
    {
      _failKey = messageKey;
      // With the rows cleared, applyLanguage shows the failure message instead of figures from an
      // earlier load.
      _rows = null;
      lblPcValue.Text = "-";
      lblProductValue.Text = "-";
      listMethods.ItemsSource = null;
      ranks.renderEmpty (messageKey);
    }
  }
}
