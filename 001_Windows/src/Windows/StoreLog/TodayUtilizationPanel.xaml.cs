/*
 * Loads and shows today's per-seat utilization in the store log, passing the totals from
 * Utilization.getAsync to the view. A reload is queued when the panel becomes visible or when
 * refresh runs while it is visible, and the refresh button loads directly.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using BelvoVex.Utils;
using norveRio;

namespace BelvoVex.Windows.StoreLog {
  /// <summary>
  /// 매장 로그의 'PC 사용률 > 오늘' 서브 탭 — 자리별 가동률 막대 + 총평/팁.
  /// </summary>
  public partial class TodayUtilizationPanel : UserControl {
    private readonly BelvoVex.Controls.ReloadQueue _reload;

    public TodayUtilizationPanel() {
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

    /// <summary>언어 변경 — 날짜·뷰 문구 반영.</summary>
    public void applyLanguage() {
      // The date is redrawn only after a load has set it, so a language change alone leaves the
      // label empty.
      if (this.lblDate.Text.Length > 0) renderDate();
      view.applyLanguage();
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

      // The date is drawn first, so it stays visible when the DB isn't ready.
      renderDate();

      if (!Global.isDbReady) {
        view.renderEmpty("Common_DbNotReadyShort");
        return;
      }

      try {
        await BelvoVex.Controls.Busy.runAsync(Window.GetWindow(this), L.i["Utilization_BusyToday"], async () => {
          // Start and end are both today, so only the current day is counted.
          UtilizationTotals totals = await Utilization.getAsync(today, today);
          view.render(totals, false);
        });
      } catch (Exception e) {
        // The date is logged in yyyy-MM-dd form, and the view then shows a failure message instead
        // of data.
        wLogger.log(e, $"[Utilization] Failed to load today's PC utilization. (date={today:yyyy-MM-dd})");
        view.renderEmpty("Utilization_LoadFailed");
      }
    }
  }
}
