using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Lanrenor;
using BelvoVex.Models;
using BelvoVex.Controls;
using BelvoVex.Utils;
using norveRio;

namespace BelvoVex.Windows.MemberManagement
{
	/// <summary>판매 창 목록에 표시할 판매 가능한 조합 한 줄</summary>
	public class ComboSellItem
	{
		public string name { get; init; } = "";
		public string priceText { get; init; } = "";
		public string conditionText { get; init; } = "";
		public string bundleList { get; init; } = "";
		public string bundleText => bundleList.Length > 0 ? $"🎁 {bundleList}" : "";
		public System.Windows.Visibility bundleVisibility => bundleList.Length > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
		public Combo source { get; init; } = new();
	}

	/// <summary>외부에서 미리 정해 두는 판매 조건(조합, 결제 수단, 메모). 키오스크 셀프 판매 등에서 쓴다.</summary>
	public class ComboSellPreset
	{
		public string? _comboId;
		public PayMethod method = PayMethod.Cash;
		public string note = "";
		/// <summary>이번 판매에 함께 넘길 자동 메모</summary>
		public List<AutoNoteItem>? autoNotes;
		/// <summary>이번 판매에 함께 넘길 판매 대상</summary>
		public ProductSellTarget? target;
	}

	public partial class ComboSellWindow : Window
	{
		private readonly string _accountId;
		private readonly ComboSellPreset? _preset;
		private readonly List<ComboSellItem> _items = new();
		private ClientAccount? _account;
		private readonly string? _seatClientId;

		/// <summary>판매가 저장됐는지 여부</summary>
		public bool isSaved { get; private set; }
		/// <summary>저장된 판매 기록 _id</summary>
		public string? savedLedgerId { get; private set; }
		/// <summary>저장된 판매 금액</summary>
		public long savedPrice { get; private set; }

		/// <summary>회원에게 조합을 판매하는 창을 만든다. preset을 주면 그 조합만 골라 판매하고, seatClientId를 주면 그 좌석에 쓸 수 있는 조합만 보인다.</summary>
		public ComboSellWindow(string accountId, ComboSellPreset? preset = null, string? seatClientId = null)
		{
			InitializeComponent();
			_accountId = accountId;
			_preset = preset;
			_seatClientId = seatClientId;
			this.Loaded += onLoaded;
		}

		/// <summary>회원 정보와 판매 가능한 조합 목록을 불러온다</summary>
		private async void onLoaded(object sender, RoutedEventArgs e)
		{
			//창 높이가 화면 작업 영역을 넘지 않게 한다
			this.MaxHeight = System.Windows.SystemParameters.WorkArea.Height - 80;

			if (!(Global.isDbReady)) { Alert.info(this, L.i["Common_DbNotReadyShort"]); this.Close(); return; }

			try
			{
				_account = await ClientAccount.getById(_accountId);

				if (_account == null) { Alert.info(this, L.i["ComboSell_MemberNotFound"]); this.Close(); return; }

				// One timestamp is used for every combo, so all of them are judged against the
				// same moment.
				var nowUtc = DateTime.UtcNow;
				var combos = await Combo.getListSorted();
				var productMap = await ComboBundle.loadProductsAsync(combos);

				//좌석에서 판매하면 그 좌석 묶음에 맞는 조합만 보인다
				var seatGroupId = _seatClientId == null ? null : await ComboService.loadSeatGroupIdAsync(_seatClientId);

				foreach (var combo in combos)
				{
					if (!(combo.isSellableAt(nowUtc))) continue;
					if (_seatClientId != null && !(combo.hasSeatGroup(seatGroupId))) continue;
					//미리 정해 둔 조합이 있으면 그 조합만 보인다
					if (_preset != null && combo._id != _preset._comboId) continue;

					_items.Add(new ComboSellItem
					{
						name = combo.name,
						priceText = $"{Money.format(combo.price)}₫",
						conditionText = $"{ComboText.formatCondition(combo.getType(), combo.fromMinute, combo.toMinute, combo.durationMinutes)} · {ComboText.formatValidDays(combo.validDays)} · {ComboText.formatSeatGroups(combo.seatGroups)}",
						bundleList = combo.products.Count == 0 ? "" : ComboBundle.format(combo, productMap),
						source = combo,
					});
				}
			}
			catch (System.Exception ex)
			{
				wLogger.log(ex, $"[Combo] Failed to open the sell window. (accountId={_accountId})");
				Alert.info(this, L.i["ComboSell_LoadFailed"]);
				this.Close();
				return;
			}

			// _account is non-null here because the null case closed the window and returned
			// above.
			lblMember.Text = _account.getDisplayName();
			if (_seatClientId != null)
			{
				//어떤 좌석용 판매창인지 회원 이름 옆에 보여준다
				var seat = Prirafen.getClient(_seatClientId);
				if (seat != null) lblMember.Text += $" · {Session.buildSeatLabel(seat.number, seat.name)}";
				lblNoCombo.Text = L.i["ComboSell_NoComboForSeat"];
			}
			lblBalance.Text = L.i.f("ComboSell_BalanceFormat", Money.format(_account.walletMain), Money.format(_account.walletBonus));

			this.listCombos.ItemsSource = _items;
			this.lblNoCombo.Visibility = (_items.Count == 0) ? Visibility.Visible : Visibility.Collapsed;
			// Selecting the first row raises SelectionChanged, which runs updateWalletOption for
			// it.
			if (_items.Count > 0) this.listCombos.SelectedIndex = 0;

			// applyPreset may close the window, so stop here. It also runs before
			// updateWalletOption so that a preset Wallet choice falls back to Cash when the
			// balance is short.
			if (!(applyPreset())) return;
			updateWalletOption();
		}

		/// <summary>외부에서 정해 둔 조합·결제 수단을 창에 적용한다. 조합 목록에 없으면 안내 후 닫는다.</summary>
		private bool applyPreset()
		{
			if (_preset == null) return true;

			var item = _items.FirstOrDefault(i => i.source._id == _preset._comboId);

			if (item == null)
			{
				Alert.info(this, L.i["ComboSell_PresetUnsellable"], L.i["ComboSell_CannotSellTitle"]);
				this.Close();
				return false;
			}

			this.listCombos.SelectedItem = item;
			// The list is locked so the preset combo cannot be swapped for another.
			this.listCombos.IsEnabled = false;

			switch (_preset.method)
			{
				case PayMethod.Wallet: this.radioWallet.IsChecked = true; break;
				case PayMethod.Bank: this.radioBank.IsChecked = true; break;
				case PayMethod.Card: this.radioCard.IsChecked = true; break;
				// Cash and any other method fall back to the cash option.
				default: this.radioCash.IsChecked = true; break;
			}

			txtNote.Text = _preset.note;

			return true;
		}

		/// <summary>선택한 조합이 바뀌면 지갑 가능 여부를 다시 계산한다</summary>
		private void onComboSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			updateWalletOption();
		}

		/// <summary>회원 지갑 잔액이 선택한 조합 가격보다 모자라면 지갑 결제 선택지를 막는다</summary>
		private void updateWalletOption()
		{
			ComboSellItem? selected = this.listCombos.SelectedItem as ComboSellItem;

			long price = selected?.source.price ?? 0;
			long wallet = _account?.walletMain ?? 0;

			// Only walletMain counts and it must cover the whole price. A zero-price combo can
			// never be paid by wallet.
			bool canWallet = selected != null && price > 0 && wallet >= price;

			this.radioWallet.IsEnabled = canWallet;

			if (!(canWallet))
			{
				if (this.radioWallet.IsChecked == true) this.radioCash.IsChecked = true;
			}

			lblWalletHint.Text = canWallet ? L.i["ComboSell_WalletHint"] : L.i.f("ComboSell_WalletHintShortFormat", Money.format(wallet));
		}

		private void onCancelClick(object sender, RoutedEventArgs e)
		{
			this.Close();
		}

		/// <summary>확인을 받은 뒤 선택한 조합을 선택한 결제 수단으로 판매한다</summary>
		private async void onSubmitClick(object sender, RoutedEventArgs e)
		{
			if (!(this.listCombos.SelectedItem is ComboSellItem item)) { Alert.info(this, L.i["ComboSell_ErrorPickCombo"]); return; }

			// Radio checks run in this order, and Cash is the fallback when none is checked.
			var method = this.radioWallet.IsChecked == true ? PayMethod.Wallet
				: this.radioBank.IsChecked == true ? PayMethod.Bank
				: this.radioCard.IsChecked == true ? PayMethod.Card
				: PayMethod.Cash;

			var methodText = Ledger.getMethodName((int)method);

			var confirmMessage = L.i.f("ComboSell_ConfirmFormat", _account?.getDisplayName() ?? "", item.name, item.priceText, methodText);

			if (item.bundleList.Length > 0) confirmMessage += $"\n\n{L.i.f("ComboSell_ConfirmBundleFormat", item.bundleList)}";

			if (!Alert.confirm(this, confirmMessage, L.i["ComboSell_Title"])) return;

			// The button stays disabled while selling to block a second submit. Every failure path
			// below re-enables it, while success paths close the window.
			btnSubmit.IsEnabled = false;

			ComboResult result;

			try
			{
				result = await Busy.runAsync(this, L.i["ComboSell_BusySelling"], async () =>
				{
					return await ComboService.sellAsync(_accountId, item.source, method, txtNote.Text, target: _preset?.target, autoNotes: _preset?.autoNotes);
				});
			}
			catch (System.Exception ex)
			{
				wLogger.log(ex, $"[Combo] Failed to sell. (accountId={_accountId}, combo={item.name})");
				Alert.info(this, L.i["ComboSell_SellFailed"]);
				btnSubmit.IsEnabled = true;
				return;
			}

			// Checked before isOk so that a sale whose ticket link failed still counts as saved.
			// The caller sees isSaved and reloads instead of offering a second sale.
			if (result.isTicketNotLinked)
			{
				//판매는 저장됐지만 발권 연결이 안 됐다. 저장된 것으로 두고 점검을 안내한다
				Alert.info(this, L.i["ComboSell_TicketNotLinked"], L.i["ComboSell_CheckNeededTitle"]);
				this.savedLedgerId = result.ledgerId;
				// The saved price is the combo's list price, not a value taken from the result.
				this.savedPrice = item.source.price;
				this.isSaved = true;
				this.Close();
				return;
			}

			if (!result.isOk)
			{
				Alert.info(this, result.getMessage(), L.i["ComboSell_CannotSellTitle"]);
				btnSubmit.IsEnabled = true;
				return;
			}

			//판매는 됐지만 묶인 상품 기록이 실패했으면 알린다
			ComboBundle.warnIfFailed(this, result);

			this.savedLedgerId = result.ledgerId;
			this.savedPrice = item.source.price;
			this.isSaved = true;
			this.Close();
		}
	}
}
