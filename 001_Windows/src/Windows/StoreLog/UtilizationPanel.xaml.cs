using System.Windows;
using System.Windows.Controls;
using Lanrenor = BelvoVex.Global;

namespace BelvoVex.Windows.StoreLog {
  /// <summary>
  /// 매장 로그의 'PC 사용률' 탭 — 오늘·기간별 PC(좌석) 가동률 서브 탭 컨테이너.
  /// </summary>
  public partial class UtilizationPanel : UserControl {
    /// <summary>서브 탭 버튼과 그 패널의 대응표 — applyLanguage·refresh·선택 전환을 이 한곳에서.</summary>
    private readonly (Button tab, UIElement panel)[] _subTabMap;

    public UtilizationPanel() {
      InitializeComponent();
      // Built after InitializeComponent, since the named tabs and panels are null before it.
      _subTabMap = new (Button, UIElement)[] {
        (subTabBtnToday,  subPanelToday),
        (subTabBtnPeriod, subPanelPeriod)
      };
    }

    /// <summary>언어 변경 — 모든 서브 패널 화면 갱신.</summary>
    public void applyLanguage() {
      subPanelToday.applyLanguage();
      subPanelPeriod.applyLanguage();
    }

    /// <summary>화면 표시 시 현재 보이는 서브 패널 갱신.</summary>
    public void refresh() {
      subPanelToday.refresh();
      subPanelPeriod.refresh();
    }

    private void onSubTabClick(object sender, RoutedEventArgs e) {
      // Clicks from anything but a Button are ignored.
      if (!(sender is Button target)) return;

      foreach ((Button tab, UIElement panel) in _subTabMap) {
        bool selected = tab == target;
        // "Selected" marks the chosen tab, and null clears the mark on every other tab.
        tab.Tag        = selected ? "Selected" : null;
        panel.Visibility = selected ? Visibility.Visible : Visibility.Collapsed;
      }

      // Visibility is set first so that refresh runs against the new selection.
      refresh();
    }
  }
}
