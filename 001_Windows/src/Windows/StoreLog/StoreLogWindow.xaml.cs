using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BelvoVex.Models;
using BelvoVex.Utils;

// 통계 / 로그 창 — 좌측 탭(매출 · 방문 · 가동률 · 게임 · 회원활동 · 시스템) + 우측 패널
// ═══════════════════════════════════════════════════════════════════════════
namespace BelvoVex.Windows
{
    public partial class StoreLogWindow : Window, ILocalizable
    {
        // 탭 선택 관리
        private readonly ValueTuple<Button, UIElement>[] _tabMap;

        public StoreLogWindow(string _clientId = null)
        {
            InitializeComponent();

            // Each button is paired with the panel it shows. selectTab and the first-open fallback
            // both walk this order.
            _tabMap = new[]
            {
                (tabBtnSales, (UIElement)panelSales),
                (tabBtnVisit, panelVisit),
                (tabBtnUtilization, panelUtilization),
                (tabBtnGame, panelGame),
                (tabBtnClientLog, panelClientLog),
                (tabBtnSystemLog, panelSystemLog)
            };

            // 작업 영역보다 크지 않게 맞춘다
            Width = Math.Min(Width, SystemParameters.WorkArea.Width);
            Height = Math.Min(Height, SystemParameters.WorkArea.Height);

            // 권한 — 보고서·로그 권한별로 탭을 막는다. 게임 탭은 보고서 권한 중 하나라도 있으면 연다
            Permission.gate(tabBtnSales, "report.revenue");
            Permission.gate(tabBtnVisit, "report.visit");
            Permission.gate(tabBtnUtilization, "report.utilization");
            Permission.gate(tabBtnGame, Permission.hasAny(
                "report.revenue", "report.visit", "report.utilization"));
            Permission.gate(tabBtnClientLog, "log.client");
            Permission.gate(tabBtnSystemLog, "log.system");

            // 매출 탭이 막혀 있으면 볼 수 있는 첫 탭에서 연다
            if (!tabBtnSales.IsEnabled)
            {
                // The fallback follows _tabMap order, so reordering the array changes which tab
                // opens first. If every tab is blocked, no tab is re-selected.
                var firstOpen = _tabMap.Select(t => t.Item1).FirstOrDefault(b => b.IsEnabled);
                if (firstOpen != null)
                {
                    selectTab(firstOpen);
                }
            }

            // 지정 좌석 — 그 좌석 CLIENT 탭을 연다
            if (!String.IsNullOrEmpty(_clientId))
            {
                // This runs after the permission fallback, so a given seat decides the opening tab
                // over the first open one.
                selectTab(tabBtnClientLog);
                panelClientLog.selectSeat(_clientId);
            }
        }

        // 언어 변경 — 각 패널 문구 갱신 (ILocalizable)
        public void applyLanguage()
        {
            panelSales.applyLanguage();
            panelVisit.applyLanguage();
            panelUtilization.applyLanguage();
            panelClientLog.applyLanguage();
            panelSystemLog.applyLanguage();
        }

        // 외부 요청 — 지정 좌석 CLIENT 탭으로 이동 (이동 + 선택)
        public void selectSeat(string _clientId)
        {
            selectTab(tabBtnClientLog);
            panelClientLog.selectSeat(_clientId);
        }

        // refresh — 각 패널의 데이터 갱신
        public void refresh()
        {
            panelSales.refresh();
            panelVisit.refresh();
            panelUtilization.refresh();
            panelClientLog.refresh();
            panelSystemLog.refresh();
        }

        private void selectTab(Button target)
        {
            // Every entry is rewritten on each call, so only the target ends up marked and
            // visible. A button not in _tabMap collapses every panel.
            foreach (var (btn, panel) in _tabMap)
            {
                bool sel = (btn == target);
                btn.Tag = sel ? "Selected" : null;
                panel.Visibility = sel ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void onTabClick(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button b)) return;
            selectTab(b);
            // Every panel reloads on each tab click, not only the one just shown.
            refresh();
        }

        private void onCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
