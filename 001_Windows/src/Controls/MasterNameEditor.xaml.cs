/*
 * Keeps an observable list of rows bound to the list view and fills it from the bound
 * MasterNameSource, merging each row's usage count from a separate count map. Call bind first,
 * because reload, save, delete and move all return early while no source is set. Save, delete and
 * reorder write through the source, raise changed, and then reload from the database. The one
 * exception is a rename, which updates its row in place. _editing decides between insert and
 * rename, and _isSaving blocks a second save while one is awaited.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BelvoVex.Models;
using MongoDB.Driver;
using norveRio;

namespace BelvoVex.Controls
{
	/// <summary>
	/// 원장/운영 엔터티(<see cref="MasterNameSource"/>)를 저장된 순서대로 한 줄씩 인라인으로 보여주고 추가·수정·삭제·순서 이동하는 공용 카드.
	/// </summary>
	public partial class MasterNameEditor : UserControl
	{
		/// <summary>저장·삭제·순서 이동 뒤 상위에 변경을 알린다.</summary>
		public event Action? changed;

		private MasterNameSource? _source;

		/// <summary>현재 수정 중인 행. null이면 신규 등록 모드다.</summary>
		private MasterNameItem? _editing;

		/// <summary>저장 중 중복 클릭을 막는 플래그.</summary>
		private bool _isSaving;

		/// <summary>목록에 표시 중인 행(순서 저장의 원천).</summary>
		private readonly ObservableCollection<MasterNameItem> _items = new();

		public MasterNameEditor()
		{
			InitializeComponent();

			// Binding the collection itself means the Clear, Add and Move calls in render and
			// moveAsync show up in the list without rebinding.
			listItems.ItemsSource = _items;

			Loaded += onLoaded;
			// Reloading whenever the card becomes visible again picks up changes made elsewhere.
			// The IsLoaded check in the handler skips the first show, which onLoaded already
			// covers.
			IsVisibleChanged += onIsVisibleChanged;
		}

		/// <summary>
		/// 이 카드가 다룰 원장 엔터티를 지정하고 제목·설명·placeholder를 현재 언어로 채운다.
		/// </summary>
		public void bind(MasterNameSource source)
		{
			_source = source;
			applyTexts();
			// Resetting to new mode drops any row that was being edited under a previously bound
			// source.
			setNewMode();
		}

		private void applyTexts()
		{
			if (_source == null)
			{
				return;
			}

			lblTitle.Text = L.i[_source.titleKey];
			lblDescription.Text = L.i[_source.descriptionKey];
			lblEmpty.Text = L.i[_source.emptyTextKey];
			txtName.Tag = L.i[_source.placeholderKey];
			txtName.MaxLength = _source.maxNameLength;
		}

		/// <summary>언어 변경 시 호출한다.</summary>
		public void applyLanguage()
		{
			applyTexts();
			btnSave.Content = _editing == null ? L.i["MasterName_BtnAdd"] : L.i["Common_Edit"];
			lblCount.Text = L.i.f("MasterName_CountFormat", _items.Count);

			foreach (MasterNameItem item in _items)
			{
				item.refreshText();
			}
		}

		private async void onLoaded(object sender, RoutedEventArgs e)
		{
			await reloadAsync();
		}

		private async void onIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if (!IsVisible || !IsLoaded)
			{
				return;
			}

			await reloadAsync();
		}

		/// <summary>
		/// 목록과 사용건수 맵을 차례로 조회해 각 행에 해당 건수를 병합한다(조회 실패는 알림).
		/// </summary>
		public async Task reloadAsync()
		{
			if (_source == null)
			{
				return;
			}

			List<(string, string)> rows;
			Dictionary<string, int> countMap;

			try
			{
				// DB가 준비되지 않았으면 호출부 배선과 무관하게 안전하도록 조용히 비워 둔다.
				if (!Global.isDbReady)
				{
					// An empty render still refreshes the count and shows the empty-state label,
					// so the card never keeps stale rows while the database is down.
					render(new List<(string, string)>(), new Dictionary<string, int>());
					return;
				}

				// The two queries run one after the other. If either throws, the rows already on
				// screen are left untouched.
				rows = await _source.getList();
				countMap = await _source.getCountMap();
			}
			catch (Exception ex)
			{
				wLogger.log(ex, $"[{_source.logCategory}] Failed to load the list.");
				Alert.info(Window.GetWindow(this), L.i.f("MasterName_LoadFailedFormat", L.i[_source.titleKey]));
				return;
			}

			render(rows, countMap);
		}

		private void render(List<(string _id, string name)> list, Dictionary<string, int> countMap)
		{
			_items.Clear();

			foreach ((string _id, string name) in list)
			{
				// TryGetValue leaves count at 0 when the map has no entry for a row, so an unused
				// entry shows zero rather than failing.
				countMap.TryGetValue(_id, out int count);
				_items.Add(new MasterNameItem { _id = _id, name = name, count = count, countFormatKey = _source?.countFormatKey ?? "" });
			}

			lblCount.Text = L.i.f("MasterName_CountFormat", _items.Count);
			lblEmpty.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
		}

		/// <summary>입력칸·버튼을 신규 등록 상태로 되돌린다.</summary>
		private void setNewMode()
		{
			_editing = null;
			txtName.Text = "";
			btnSave.Content = L.i["MasterName_BtnAdd"];
			btnCancel.Visibility = Visibility.Collapsed;
		}

		private void onEditClick(object sender, RoutedEventArgs e)
		{
			if (!((sender as Button)?.Tag is MasterNameItem item))
			{
				return;
			}

			_editing = item;
			txtName.Text = item.name;
			btnSave.Content = L.i["Common_Edit"];
			btnCancel.Visibility = Visibility.Visible;
			txtName.Focus();
			txtName.SelectAll();
		}

		private void onCancelClick(object sender, RoutedEventArgs e)
		{
			setNewMode();
		}

		private void onNameKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Escape)
			{
				// 수정 중 Esc는 편집을 취소해 신규 등록 모드로 돌아간다.
				if (_editing != null)
				{
					e.Handled = true;
					setNewMode();
				}

				return;
			}

			if (e.Key != Key.Enter)
			{
				return;
			}

			e.Handled = true;
			// Enter goes through the same path as the button, so the permission check, the
			// _isSaving guard and validation all apply.
			onSaveClick(btnSave, new RoutedEventArgs());
		}

		private async void onSaveClick(object sender, RoutedEventArgs e)
		{
			if (!Permission.has("product.edit"))
			{
				return;
			}

			if (_isSaving || _source == null)
			{
				return;
			}

			Window? win = Window.GetWindow(this);

			if (!checkReady(win, out string storeId))
			{
				return;
			}

			string name = txtName.Text.Trim();

			if (name.Length == 0)
			{
				Alert.info(win, L.i.f("MasterName_NameRequiredFormat", L.i[_source.entityNameKey]));
				txtName.Focus();
				return;
			}

			// The length is measured after Trim, so leading and trailing spaces do not count
			// toward maxNameLength.
			if (name.Length > _source.maxNameLength)
			{
				Alert.info(win, L.i.f("MasterName_NameTooLongFormat", L.i[_source.entityNameKey], _source.maxNameLength));
				txtName.Focus();
				return;
			}

			// The local copy keeps the save target fixed even if Esc or Cancel resets _editing
			// during the awaits below.
			MasterNameItem? editing = _editing;
			_isSaving = true;
			btnSave.IsEnabled = false;

			try
			{
				// Passing the edited row's id lets the source exclude that row, so saving a rename
				// with an unchanged name is not reported as a duplicate. A new item passes null.
				if (await _source.existsName(name, editing?._id))
				{
					Alert.info(win, L.i.f("MasterName_NameDuplicateFormat", L.i[_source.entityNameKey]));
					txtName.Focus();
					return;
				}

				if (editing == null)
				{
					await _source.insert(storeId, name);
					wLogger.log($"[{_source.logCategory}] Added an item. (name={name})");
				}
				else
				{
					await _source.updateName(editing._id, name);
					wLogger.log($"[{_source.logCategory}] Renamed an item. (_id={editing._id})");
				}
			}
			catch (MongoWriteException ex) when (isDuplicateKey(ex))
			{
				// 검사 후~저장 사이 다른 단말이 같은 이름을 써서 유니크 인덱스에 걸렸다.
				Alert.info(win, L.i.f("MasterName_NameDuplicateFormat", L.i[_source.entityNameKey]));
				return;
			}
			catch (Exception ex)
			{
				wLogger.log(ex, $"[{_source.logCategory}] Failed to save an item. (name={name})");
				Alert.info(win, L.i["MasterName_SaveFailed"]);
				return;
			}
			finally
			{
				// The finally block runs on every exit, including the duplicate-name return inside
				// the try, so the button cannot stay disabled.
				btnSave.IsEnabled = true;
				_isSaving = false;
			}

			// This point is reached only after a successful write, because every failure path
			// above returns first.
			setNewMode();
			changed?.Invoke();

			if (editing == null)
			{
				await reloadAsync();
			}
			else
			{
				// 신규 추가는 정렬 위치가 바뀌므로 재조회하고, 이름만 바뀐 수정은 제자리 갱신한다.
				editing.name = name;
			}
		}

		private async void onDeleteClick(object sender, RoutedEventArgs e)
		{
			if (!Permission.has("product.edit"))
			{
				return;
			}

			if (_source == null)
			{
				return;
			}

			Window? win = Window.GetWindow(this);

			if (sender is not Button button || button.Tag is not MasterNameItem item)
			{
				return;
			}

			if (!checkReady(win, out _))
			{
				return;
			}

			try
			{
				long refs = await _source.countRefs(item._id);

				// 참조가 남아 있으면 삭제를 막는다.
				if (refs > 0)
				{
					Alert.info(win, L.i.f("MasterName_DeleteBlockedFormat", item.name, refs, L.i[_source.entityNameKey]), L.i["MasterName_DeleteBlockedTitle"]);
					// The reload refreshes the row's usage count to match what countRefs just
					// reported.
					await reloadAsync();
					return;
				}

				if (!Alert.confirm(win, L.i.f("MasterName_DeleteConfirmFormat", L.i[_source.entityNameKey], item.name)))
				{
					return;
				}

				await _source.delete(item._id);
				wLogger.log($"[{_source.logCategory}] Deleted an item. (_id={item._id}, name={item.name})");
			}
			catch (Exception ex)
			{
				wLogger.log(ex, $"[{_source.logCategory}] Failed to delete an item. (_id={item._id})");
				Alert.info(win, L.i["MasterName_DeleteFailed"]);
			}

			// This also runs after a failed delete. If the removed row was the one being edited,
			// leaving edit mode keeps a later save from renaming a missing id.
			if (ReferenceEquals(_editing, item))
			{
				setNewMode();
			}

			changed?.Invoke();
			await reloadAsync();
		}

		private void onUpClick(object sender, RoutedEventArgs e)
		{
			// The task is discarded on purpose; moveAsync catches its own write failure and
			// reports it.
			_ = moveAsync(sender, -1);
		}

		private void onDownClick(object sender, RoutedEventArgs e)
		{
			_ = moveAsync(sender, 1);
		}

		private async Task moveAsync(object sender, int delta)
		{
			if (!Permission.has("product.edit"))
			{
				return;
			}

			if (_source == null)
			{
				return;
			}

			Window? win = Window.GetWindow(this);

			if (sender is not Button button || button.Tag is not MasterNameItem item)
			{
				return;
			}

			if (!Global.isDbReady)
			{
				return;
			}

			int from = _items.IndexOf(item);
			int to = from + delta;

			// Up on the first row gives to = -1, and Down on the last row gives to = Count, so
			// both are ignored.
			if (from < 0 || to < 0 || to >= _items.Count)
			{
				return;
			}

			// The row is moved locally first so that the complete new order of ids can be sent.
			// For example, Up on the third of five rows gives from 2 and to 1, and all five ids
			// are written in the new order. If the write fails, the reload below restores the
			// stored order.
			_items.Move(from, to);

			try
			{
				await _source.updateSortOrders(_items.Select(i => i._id));
			}
			catch (Exception ex)
			{
				wLogger.log(ex, $"[{_source.logCategory}] Failed to update the order.");
				Alert.info(win, L.i["MasterName_OrderSaveFailed"]);
			}

			changed?.Invoke();
			await reloadAsync();
		}

		/// <summary>
		/// DB 준비 상태와 Store.id를 확인한다.
		/// </summary>
		private static bool checkReady(Window? win, out string storeId)
		{
			// storeId is assigned before any check, so the out value is defined on every return
			// path.
			storeId = Global.settings.storeId ?? "";

			if (!Global.isDbReady)
			{
				Alert.info(win, L.i["Common_DbNotReady"]);
				return false;
			}

			if (storeId.Length == 0)
			{
				Alert.info(win, L.i["MasterName_StoreNotReady"]);
				return false;
			}

			return true;
		}

		/// <summary>
		/// 유니크 인덱스 위반(중복 키) 예외인지 판정한다.
		/// </summary>
		private static bool isDuplicateKey(MongoWriteException ex)
		{
			// A null WriteError makes the comparison false, so such exceptions fall through to the
			// generic save-failure handler.
			return ex.WriteError?.Category == ServerErrorCategory.DuplicateKey;
		}
	}
}
