/*
 * Loads and shows the store log's today revenue tab: a today-versus-yesterday summary plus a sales
 * ranking, optionally narrowed to one staff member. Becoming visible, refresh and setStaff queue a
 * reload only while visible, but the refresh button calls loadAsync directly. Each load reads
 * daily ledger totals and the ranking in parallel, then renders both views.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using BelvoVex.Models;
using BelvoVex.Utils;
using MongoDB.Driver;
using norveRio;

namespace BelvoVex.Windows.StoreLog {
  /// <summary>
  /// 매장 로그의 '오늘 매출' 서브 탭 — 통계(오늘 vs 어제) + Top 5.
  /// </summary>
  public partial class TodaySalesPanel : UserControl {
    /// <summary>
    /// Null means the whole store; loadAsync uses it as both the counter-account filter and the
    /// ranking's staff.
    /// </summary>
    private string?  _staffId;
    private readonly BelvoVex.Controls.ReloadQueue _reload;

    public TodaySalesPanel() {
      InitializeComponent();
      _reload = new BelvoVex.Controls.ReloadQueue(loadAsync);
      IsVisibleChanged += (_, _) => { if (IsVisible) _reload.request(); };
    }

    /// <summary>화면 표시·직원 변경 양쪽에서 새로고침.</summary>
    public void refresh() {
      if (IsVisible) _reload.request();
    }

    /// <summary>로그인 직원 지정 — null이면 매장 전체(관리자).</summary>
    public void setStaff(string? staffId) {
      _staffId = staffId;
      refresh();
    }

    private async void onRefreshClick(object sender, System.Windows.RoutedEventArgs e) {
      await loadAsync();
    }

    /// <summary>언어 변경 — 날짜 표시 + 하위 뷰 문구 즉시 반영(load 없이).</summary>
    public void applyLanguage() {
      renderDate();
      summary.applyLanguage();
      ranks.applyLanguage();
    }

    private void renderDate() {
      DateTime today = DateTime.Today;
      this.lblDate.Text =
        L.i.f("Revenue_DateWithDayFormat", today.Year, today.Month, today.Day,
              Lanrenor.ComboText.getWeekdayName((int) today.DayOfWeek)) +
        L.i.f("Revenue_TimeRangeFormat", L.i["Revenue_TimeNow"]);
    }

    private async Task loadAsync() {
      DateTime today     = DateTime.Today;
      DateTime yesterday = today.AddDays(-1);
      // Taken once before the awaits, so a setStaff call mid-load can't mix staff ids between the
      // filter, the ranking and the log line.
      string?  staffId   = this._staffId;

      // Drawn before the DB check, so the date label appears even when the load stops early.
      renderDate();

      if (!Global.isDbReady) {
        renderEmpty("Common_DbNotReadyShort");
        return;
      }

      try {
        await BelvoVex.Controls.Busy.runAsync(Window.GetWindow(this), L.i["Revenue_BusyToday"], async () => {
          // One query spans yesterday through today, while the ranking below covers today only.
          FilterDefinition<Ledger> filter =
            Ledger.buildFilter(null, yesterday, today, Ledger.cashFlowTypes,
                               _counterAccountId: staffId);

          // 집계는 날짜별(byDay)만 — 오늘/어제 합계는 거기서 날짜로 가른다.
          Task<List<LedgerDatedSummary>> rowsTask = Ledger.getSummaryByDay(filter);
          Task<SalesRanks>               ranksTask = SalesRanking.getAsync(today, today,
                                                                           (string) null, staffId);
          await Task.WhenAll(rowsTask, ranksTask);

          // Rows dated today fold into todayTotal and rows dated today.AddDays(-1) into
          // yesterdayTotal; rows with any other date are dropped.
          RevenueTotals todayTotal     = Revenue.fold(rowsTask.Result.Where(i => i.date == today));
          RevenueTotals yesterdayTotal = Revenue.fold(rowsTask.Result.Where(i => i.date == yesterday));

          summary.render(todayTotal, yesterdayTotal, "Revenue_VsYesterday");
          ranks.render(ranksTask.Result);
        });
      } catch (Exception e) {
        // On any failure, both views are cleared with a failure message rather than keeping stale
        // figures.
        wLogger.log(e, "[Sales] Failed to load today's revenue. (staff=" + (staffId ?? "all") + ")");
        renderEmpty("Revenue_LoadFailed");
      }
    }

    private void renderEmpty(string messageKey) {
      summary.renderEmpty();
      ranks.renderEmpty(messageKey);
    }
  }
}
