/*
 * Loads and shows today's member visit statistics in the store log, passing the totals from
 * Visits.getAsync(today, today) to the summary view. A reload is queued when the panel becomes
 * visible or when refresh runs while it is visible, and the refresh button skips the queue and
 * loads directly.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using BelvoVex.Utils;
using norveRio;

namespace BelvoVex.Windows.StoreLog {
  /// <summary>
  /// 매장 로그의 '오늘 방문' 서브 탭 — 오늘 회원 방문 통계.
  /// </summary>
  public partial class TodayVisitPanel : UserControl {
    private readonly BelvoVex.Controls.ReloadQueue _reload;

    public TodayVisitPanel() {
      InitializeComponent();
      _reload = new BelvoVex.Controls.ReloadQueue(loadAsync);
      IsVisibleChanged += (_, _) => { if (IsVisible) _reload.request(); };
    }

    /// <summary>화면 표시 시 갱신.</summary>
    public void refresh() {
      if (IsVisible) _reload.request();
    }

    private async void onRefreshClick(object sender, System.Windows.RoutedEventArgs e) {
      await loadAsync();
    }

    /// <summary>언어 변경 — 날짜·통계 뷰 문구 반영.</summary>
    public void applyLanguage() {
      // The date is redrawn only once a load has set it.
      if (this.lblDate.Text.Length > 0) renderDate();
      this.summary.applyLanguage();
    }

    private void renderDate() {
      DateTime today = DateTime.Today;
      this.lblDate.Text =
        L.i.f("Revenue_DateWithDayFormat", today.Year, today.Month, today.Day,
              Lanrenor.ComboText.getWeekdayName((int) today.DayOfWeek)) +
        L.i.f("Revenue_TimeRangeFormat", L.i["Revenue_TimeNow"]);
    }

    private async Task loadAsync() {
      DateTime today = DateTime.Today;

      // The date is shown first, so it stays visible when the load returns early.
      renderDate();

      // No query is attempted without a DB, and the summary shows the short not-ready message.
      if (!Global.isDbReady) {
        this.summary.renderEmpty("Common_DbNotReadyShort");
        return;
      }

      try {
        await BelvoVex.Controls.Busy.runAsync(Window.GetWindow(this), L.i["Visit_BusyToday"], async () => {
          VisitTotals totals = await Visits.getAsync(today, today);
          this.summary.render(totals);
        });
      } catch (Exception e) {
        wLogger.log(e, $"[Visit] Failed to load today's visit statistics. (date={today:yyyy-MM-dd})");
        this.summary.renderEmpty("Visit_LoadFailed");
      }
    }
  }
}
