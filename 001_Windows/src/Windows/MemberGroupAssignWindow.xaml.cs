using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using BelvoVex.Controls;
using BelvoVex.Models;

using norveRio;

namespace BelvoVex.Windows;

/// <summary>
/// Bulk multi-select window for moving members into a group.
///
/// <para>Lets the user pick a target group and multi-select members to move
/// into it. Each selected member's <c>_memberGroupId</c> is set to the target
/// group, via <see cref="ClientAccount.updateMemberGroupByIds"/>.</para>
///
/// <para>On a successful assignment the <see cref="isChanged"/> flag
/// signals the caller to refresh its group bindings.</para>
/// </summary>
public partial class MemberGroupAssignWindow : Window
{
	// For members with no group.
	private const string _unknownGroupName = "-";

	private string? _targetGroupId;
	private int _filterIndex;
	private readonly HashSet<string> _preChecked;

	private bool _isBulkSelecting;
	private bool _isApplying;

	/// <summary>
	/// Whether any member was moved to another group.
	/// True if the caller should refresh its group bindings.
	/// </summary>
	public bool isChanged
	{
		get; private set;
	}

	private readonly ObservableCollection<MemberAssignItem> _visible = new();
	private readonly List<MemberAssignItem> _all = new();

	// Anchor index for shift-range selection.
	private int _lastClickedIndex = -1;

	/// <summary>
	/// Instantiates MemberGroupAssignWindow.
	/// </summary>
	/// <param name="targetGroupId">
	/// The group to move checked members into (e.g. just-created).
	/// null preselects the first group in the combo.
	/// </param>
	/// <param name="preCheckedAccountIds">
	/// Members to pre-check when the window opens.
	/// </param>
	public MemberGroupAssignWindow(
		string? targetGroupId = null,
		IEnumerable<string>? preCheckedAccountIds = null)
	{
		InitializeComponent();

		_targetGroupId = targetGroupId;
		// A HashSet removes duplicate ids, and a null argument becomes an empty set.
		_preChecked = new HashSet<string>(
			preCheckedAccountIds ?? Enumerable.Empty<string>());

		listMembers.ItemsSource = _visible;
		Loaded += onLoaded;
	}

	/// <summary>
	/// Load all members and groups once the window is ready.
	/// </summary>
	private async void onLoaded(object sender, RoutedEventArgs e)
	{
		await loadAsync();
	}

	/// <summary>
	/// (Re)populate the group combos and the member list, preserving the
	/// current target, filter, and pre-checked members. Shared by the first
	/// Loaded load and after each successful assignment.
	/// </summary>
	private async Task loadAsync()
	{
		var groups = new List<MemberGroup>();
		var accounts = new List<ClientAccount>();
		// When the database is not ready, both lists stay empty and the window shows its empty
		// state.
		if (Global.isDbReady)
		{
			try
			{
				groups = await MemberGroup.getListSorted();
				accounts = await ClientAccount.getListNotDeleted();
			}
			catch (Exception ex)
			{
				wLogger.log(ex,
					"[MemberGroup] Failed to load members for assignment.");
				// Both lists are reset because groups may have loaded before the account query
				// failed.
				groups = new List<MemberGroup>();
				accounts = new List<ClientAccount>();
			}
		}

		var groupNames = groups.ToDictionary(i => i._id ?? "", i => i.name);

		var targets = new List<GroupChoice>();
		// The filter keeps a leading "All" choice.
		var filters = new List<GroupChoice> { new() { name = L.i["Common_All"] } };
		foreach (var group in groups)
		{
			targets.Add(new GroupChoice { _id = group._id ?? "", name = group.name });
			filters.Add(new GroupChoice { _id = group._id ?? "", name = group.name });
		}

		/* Drop the previous rows' change watchers before rebuilding. */
		foreach (var old in _all)
		{
			old.PropertyChanged -= onItemChanged;
		}
		_all.Clear();

		foreach (var account in accounts)
		{
			// Ungrouped members get an empty groupId, which finds no name and shows
			// _unknownGroupName.
			var groupId = account._memberGroupId ?? "";
			// A registerDate of DateTime.MinValue is treated as unset and shows as empty text.
			_all.Add(new MemberAssignItem
			{
				_id = account._id ?? "",
				loginId = account.loginId,
				name = account.getName() ?? "",
				groupId = groupId,
				groupName = groupNames.TryGetValue(groupId, out string? gn) ? gn : _unknownGroupName,
				registerDateText = account.registerDate == DateTime.MinValue
					? ""
					: account.registerDate.ToLocalTime().ToString("yyyy-MM-dd"),
				isSelected = _preChecked.Contains(account._id ?? ""),
			});
		}

		// Handlers are attached only after every row is built, so setting isSelected from
		// _preChecked does not refresh the footer once per row.
		foreach (var item in _all)
		{
			item.PropertyChanged += onItemChanged;
		}

		cmbTarget.ItemsSource = targets;
		// If the remembered target no longer exists, the first group is chosen. With no groups,
		// nothing is selected and Apply reports no target.
		cmbTarget.SelectedItem =
			targets.FirstOrDefault(i => i._id == _targetGroupId) ??
			targets.FirstOrDefault();

		cmbFilter.ItemsSource = filters;
		// The filter is restored by position. An index past the rebuilt list falls back to "All".
		cmbFilter.SelectedIndex = _filterIndex < filters.Count ? _filterIndex : 0;
		// Filtering runs on the SelectionChanged above; refresh the footer
		// state explicitly as well.
		updateListState();
	}

	/// <summary>
	/// Re-run the search/group filter.
	/// </summary>
	private void onFilterChanged(object sender, RoutedEventArgs e)
	{
		applyFilter();
	}

	/// <summary>
	/// Rebuild the visible rows from the search text and the group filter.
	/// </summary>
	private void applyFilter()
	{
		/* Guard against events raised before the list exists. */
		if (_visible == null)
		{
			return;
		}

		var keyword = txtSearch.Text.Trim();

		var filter = cmbFilter.SelectedItem as GroupChoice;

		_visible.Clear();
		foreach (var item in _all)
		{
			// Index 0 is the "All" entry, whose _id is empty. Without the index check, "All" would
			// match only members with no group.
			if (filter != null && cmbFilter.SelectedIndex > 0)
			{
				if (item.groupId != filter._id)
				{
					continue;
				}
			}

			if (keyword.Length > 0)
			{
				// This is a case-insensitive substring match on either the login id or the name.
				if (item.loginId.Contains(keyword, StringComparison.OrdinalIgnoreCase) == false &&
					item.name.Contains(keyword, StringComparison.OrdinalIgnoreCase) == false)
				{
					continue;
				}
			}

			_visible.Add(item);
		}

		// Rebuilding _visible shifts row indexes, so the old anchor no longer points at the same
		// member.
		_lastClickedIndex = -1;
		updateListState();
	}

	/// <summary>
	/// Refresh the "Select all" state, the empty-state text, the member
	/// count, and the selected-member count.
	/// </summary>
	private void updateListState()
	{
		bool visibleEmpty = _visible.Count == 0;
		lblEmpty.Visibility = visibleEmpty ? Visibility.Visible : Visibility.Collapsed;

		/* Filtered counts show "N / M" so the total stays visible even while
		   filters hide rows. */
		lblCount.Text =
			_visible.Count == _all.Count
				? L.i.f("MemberGroup_CountFormat", _all.Count)
				: L.i.f("MemberGroup_CountFilteredFormat", _visible.Count, _all.Count);

		/* "All" is checked only when every visible row is selected. */
		checkAll.IsChecked =
			_visible.Count > 0 && _visible.All(i => i.isSelected);

		/* Count the whole set, not just the visible rows, so members hidden
		   by the filter still count toward what Apply will move. */
		int selected = _all.Count(i => i.isSelected);
		lblSelected.Text =
			selected == 0
				? L.i["MemberGroup_NoSelection"]
				: L.i.f("MemberGroup_SelectedFormat", selected);
	}

	/// <summary>
	/// Refresh the footer when a member's checkbox changes. Skipped while a
	/// whole-set update (Select all, shift range) is running so the count is
	/// recomputed once instead of once per row.
	/// </summary>
	private void onItemChanged(object? sender, PropertyChangedEventArgs e)
	{
		if (_isBulkSelecting)
		{
			return;
		}

		if (e.PropertyName == nameof(MemberAssignItem.isSelected))
		{
			updateListState();
		}
	}

	/// <summary>
	/// Shift range-select behaviour for individual checkboxes.
	///
	/// Shift+click selects the contiguous range from the previous click and
	/// applies the just-clicked state to all of it. A click without Shift
	/// records the anchor for the next range select.
	/// </summary>
	private void onMemberCheckBoxClick(object sender, RoutedEventArgs e)
	{
		if (sender is not CheckBox checkBox)
		{
			return;
		}
		if (checkBox.DataContext is not MemberAssignItem item)
		{
			return;
		}

		int index = _visible.IndexOf(item);
		if (index < 0)
		{
			return;
		}

		bool hasShift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;

		// The anchor is checked against the current row count, so a stale anchor past the end
		// falls back to a plain click instead of indexing out of range.
		if (hasShift && _lastClickedIndex >= 0 && _lastClickedIndex < _visible.Count)
		{
			int from = Math.Min(_lastClickedIndex, index);
			int to = Math.Max(_lastClickedIndex, index);

			_isBulkSelecting = true;
			for (int i = from; i <= to; i++)
			{
				// Every row in the range takes the clicked row's isSelected. For example, anchor 2
				// and a shift-click on row 5 set rows 2 to 5.
				_visible[i].isSelected = item.isSelected;
			}
			// The anchor is left in place, so repeated shift-clicks all extend from the same
			// starting row.
			_isBulkSelecting = false;
		}
		else
		{
			_lastClickedIndex = index;
		}

		updateListState();
	}

	/// <summary>
	/// Select or clear every visible member at once ("Select all").
	/// </summary>
	private void onAllSelectChanged(object sender, RoutedEventArgs e)
	{
		// An indeterminate (null) state counts as clearing.
		bool selected = checkAll.IsChecked == true;

		_isBulkSelecting = true;
		// Only visible rows change. Checked members hidden by the filter stay checked and are
		// still moved by Apply.
		foreach (var item in _visible)
		{
			item.isSelected = selected;
		}
		_isBulkSelecting = false;

		_lastClickedIndex = -1;
		updateListState();
	}

	/// <summary>
	/// Move every checked member into the target group. The UI stays open:
	/// after a successful move the rows are reloaded in place (keeping the
	/// target and filter). A failure keeps the window open so the user can
	/// retry.
	/// </summary>
	private async void onApplyClick(object sender, RoutedEventArgs e)
	{
		// This handler is async void, so a second click during the awaited update could start
		// another assignment. The flag drops it.
		if (_isApplying)
		{
			return;
		}

		if (Global.isDbReady == false)
		{
			Alert.info(this, L.i["Common_DbNotReady"]);
			return;
		}

		if (cmbTarget.SelectedItem is not GroupChoice target ||
			target._id.Length == 0)
		{
			Alert.info(this, L.i["MemberGroup_ErrorNoTarget"]);
			return;
		}

		// This takes the whole set, not just the visible rows, matching the selected count in the
		// footer.
		var targets = _all
			.Where(i => i.isSelected)
			.Select(i => i._id)
			.ToList();

		if (targets.Count == 0)
		{
			Alert.info(this, L.i["MemberGroup_ErrorNoMember"]);
			return;
		}

		if (Alert.confirm(this,
			L.i.f("MemberGroup_ConfirmFormat", targets.Count, target.name)) == false)
		{
			return;
		}

		_isApplying = true;
		btnApply.IsEnabled = false;
		try
		{
			try
			{
				await ClientAccount.updateMemberGroupByIds(targets, target._id);

				/* Audit: member move with the destination group name and a
				   numeric member-count extra. */
				SystemLog.write(
					SystemLogAction.MemberGroupAssign,
					target.name,
					null,
					new Dictionary<string, long>
					{
						["count"] = targets.Count,
					});

				wLogger.log(
					$"[MemberGroup] Assigned members to a group. (count={targets.Count})");
			}
			catch (Exception ex)
			{
				wLogger.log(ex,
					"[MemberGroup] Failed to assign members to a group.");
				Alert.info(this, L.i["MemberGroup_ApplyFailed"]);
				// Returning here still runs the outer finally, which re-enables Apply for a retry.
				return;
			}

			// This is set only after the update succeeded, so a failed attempt does not make the
			// caller refresh.
			isChanged = true;

			/* Keep the target and filter across the refresh; the selections
			   start empty. */
			_targetGroupId = target._id;
			_filterIndex = cmbFilter.SelectedIndex;
			// Clearing the pre-check set makes the reload start with no rows checked.
			_preChecked.Clear();

			await loadAsync();

			// This is set after loadAsync because the reload's updateListState overwrites
			// lblSelected.
			lblSelected.Text = L.i.f("MemberGroup_AppliedFormat", targets.Count, target.name);
		}
		finally
		{
			btnApply.IsEnabled = true;
			_isApplying = false;
		}
	}

	/// <summary>
	/// Close button.
	/// </summary>
	private void onCloseClick(object sender, RoutedEventArgs e)
	{
		Close();
	}
}

/// <summary>
/// Row item for bulk seat group assignment.
/// </summary>
public class SeatAssignItem : INotifyPropertyChanged
{
	/// <summary>Seat _id</summary>
	public string _id
	{
		get; init;
	} = "";

	/// <summary>Seat number (1-based).</summary>
	public int number
	{
		get; init;
	}

	/// <summary>Seat name</summary>
	public string name
	{
		get; init;
	} = "";

	/// <summary>Display IP text.</summary>
	public string ipText
	{
		get; init;
	} = "";

	/// <summary>Current group <c>_id</c>. Empty for none.</summary>
	public string groupId
	{
		get; init;
	} = "";

	/// <summary>Current group <c>name</c>. "-" for none.</summary>
	public string groupName
	{
		get; init;
	} = "";

	private bool _isSelected;

	/// <summary>Whether the user wants to move this seat.</summary>
	public bool isSelected
	{
		get => _isSelected;
		set
		{
			// Skipping unchanged values means bulk loops raise no PropertyChanged for rows already
			// in the requested state.
			if (_isSelected == value) return;
			_isSelected = value;
			notify();
		}
	}

	/// <summary>
	/// Raised when a property value changes.
	/// </summary>
	public event PropertyChangedEventHandler? PropertyChanged;

	private void notify([CallerMemberName] string? propertyName = null)
	{
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
	}
}

/// <summary>
/// Choice row for the member group selector combos (target / filter).
/// _id is empty for the leading "All" filter entry.
/// </summary>
public class GroupChoice
{
	/// <summary>Group _id. Empty for none.</summary>
	public string _id
	{
		get; init;
	} = "";

	/// <summary>Group name.</summary>
	public string name
	{
		get; init;
	} = "";
}
