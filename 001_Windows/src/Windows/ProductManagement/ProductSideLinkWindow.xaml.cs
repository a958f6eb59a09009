/*
 * Lets the user pick up to 10 side products. The constructor seeds `_checkedIds` from the caller
 * and binds the list to `_items`. On Loaded, every side product is read, including inactive ones,
 * checked ids not in that list are dropped, and one row per product is built into `_all`. Search
 * text only changes which rows from `_all` are copied into `_items`. Every check goes through
 * `apply`, which enforces the cap and refreshes the count. Confirm turns the checked ids into
 * `result` in list order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using norveRio;

using BelvoVex.Controls;
using BelvoVex.Models;
using BelvoVex.Utils;

namespace BelvoVex.Windows.ProductManagement
{
    /// <summary>
    /// 세트의 구성 품목 선택 행
    /// </summary>
    public class SideLinkItem : System.ComponentModel.INotifyPropertyChanged
    {
        public string _id { get; init; } = "";
        public string name { get; init; } = "";

        // 목록 행 썸네일 (이미지가 없으면 null)
        public BitmapImage? thumbnail { get; init; }

        public string priceText { get; init; } = "";
        public Visibility inactiveVisibility { get; init; } = Visibility.Collapsed;

        private bool _isChecked;

        // 체크 변경이 화면에 반영되도록 변경 알림을 내는 속성으로 둔다
        public bool isChecked
        {
            get => _isChecked;
            set
            {
                // The equality guard means setting the same value raises no change notification.
                if (_isChecked == value)
                {
                    return;
                }
                _isChecked = value;
                // `CallerMemberName` fills in "isChecked", so bound check boxes refresh.
                notify();
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private void notify([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null) =>
                            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// ProductSideLinkWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class ProductSideLinkWindow : Window
    {
        // 행 섬네일은 필요한 크기만 디코딩한다
        private const int _thumbnailPixelWidth = 64;

        // 체크한 id — 순서는 확인할 때 목록 순으로 정한다
        private readonly HashSet<string> _checkedIds;

        // 확인하면 체크한 id가 목록 순서대로 여기에 담긴다
        public List<string> result { get; private set; }
        public ProductSideLinkWindow(IEnumerable<string> selectedIds)
        {
            InitializeComponent();

            // Ordinal comparison matches ids only by exact characters, and duplicate ids in
            // `selectedIds` collapse into one entry.
            _checkedIds = new HashSet<string>(selectedIds, StringComparer.Ordinal);
            // Bound while still empty; `onLoaded` fills `_all`, and `applyFilter` copies rows into
            // this collection.
            listSides.ItemsSource = _items;

            lblDesc.Text = L.i.f("ProductEdit_LinkDescFormat", 10);

            Loaded += onLoaded;
        }

        // 높이는 작업 영역 안에 맞춘다
        private async void onLoaded(object sender, RoutedEventArgs e)
        {
            // Keeps the window 40 units shorter than the work area so it cannot grow past the
            // screen.
            MaxHeight = SystemParameters.WorkArea.Height - 40;

            // 읽기 실패 시 빈 목록으로 두고 안내를 남긴다
            List<Product> sides;
            try
            {
                // 구성 품목 대상은 활성 여부와 무관 — 비활성 품목도 보여줘야 해제할 수 있다
                sides = Global.isDbReady
                      ? (await Product.getListSorted()).Where(i => i.isSide() && !string.IsNullOrEmpty(i._id)).ToList()
                      : new List<Product>();
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[Product] Failed to load sides for linking.");
                sides = new List<Product>();
                messageText.Text = L.i["Product_LoadFailed"];
            }

            // 목록에 없는 품목은 체크를 풀어 숫자를 맞춘다
            HashSet<string> existingIds = sides.Select(i => i._id).ToHashSet(StringComparer.Ordinal);
            // For example, opening with a, b and x, where x is no longer a side product, drops x.
            // The count then reads 2 and confirm cannot return x.
            _checkedIds.IntersectWith(existingIds);

            // A thumbnail is loaded only when the product has an image and a positive revision.
            // Otherwise the row has no thumbnail.
            _all = sides.Select(i => new SideLinkItem
            {
                _id = i._id,
                name = i.name,
                priceText = Lanrenor.Money.format(i.getSalePrice()),
                thumbnail = i.hasImage && i.imageRevision > 0 ? ProductImageStore.loadThumbnail(i._id, i.imageRevision, _thumbnailPixelWidth) : null,
                inactiveVisibility = i.getIsActive() ? Visibility.Collapsed : Visibility.Visible,
                isChecked = _checkedIds.Contains(i._id),
            }).ToList();

            applyFilter();

            txtSearch.Focus();
        }
        private void onSearchChanged(object sender, TextChangedEventArgs e)
        {
            // Loaded 이전 입력이 목록 전체를 지우는 것을 방지
            if (!IsLoaded)
            {
                return;
            }

            applyFilter();
        }

        // 연 시점의 품목 목록
        private List<SideLinkItem> _all = new List<SideLinkItem>();
        private readonly System.Collections.ObjectModel.ObservableCollection<SideLinkItem> _items
            = new System.Collections.ObjectModel.ObservableCollection<SideLinkItem>();

        /// <summary>
        /// Rebuilds the visible list from `_all` each time, reusing the same row objects, so check
        /// states survive any change of search text.
        /// </summary>
        private void applyFilter()
        {
            string keyword = txtSearch.Text.Trim();

            _items.Clear();
            foreach (SideLinkItem item in _all)
            {
                // An empty or whitespace-only keyword shows every row. Otherwise the name must
                // contain the keyword, ignoring case under the current culture.
                if (keyword.Length > 0 && !item.name.Contains(keyword, StringComparison.CurrentCultureIgnoreCase))
                {
                    continue;
                }

                _items.Add(item);
            }

            // 검색 결과가 비면 목록이 사라지므로 빈 문구를 띄운다
            lblEmpty.Text = L.i[_all.Count == 0 ? "ProductEdit_SidesHintNone" : "Product_SideEmptyFiltered"];
            // The empty hint appears only when no row is visible; its wording says whether no side
            // exists at all or the search hid them.
            lblEmpty.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            renderCount();
        }
        private void renderCount()
        {
            // Counts every checked id, including rows the search currently hides.
            lblCount.Text = L.i.f("ProductEdit_LinkCountFormat", _checkedIds.Count, 10);
        }

        // 체크박스를 직접 누른 것 — 바뀐 체크 상태를 그대로 반영한다
        private void onCheckClick(object sender, RoutedEventArgs e)
        {
            // Rows are found through the check box's `DataContext`, and any other sender is
            // ignored.
            if (sender is not CheckBox { DataContext: SideLinkItem item })
            {
                return;
            }

            apply(item);
        }

        // 행의 다른 곳을 누른 것 — 체크를 뒤집는다
        private void onRowMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement { DataContext: SideLinkItem item })
            {
                return;
            }

            // Flips the row first, so `apply` handles the new state exactly as after a direct
            // check. `Handled` stops the press from routing further.
            item.isChecked = !item.isChecked;
            apply(item);
            e.Handled = true;
        }

        private void apply(SideLinkItem item)
        {
            // The limit applies only to adding a new id. With 10 already checked, an 11th check is
            // undone and a message shown, while unchecking always passes.
            if (item.isChecked && !_checkedIds.Contains(item._id) && _checkedIds.Count >= 10)
            {
                item.isChecked = false;
                messageText.Text = L.i.f("ProductEdit_LinkMaxFormat", 10);
                return;
            }

            if (item.isChecked)
            {
                _checkedIds.Add(item._id);
            }
            else
            {
                _checkedIds.Remove(item._id);
            }

            // A successful change also clears an earlier limit or load-failure message.
            messageText.Text = "";
            renderCount();
        }
        private void onCancelClick(object sender, RoutedEventArgs e) => Close();
        /// <summary>
        /// `result` follows `_all` order from `getListSorted`, not the order of clicks. Closing any
        /// other way leaves `result` null.
        /// </summary>
        private void onConfirmClick(object sender, RoutedEventArgs e)
        {
            // 목록에 보여준 순서대로 담는다
            result = _all.Where(i => _checkedIds.Contains(i._id)).Select(i => i._id).ToList();
            Close();
        }
    }
}
