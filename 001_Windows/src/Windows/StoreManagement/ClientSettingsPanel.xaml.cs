using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using BelvoVex.Models;
using BelvoVex.Utils;

namespace BelvoVex.Windows.StoreManagement
{
    /// <summary>
    /// 클라이언트 관리 창의 [클라이언트 설정] 풀패널.
    /// 항목별 서브패널(목록·화면)을 탭 버튼으로 전환한다.
    /// 저장과 변경 여부 판정은 화면 서브패널에 맡긴다.
    /// </summary>
    public partial class ClientSettingsPanel : UserControl, ILocalizable
    {
        // 서브 탭 버튼 ↔ 패널 대응표(on/off 관리용)
        readonly (Button, UIElement)[] _subTabMap;

        public ClientSettingsPanel()
        {
            InitializeComponent();

            // Built after InitializeComponent, because the named tab buttons and panels are only
            // assigned there.
            _subTabMap = new (Button, UIElement)[]
            {
                (subTabBtnList,   subPanelList),
                (subTabBtnScreen, subPanelScreen),
            };
        }

        #region private - 서브 탭
        void onSubTabClick(object sender, RoutedEventArgs e)
        {
            // Only a Button sender can pick a tab; anything else leaves the current selection
            // unchanged.
            if (sender is not Button clicked) return;

            foreach (var (btn, panel) in _subTabMap)
            {
                // Only the clicked button's pair is marked and shown, and every other panel is
                // collapsed. A button missing from the map would leave all panels hidden.
                bool sel = btn == clicked;
                btn.Tag = sel ? "Selected" : null;
                panel.Visibility = sel ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        #endregion

        #region public - 다국어
        public void applyLanguage()
        {
            subPanelList.applyLanguage();
            subPanelScreen.applyLanguage();
        }

        /// <summary>화면 서브패널 미리보기의 표시 언어를 정한다.</summary>
        public void showDefaultLanguage(string code)
        {
            subPanelScreen.showDefaultLanguage(code);
        }
        #endregion

        #region public - 저장
        /// <summary>저장되지 않은 변경이 있는지(화면 서브패널 기준).</summary>
        public bool hasDirty => subPanelScreen.hasDirty;

        /// <summary>화면 서브패널의 설정을 저장한다.</summary>
        public Task<bool> saveAsync() => subPanelScreen.saveAsync();

        #endregion
    }
}
