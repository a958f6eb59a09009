/*
 * Popup that lets the user tick seats and move them all into one seat group, or clear their group.
 * On Loaded, loadAsync reads groups and seats (only when Global.isDbReady), builds one
 * SeatAssignItem per seat in _all, and fills the target and filter combo boxes. applyFilter copies
 * matching rows from _all into _visible, which the list shows. Checkbox handlers change
 * isSelected, and updateListState refreshes the labels. onApplyClick writes the selected ids
 * through ClientLocal.updateSeatGroupByIds, sets isChanged, then reloads while keeping the target
 * and filter choices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BelvoVex.Controls;
using BelvoVex.Models;
using norveRio;

namespace BelvoVex.Windows {
    // 좌석의 소속 그룹을 일괄 지정하는 팝업
    public partial class SeatGroupAssignWindow : Window {
        private string _targetGroupId; // 진입 시 우측 패널에서 선택했던 그룹
        private int _filterIndex; // 필터 드롭다운 선택 유지값 (재로드 시 복원)
        /// <summary>
        /// Holds the same item instances as _all, so a tick in the list is also seen in _all; rows
        /// hidden by the filter keep their isSelected value.
        /// </summary>
        private readonly System.Collections.ObjectModel.ObservableCollection<SeatAssignItem> _visible
            = new System.Collections.ObjectModel.ObservableCollection<SeatAssignItem>();
        private readonly List<SeatAssignItem> _all = new List<SeatAssignItem>();
        private readonly HashSet<string> _preChecked; // 진입 시 미리 체크할 좌석 id 집합
        /// <summary>
        /// Index into _visible, not _all; -1 means there is no anchor for a Shift range.
        /// </summary>
        private int _lastClickedIndex = -1; // Shift 범위 선택용 마지막 클릭 행 인덱스
        private bool _isBulkSelecting; // 전체 선택 헤더/범위 적용 중 단일 이벤트 중첩 차단
        private bool _isApplying; // 일괄 변경 처리 중 중복 실행 차단
        public bool isChanged { get; private set; } // 그룹 소속이 변경되었는지 (상위에서 목록 갱신 트리거용)
        private static string unassignedName => L.i["Common_Unassigned"];

        public SeatGroupAssignWindow(string targetGroupId = null, IEnumerable<string> preCheckedClientIds = null) {
            InitializeComponent();
            _targetGroupId = targetGroupId;
            // A null id list yields an empty set, so nothing is pre-checked.
            _preChecked = new HashSet<string>(preCheckedClientIds ?? Enumerable.Empty<string>());
            listSeats.ItemsSource = _visible;
            Loaded += onLoaded;
        }

        private async void onLoaded(object sender, RoutedEventArgs e) {
            await loadAsync();
        }

        private async System.Threading.Tasks.Task loadAsync() {
            List<SeatGroup> groups = new List<SeatGroup>();
            var seats = new List<ClientLocal>();
            // If the DB is not ready or loading throws, both lists stay empty and the window still
            // opens with only the fixed choices.
            if (Global.isDbReady) {
                try {
                    groups = await SeatGroup.getListSorted();
                    seats = await ClientLocal.getListSortedByIp();
                } catch (System.Exception fe) {
                    wLogger.log(fe, "[SeatGroup] Failed to load seats for assignment.");
                    groups = new List<SeatGroup>();
                    seats = new List<ClientLocal>();
                }
            }
            // Null group ids become "" here and for seats below, so both sides use the same key
            // form.
            var groupNameMap = groups.ToDictionary(i => i._id ?? "", i => i.name);
            var targetChoices = new List<GroupChoice>();
            // Choice 0 is "All"; applyFilter treats index 0 as no group filter.
            var filterChoices = new List<GroupChoice> { new GroupChoice { name = L.i["Common_All"] } };
            foreach (var it in groups) {
                targetChoices.Add(new GroupChoice { _id = it._id ?? "", name = it.name });
                filterChoices.Add(new GroupChoice { _id = it._id ?? "", name = it.name });
            }
            // This choice is given no _id; onApplyClick treats an empty _id as clearing the seat's
            // group.
            targetChoices.Add(new GroupChoice { name = unassignedName }); // "(미지정)" — 그룹 해제용
            filterChoices.Add(new GroupChoice { name = unassignedName });

            // Handlers are removed before the old items are dropped, so a stale item can no longer
            // trigger updateListState.
            foreach (var item in _all) {
                item.PropertyChanged -= onItemChanged;
            }
            _all.Clear();
            foreach (var it in seats) {
                var gid = it._seatGroupId ?? "";
                _all.Add(new SeatAssignItem {
                    _id = it._id ?? "",
                    number = it.number,
                    name = it.name ?? "",
                    ipText = wCommon.ipUIntToString((uint)it.ip),
                    groupId = gid,
                    groupName = groupNameMap.TryGetValue(gid, out var nm) ? nm : unassignedName,
                    isSelected = _preChecked.Contains(it._id ?? "")
                });
            }
            foreach (var item in _all) {
                item.PropertyChanged += onItemChanged;
            }

            cmbTarget.ItemsSource = targetChoices;
            // 우측 패널에서 선택했던 그룹을 대상으로 기본 설정 (없으면 첫 항목)
            cmbTarget.SelectedItem = targetChoices.FirstOrDefault(i => i._id == _targetGroupId)
                ?? targetChoices.FirstOrDefault(i => i._id.Length > 0);
            cmbFilter.ItemsSource = filterChoices;
            // Restores the filter kept from before a reload if that index still exists. For
            // example, a saved index of 4 with only 4 choices falls back to 0 ("All").
            cmbFilter.SelectedIndex = (_filterIndex < filterChoices.Count) ? _filterIndex : 0;
            updateListState();
        }

        private void onFilterChanged(object sender, RoutedEventArgs e) {
            applyFilter();
        }

        private void applyFilter() {
            if (_visible == null) {
                return;
            }
            var keyword = txtSearch.Text.Trim();
            var filter = cmbFilter.SelectedItem as GroupChoice;
            _visible.Clear();
            foreach (var item in _all) {
                // The group filter applies only when a real group or unassigned is chosen, i.e.
                // SelectedIndex > 0.
                if (filter != null && cmbFilter.SelectedIndex > 0 && item.groupId != filter._id) {
                    continue; // 0번은 전체
                }
                // The name is matched case-insensitively, while the IP text and seat number use
                // plain substring matching. For example, "10" matches seat 110 and IP
                // 192.168.0.10.
                if (keyword.Length > 0
                    && !item.name.Contains(keyword, System.StringComparison.OrdinalIgnoreCase)
                    && !item.ipText.Contains(keyword)
                    && !item.number.ToString().Contains(keyword)) {
                    continue;
                }
                _visible.Add(item);
            }
            // An anchor index from the old view would point at a different row, so the range
            // anchor is cleared.
            _lastClickedIndex = -1; // 표시 목록이 바뀌면 범위 선택 기준 초기화
            updateListState();
        }

        // 건수·전체 선택 체크·선택 건수 표시를 현재 상태에 맞게 갱신
        private void updateListState() {
            lblEmpty.Visibility = (_visible.Count == 0) ? Visibility.Visible : Visibility.Collapsed;
            // 필터 적용 중이면 "필터 결과/전체" 형태로 표시해 화면에 보이는 것보다 많을 수 있음을 알린다
            lblCount.Text = (_visible.Count == _all.Count)
                ? L.i.f("SeatGroup_CountFormat", _all.Count)
                : L.i.f("SeatGroup_CountFilteredFormat", _visible.Count, _all.Count);
            // The header checkbox reflects only visible rows and is unchecked when nothing is
            // shown.
            checkAll.IsChecked = (_visible.Count > 0 && _visible.All(i => i.isSelected));
            // Counts over _all, so ticked seats hidden by the filter are still included, matching
            // what onApplyClick will send.
            var sel = _all.Count(i => i.isSelected);
            lblSelected.Text = (sel == 0) ? L.i["SeatGroup_NoSelection"] : L.i.f("SeatGroup_SelectedFormat", sel);
        }

        private void onItemChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) {
            if (_isBulkSelecting) {
                return;
            }
            // Only isSelected changes refresh the labels; the check above skips them during bulk
            // updates.
            if (e.PropertyName == nameof(SeatAssignItem.isSelected)) {
                updateListState();
            }
        }

        // 행 체크박스 클릭
        private void onSeatCheckBoxClick(object sender, RoutedEventArgs e) {
            if (!(sender is CheckBox cb) || !(cb.DataContext is SeatAssignItem item)) {
                return;
            }
            var viewIndex = _visible.IndexOf(item);
            if (viewIndex < 0) {
                return;
            }
            // Shift-click copies the clicked row's new state to every visible row between the
            // anchor and this row, inclusive. For example, with the anchor at 2, checking row 5
            // checks rows 2 to 5. The anchor stays where it was.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) && _lastClickedIndex >= 0 && _lastClickedIndex < _visible.Count) {
                var start = Math.Min(_lastClickedIndex, viewIndex);
                var end = Math.Max(_lastClickedIndex, viewIndex);
                // Mutes per-item events so the loop does not call updateListState once per row; a
                // single call follows.
                _isBulkSelecting = true;
                for (int i = start; i <= end; i++) {
                    _visible[i].isSelected = item.isSelected;
                }
                _isBulkSelecting = false;
            } else {
                _lastClickedIndex = viewIndex;
            }
            updateListState();
        }

        private void onAllSelectChanged(object sender, RoutedEventArgs e) {
            var on = (checkAll.IsChecked == true);
            _isBulkSelecting = true;
            // Only visible rows change, so ticks on rows hidden by the filter are left as they
            // were.
            foreach (var item in _visible) {
                item.isSelected = on;
            }
            _isBulkSelecting = false;
            _lastClickedIndex = -1;
            updateListState();
        }

        private async void onApplyClick(object sender, RoutedEventArgs e) {
            // Stops a second click while the await below is still running.
            if (_isApplying) {
                return;
            }
            if (!Global.isDbReady) {
                Alert.info(this, L.i["Common_DbNotReady"]);
                return;
            }
            var target = cmbTarget.SelectedItem as GroupChoice;
            if (target == null) {
                Alert.info(this, L.i["SeatGroup_ErrorNoTarget"]);
                return;
            }
            // Takes selected seats from _all, including rows the filter currently hides.
            var targets = _all.Where(i => i.isSelected).Select(i => i._id).ToList();
            if (targets.Count == 0) {
                Alert.info(this, L.i["SeatGroup_ErrorNoSeat"]);
                return;
            }
            var targetName = (target._id.Length == 0) ? unassignedName : target.name;
            if (!Alert.confirm(this, L.i.f("SeatGroup_ConfirmFormat", targets.Count, targetName))) {
                return;
            }
            _isApplying = true;
            btnApply.IsEnabled = false;
            try {
                try {
                    // Passing null clears the group for the "unassigned" target.
                    await ClientLocal.updateSeatGroupByIds(targets, (target._id.Length == 0) ? null : target._id);
                    wLogger.log($"[SeatGroup] Assigned seats to a group. (count={targets.Count}, group={targetName})");
                } catch (System.Exception ex) {
                    wLogger.log(ex, "[SeatGroup] Failed to assign seats to a group.");
                    Alert.info(this, L.i["SeatGroup_ApplyFailed"]);
                    // Returning here still runs the outer finally, which re-enables the button.
                    return;
                }
                isChanged = true;
                // 같은 그룹으로 이어서 작업할 수 있도록 재로드 시 설정 유지
                _targetGroupId = target._id;
                _filterIndex = cmbFilter.SelectedIndex;
                // Without this, seats passed in at construction would be ticked again after the
                // reload.
                _preChecked.Clear(); // 이미 반영한 변경이 재로드 시 다시 체크되지 않도록
                // The reload rebuilds every row from the DB, so the new group names appear and all
                // ticks are cleared.
                await loadAsync();
                // Set after loadAsync, because its updateListState call would otherwise overwrite
                // this message with the selection count.
                lblSelected.Text = L.i.f("SeatGroup_AppliedFormat", targets.Count, targetName);
            } finally {
                btnApply.IsEnabled = true;
                _isApplying = false;
            }
        }

        private void onCloseClick(object sender, RoutedEventArgs e) {
            Close();
        }
    }
}
