/*
 * Shows the seats (client PCs) stored in the database as a checkable list and lets the user add,
 * edit, delete, renumber, rename or regroup them. loadClients rebuilds the observable list from
 * the database on load and whenever the panel becomes visible again. It subscribes to each item's
 * change events so the count label, empty label and select-all box follow the selection. Bulk
 * actions work on the selected items: they write to the database first, then either update the
 * items in place or reload, and then call ClientSync.onClientsChanged. Two flags suppress per-item
 * refreshes during mass selection and block re-entry while numbers are being changed.
 */
using BelvoVex.Controls;
using BelvoVex.Models;
using BelvoVex.Utils;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using norveRio;

namespace BelvoVex.Windows.StoreManagement {
	/// <summary>
	/// 매장 관리 - 좌석(PC) 설정 패널.
	/// 표시/번호/이름 변경과 삭제 기능을 제공한다.
	/// </summary>
	public partial class ClientListPanel: UserControl, ILocalizable {
		/// <summary>
		/// Upper bound for a seat number; a bulk renumber whose last number would exceed it is
		/// rejected.
		/// </summary>
		private const int _maxNumber = 9999;
		private readonly ObservableCollection<ClientItem> _clients = new ObservableCollection<ClientItem>();
		/// <summary>
		/// Anchor index for Shift-click range selection; -1 means no anchor, and it is reset
		/// whenever the list is rebuilt or select-all toggles.
		/// </summary>
		private int _lastClickedIndex = -1;
		/// <summary>
		/// While true, onClientItemChanged ignores selection changes, so a range or select-all
		/// refreshes the labels once instead of once per item.
		/// </summary>
		private bool _isBulkSelecting;
		/// <summary>
		/// Keeps a second click from starting an overlapping renumber while the first one is still
		/// awaiting the database.
		/// </summary>
		private bool _isChangingNumbers;

		public ClientListPanel() {
			InitializeComponent();
			listClients.ItemsSource = _clients;
			this.Loaded += onLoaded;
			this.IsVisibleChanged += onIsVisibleChanged;
		}

		private async void onLoaded(object sender, RoutedEventArgs e) {
			await loadClients();
		}

		/// <summary>
		/// Visibility changes before the control is loaded are skipped, leaving the first load to
		/// onLoaded.
		/// </summary>
		private async void onIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) {
			if (this.IsVisible == false || this.IsLoaded == false) {
				return;
			}
			await loadClients();
		}

		/// <summary>
		/// When the database is not ready or a query throws, clients stays empty, so the list is
		/// cleared and the empty label shows instead of stale rows. A null group id is mapped to
		/// "", so a seat with no group or an unknown group gets an empty group name.
		/// </summary>
		private async Task loadClients() {
			List<ClientLocal> clients = new List<ClientLocal>();
			Dictionary<string, string> groupNames = new Dictionary<string, string>();
			if (Global.isDbReady == true) {
				try {
					List<SeatGroup> groups = await SeatGroup.getListSorted();
					groupNames = groups.ToDictionary(i => i._id ?? "", i => i.name);
					clients = await ClientLocal.getListSortedByIp();
				} catch (Exception ex) {
					wLogger.log(ex, "[Client] Failed to load clients.");
					clients = new List<ClientLocal>();
				}
			}
			// Handlers are detached before clearing so discarded items can no longer trigger
			// updateListState.
			foreach (ClientItem item in _clients) {
				item.PropertyChanged -= this.onClientItemChanged;
			}
			_clients.Clear();
			foreach (ClientLocal client in clients) {
				string seatGroupId = client._seatGroupId ?? "";
				ClientItem item = new ClientItem {
					_id = client._id ?? "",
					ip = client.ip,
					mac = client.mac ?? "",
					number = client.number,
					name = client.name ?? "",
					groupId = seatGroupId,
					groupRawName = groupNames.TryGetValue(seatGroupId, out string groupName) ? groupName : "",
				};
				item.PropertyChanged += this.onClientItemChanged;
				_clients.Add(item);
			}
			_lastClickedIndex = -1;
			updateListState();
		}

		private void updateListState() {
			int selectedCount = _clients.Count(i => i.isSelected == true);
			lblSelectedCount.Text = selectedCount > 0
				? L.i.f("ClientList_CountSelectedFormat", _clients.Count, selectedCount)
				: L.i.f("ClientList_CountFormat", _clients.Count);
			lblEmpty.Visibility = _clients.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
			// Select-all is checked only when every item is selected; an empty list leaves it
			// unchecked.
			checkAll.IsChecked = _clients.Count > 0 && selectedCount == _clients.Count;
			updateBulkEndNumber();
		}

		/// <summary>
		/// Called on a language change; each item is refreshed through notifyAll and the localized
		/// count text is rebuilt.
		/// </summary>
		public void applyLanguage() {
			foreach (ClientItem item in _clients) {
				item.notifyAll();
			}
			updateListState();
		}

		private void onClientItemChanged(object sender, PropertyChangedEventArgs e) {
			if (_isBulkSelecting == true) {
				return;
			}
			if (e.PropertyName == "isSelected") {
				updateListState();
			}
		}

		private void onAllSelectChanged(object sender, RoutedEventArgs e) {
			bool isChecked = checkAll.IsChecked == true;
			_isBulkSelecting = true;
			foreach (ClientItem item in _clients) {
				item.isSelected = isChecked;
			}
			_isBulkSelecting = false;
			_lastClickedIndex = -1;
			updateListState();
		}

		private void onClientCheckBoxClick(object sender, RoutedEventArgs e) {
			if (sender is not CheckBox checkBox) {
				return;
			}
			if (checkBox.DataContext is not ClientItem clickedItem) {
				return;
			}
			int clickedIndex = _clients.IndexOf(clickedItem);
			if (clickedIndex < 0) {
				return;
			}
			// Shift-click copies the clicked box's new state to every item between the anchor and
			// the clicked item inclusive. For example, anchor 2 and click 5 set items 2 to 5. The
			// anchor is not moved, so another Shift-click extends from the same point. The bounds
			// check covers an anchor left over from a longer list.
			if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0 && _lastClickedIndex >= 0 && _lastClickedIndex < _clients.Count) {
				int startIndex = Math.Min(_lastClickedIndex, clickedIndex);
				int endIndex = Math.Max(_lastClickedIndex, clickedIndex);
				_isBulkSelecting = true;
				for (int i = startIndex; i <= endIndex; i++) {
					_clients[i].isSelected = clickedItem.isSelected;
				}
				_isBulkSelecting = false;
			} else {
				_lastClickedIndex = clickedIndex;
			}
			updateListState();
		}

		private void onEditClick(object sender, RoutedEventArgs e) {
			if (sender is not Button button) {
				return;
			}
			if (button.Tag is not ClientItem item) {
				return;
			}
			openEditWindow(item);
		}

		private async void onDeleteClick(object sender, RoutedEventArgs e) {
			if (sender is not Button button) {
				return;
			}
			if (button.Tag is not ClientItem item) {
				return;
			}
			// Deletes every selected seat, or only this row's seat when nothing is selected.
			// Client records go first, and a failure there aborts with an alert. Hardware records
			// and change history are removed afterwards; a failure there is only logged, so the
			// deleted seats still leave the list.
			System.Windows.Window? win = Window.GetWindow(this);
			List<ClientItem> targets = _clients.Where(i => i.isSelected == true).ToList();
			if (targets.Count == 0) {
				targets.Add(item);
			}
			string message = targets.Count == 1
				? L.i.f("ClientList_ConfirmDeleteFormat", targets[0].ipText)
				: L.i.f("ClientList_ConfirmDeleteManyFormat", targets.Count);
			if (Alert.confirm(win, message) == false) {
				return;
			}
			try {
				await ClientLocal.deleteMany(ClientLocal.F.In(i => i._id, targets.Select(i => i._id)));
				foreach (ClientItem target in targets) {
					SystemLog.write(SystemLogAction.SeatDeleted, target.ipText);
				}
				wLogger.log($"[Client] Deleted clients. (count={targets.Count}, ip={string.Join(",", targets.Select(i => i.ipText))})");
			} catch (Exception ex) {
				wLogger.log(ex, $"[Client] Failed to delete clients. (count={targets.Count})");
				Alert.info(win, L.i["ClientList_DeleteError"]);
				return;
			}
			try {
				await ClientHardware.deleteMany(ClientHardware.F.In(i => i._id, targets.Select(i => i._id)));
				await HardwareChange.deleteMany(HardwareChange.F.In(i => i._clientId, targets.Select(i => i._id)));
				await HardwareChangeCache.reloadAsync();
			} catch (Exception ex) {
				wLogger.log(ex, $"[Hardware] Failed to delete hardware reports of deleted clients. (count={targets.Count})");
			}
			await ClientSync.onClientsChanged();
			// The list is reloaded from the database rather than patched.
			await loadClients();
		}

		private void onAddClick(object sender, RoutedEventArgs e) {
			openEditWindow(null);
		}

		/// <summary>
		/// Add passes null and edit passes the row; the list is reloaded only when the modal dialog
		/// reports that it saved.
		/// </summary>
		private async void openEditWindow(ClientItem? editing) {
			System.Windows.Window? win = Window.GetWindow(this);
			if (Global.isDbReady == false) {
				Alert.info(win, L.i["Common_DbNotReady"]);
				return;
			}
			ClientEditWindow editWindow = new ClientEditWindow(editing) { Owner = win };
			editWindow.ShowDialog();
			if (editWindow.isSaved == true) {
				await loadClients();
			}
		}

		private void onBulkStartNumberChanged(object sender, TextChangedEventArgs e) {
			updateBulkEndNumber();
		}

		/// <summary>
		/// Previews the last number a bulk renumber would assign, which is start plus selected
		/// count minus one; start 10 with 3 selected shows 12. An empty selection or a missing,
		/// non-numeric or negative start shows "-". It returns early while txtBulkEndNumber is
		/// still null.
		/// </summary>
		private void updateBulkEndNumber() {
			if (txtBulkEndNumber == null) {
				return;
			}
			int selectedCount = _clients.Count(i => i.isSelected == true);
			if (selectedCount == 0 || int.TryParse(txtBulkStartNumber.Text.Trim(), out int startNumber) == false || startNumber < 0) {
				txtBulkEndNumber.Text = "-";
				return;
			}
			txtBulkEndNumber.Text = (startNumber + selectedCount - 1).ToString();
		}

		private async void onNumberBulkChange(object sender, RoutedEventArgs e) {
			if (_isChangingNumbers == true) {
				return;
			}
			_isChangingNumbers = true;
			try {
				await changeNumbersAsync();
			} finally {
				_isChangingNumbers = false;
			}
		}

		private async Task changeNumbersAsync() {
			System.Windows.Window? win = Window.GetWindow(this);
			// Selected seats are numbered in ascending ip order, so the lowest ip gets the start
			// number.
			List<ClientItem> targets = _clients.Where(i => i.isSelected == true).OrderBy(i => i.ip).ToList();
			if (targets.Count == 0) {
				Alert.info(win, L.i["ClientList_ErrorNoSelection"]);
				return;
			}
			// Rejects a range that would pass _maxNumber; for example, start 9998 with 3 selected
			// would end at 10000.
			if (int.TryParse(txtBulkStartNumber.Text.Trim(), out int start) == false || start < 0 || start + targets.Count - 1 > _maxNumber) {
				Alert.info(win, L.i.f("ClientList_ErrorNumberRangeFormat", _maxNumber));
				return;
			}
			// 변경될 범위에 미선택 PC의 번호가 있으면 차단한다.
			try {
				// Looks for the lowest-numbered unselected seat inside the new range. Selected
				// seats are excluded because they are about to be renumbered themselves.
				FilterDefinition<ClientLocal> filter = ClientLocal.F.Gte(i => i.number, start)
					& ClientLocal.F.Lte(i => i.number, start + targets.Count - 1)
					& ClientLocal.F.Nin(i => i._id, targets.Select(i => i._id));
				ClientLocal? conflict = await ClientLocal.get(filter, ClientLocal.S.Ascending(i => i.number));
				if (conflict != null) {
					Alert.info(win, L.i.f("ClientList_ErrorDuplicateNumberFormat", conflict.number, wCommon.ipUIntToString((uint)conflict.ip)));
					return;
				}
			} catch (Exception ex) {
				wLogger.log(ex, "[Client] Failed to check duplicated numbers.");
				Alert.info(win, L.i["ClientList_DuplicateCheckError"]);
				return;
			}
			if (Alert.confirm(win, L.i.f("ClientList_ConfirmNumberFormat", targets.Count)) == false) {
				return;
			}
			try {
				// One update per seat is sent together in a single bulk write. The items are
				// changed only after it succeeds, so on failure the displayed numbers stay as they
				// were.
				List<WriteModel<ClientLocal>> writes = new List<WriteModel<ClientLocal>>(targets.Count);
				for (int i = 0; i < targets.Count; i++) {
					FilterDefinition<ClientLocal> filter = ClientLocal.Fid(targets[i]._id);
					UpdateDefinition<ClientLocal> update = ClientLocal.U.Set(c => c.number, start + i);
					writes.Add(new UpdateOneModel<ClientLocal>(filter, update));
				}
				await ClientLocal.bulkWrite(writes);
				wLogger.log($"[Client] Changed client numbers. (count={targets.Count}, start={start})");
			} catch (Exception ex) {
				wLogger.log(ex, "[Client] Failed to change client numbers.");
				Alert.info(win, L.i["ClientList_NumberError"]);
				return;
			}
			for (int i = 0; i < targets.Count; i++) {
				targets[i].number = start + i;
			}
			await ClientSync.onClientsChanged();
		}

		private async void onNameBulkChange(object sender, RoutedEventArgs e) {
			System.Windows.Window? win = Window.GetWindow(this);
			// Gives every selected seat the same trimmed name; a blank name is refused.
			List<ClientItem> targets = _clients.Where(i => i.isSelected == true).ToList();
			if (targets.Count == 0) {
				Alert.info(win, L.i["ClientList_ErrorNoSelection"]);
				return;
			}
			string name = txtBulkName.Text.Trim();
			if (name.Length == 0) {
				Alert.info(win, L.i["ClientList_ErrorNameEmpty"]);
				return;
			}
			if (Alert.confirm(win, L.i.f("ClientList_ConfirmNameFormat", targets.Count)) == false) {
				return;
			}
			try {
				await ClientLocal.updateMany(ClientLocal.F.In(i => i._id, targets.Select(i => i._id)), false, ClientLocal.U.Set(i => i.name, name));
				wLogger.log($"[Client] Changed client names. (count={targets.Count})");
			} catch (Exception ex) {
				wLogger.log(ex, "[Client] Failed to change client names.");
				Alert.info(win, L.i["ClientList_NameError"]);
				return;
			}
			// Items are updated in place instead of reloaded, so the current selection is kept.
			foreach (ClientItem item in targets) {
				item.name = name;
			}
			await ClientSync.onClientsChanged();
		}

		private async void onSeatGroupBulkChange(object sender, RoutedEventArgs e) {
			System.Windows.Window? win = Window.GetWindow(this);
			if (Global.isDbReady == false) {
				Alert.info(win, L.i["Common_DbNotReady"]);
				return;
			}
			// The group shown on each row comes from loadClients, so the list is reloaded whenever
			// the dialog reports a change.
			IEnumerable<string> targetIds = _clients.Where(i => i.isSelected == true).Select(i => i._id);
			SeatGroupAssignWindow assignWindow = new SeatGroupAssignWindow(null, targetIds) { Owner = win };
			assignWindow.ShowDialog();
			if (assignWindow.isChanged == true) {
				await loadClients();
			}
		}
	}
}
