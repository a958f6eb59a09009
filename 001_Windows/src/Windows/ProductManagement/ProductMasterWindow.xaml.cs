using System.Windows;
using System.Windows.Controls;
using norveRio;

using BelvoVex.Controls;

namespace BelvoVex.Windows.ProductManagement
{
    /// <summary>
    /// ProductMasterWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class ProductMasterWindow : Window
    {
        // 변경 저장 여부
        public bool isChanged { get; private set; }
        public ProductMasterWindow(MasterNameSource source)
        {
            InitializeComponent();

            Title = L.i[source.titleKey];
            // The handler is attached after bind, so a changed event raised during binding does
            // not mark the window as changed.
            editor.bind(source);

            // 변경 시점에 기록
            editor.changed += () => isChanged = true;
        }

        private void onCloseClick(object sender, RoutedEventArgs e) => Close();
    }
}
