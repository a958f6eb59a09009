/*
 * Shows one member's combo tickets and lets staff sell a new combo or cancel an unused ticket.
 * loadAsync reads the account, then the member's tickets, then their ledgers in one batch, and
 * turns each ticket into a ComboTicketItem row of display text. Selling opens ComboSellWindow as a
 * modal dialog and reloads only when it reports a saved sale. Cancelling asks for confirmation,
 * runs ComboService.cancelAsync behind a busy indicator, reports the outcome and reloads. Both
 * actions first check a permission and return silently without it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MongoDB.Bson;
using Lanrenor;
using BelvoVex;
using BelvoVex.Models;
using BelvoVex.Controls;
using BelvoVex.Utils;
using norveRio;

namespace BelvoVex.Windows.MemberManagement
{
	/// <summary>회원 조합 발권 한 줄</summary>
	public class ComboTicketItem
	{
		public string memberName { get; init; } = "";
		public string comboName { get; init; } = "";
		public string issuedText { get; init; } = "";
		public string conditionText { get; init; } = "";
		public string priceText { get; init; } = "";
		public string methodText { get; init; } = "";
		public string remainText { get; init; } = "";
		public string validText { get; init; } = "";
		public string stateText { get; init; } = "";
		public bool isUsable { get; init; }
		public bool canCancel { get; init; }
		public ComboTicket source { get; init; } = new();

		/// <summary>목록에 보여줄 값을 만든다</summary>
		public static ComboTicketItem from(ComboTicket ticket, DateTime nowUtc, string memberName, string methodText)
		{
			// Remaining time is shown only for duration-type tickets that have not been exchanged;
			// every other ticket shows "-".
			var duration = ticket.getType() == ComboType.Duration;

			// The valid-until date takes one millisecond off the usable-until instant, so an end
			// exactly at local midnight displays as the day before. A row can be cancelled only if
			// it is active, unused, not attached and not exchanged in.
			return new ComboTicketItem
			{
				memberName = memberName,
				comboName = ticket.comboName,
				issuedText = L.i.f("MemberCombo_IssuedFormat", ticket.issuedAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm")),
				conditionText = $"{ComboText.formatCondition(ticket.getType(), ticket.fromMinute, ticket.toMinute, ticket.durationMinutes)} · {ticket.getSeatGroupText()}{(ticket.products.Count == 0 ? "" : $" · 🎁 {ComboBundle.format(ticket.products)}")}",
				priceText = Money.format(ticket.price),
				methodText = methodText,
				remainText = (duration && ticket.getState() != ComboTicketState.Exchanged) ? ComboText.formatDuration(ticket.remainMinutes) : "-",
				validText = L.i.f("MemberCombo_ValidUntilFormat", ticket.getUsableUntilUtc().AddMilliseconds(-1).ToLocalTime().ToString("yyyy-MM-dd")),
				stateText = ticket.getDisplayState(nowUtc),
				isUsable = ticket.isUsableAt(nowUtc),
				canCancel = !(ComboService.isAttached(ticket)) && ticket.getState() == ComboTicketState.Active && ticket.isUnused() && !(ticket.isExchangedIn()),
				source = ticket,
			};
		}

		/// <summary>발권의 결제 수단 이름을 돌려준다. 미결제면 미결제 표시, 바꿔 받은 발권이면 바꾸기 원장 종류 이름, 원장이 있으면 그 결제 수단, 그 밖에는 "-"</summary>
		public static string getMethodText(ComboTicket ticket, IReadOnlyDictionary<string, Ledger> ledgers)
		{
			// The checks run in order: unpaid wins over everything, and an exchanged-in ticket
			// shows the name of ledger type 25 instead of a payment method, even if it has a
			// ledger.
			if (!(ticket.isPaid())) return L.i["MemberCombo_Unpaid"];
			if (ticket.isExchangedIn()) return Ledger.getTypeName(25);
			if (ticket._ledgerId != null && ledgers.TryGetValue(ticket._ledgerId, out var ledger)) return Ledger.getMethodName(ledger.method);
			return "-";
		}

		/// <summary>발권에 걸린 원장을 _id로 한 번에 읽는다</summary>
		public static async Task<Dictionary<string, Ledger>> loadLedgerMapAsync(IEnumerable<ComboTicket> tickets)
		{
			// Null or empty ledger ids are dropped and duplicates removed, so each ledger is
			// requested once.
			var ids = tickets.Select(i => i._ledgerId).Where(i => !(string.IsNullOrEmpty(i))).Distinct().ToList();

			var map = new Dictionary<string, Ledger>();

			// With no ids, no query is made and an empty map is returned.
			if (ids.Count == 0) return map;

			foreach (var ledger in await Ledger.getListByIds(ids))
			{
				// Ledgers without an _id are skipped, and a later ledger with the same _id
				// overwrites an earlier one.
				if (!(string.IsNullOrEmpty(ledger._id))) map[ledger._id!] = ledger;
			}

			return map;
		}
	}

	/// <summary>회원 조합 관리</summary>
	public partial class MemberComboWindow : Window
	{
		private readonly string _accountId;
		private readonly List<ComboTicketItem> _items = new();
		private ClientAccount? _account;

		/// <summary>회원 한 명의 조합 발권 내역 창을 만든다</summary>
		public MemberComboWindow(string accountId)
		{
			InitializeComponent();
			_accountId = accountId;
			this.Loaded += onLoaded;
		}

		private async void onLoaded(object sender, RoutedEventArgs e)
		{
			await this.loadAsync();
		}

		/// <summary>회원의 발권 내역을 모두 불러와 목록에 채운다</summary>
		private async Task loadAsync()
		{
			if (!(Global.isDbReady)) { Alert.info(this, L.i["Common_DbNotReadyShort"]); this.Close(); return; }

			List<ComboTicket> tickets;
			Dictionary<string, Ledger> ledgers;

			try
			{
				// The account is read only on the first load; later reloads reuse it.
				if (_account == null) _account = await ClientAccount.getById(_accountId);
				tickets = await ComboTicket.getListByAccountId(_accountId);
				ledgers = await ComboTicketItem.loadLedgerMapAsync(tickets);
			}
			catch (System.Exception ex)
			{
				wLogger.log(ex, $"[Combo] Failed to load member combos. (accountId={_accountId})");
				Alert.info(this, L.i["MemberCombo_LoadFailedWindow"]);
				// On failure the window stays open and the previous rows stay as they were.
				return;
			}

			lblMember.Text = _account?.getDisplayName() ?? "-";

			var nowUtc = DateTime.UtcNow;

			_items.Clear();

			// Member name is left empty because this window shows a single member, whose name is
			// already in lblMember.
			foreach (var ticket in tickets) _items.Add(ComboTicketItem.from(ticket, nowUtc, "", ComboTicketItem.getMethodText(ticket, ledgers)));

			// Setting the source to null first makes the list re-read _items, because the same
			// List instance is assigned again and a List raises no change notifications.
			listTickets.ItemsSource = null;
			listTickets.ItemsSource = _items;
			lblEmpty.Visibility = (_items.Count == 0) ? Visibility.Visible : Visibility.Collapsed;
		}

		/// <summary>회원에게 조합을 판매한다</summary>
		private async void onSellClick(object sender, RoutedEventArgs e)
		{
			if (!(Permission.has("combo.sell"))) return;

			var window = new ComboSellWindow(_accountId) { Owner = this };
			window.ShowDialog();

			if (window.isSaved)
			{
				await this.loadAsync();
			}
		}

		/// <summary>확인을 받은 뒤 발권을 취소한다</summary>
		private async void onCancelTicketClick(object sender, RoutedEventArgs e)
		{
			if (!(Permission.has("combo.cancel"))) return;
			// The clicked button's Tag carries the row; any other sender or Tag is ignored.
			if (!(sender is Button button) || !(button.Tag is ComboTicketItem item)) return;

			var priceText = Money.format(item.source.price);
			var summary = $"{item.comboName} · {priceText}₫";

			if (!(Alert.confirm(this, await ComboBundle.buildCancelConfirmAsync(item.source, summary), L.i["MemberCombo_CancelTitle"]))) return;

			ComboResult result;

			try
			{
				result = await Busy.runAsync(this, L.i["MemberCombo_BusyCanceling"], async () =>
				{
					return await ComboService.cancelAsync(item.source);
				});
			}
			catch (System.Exception ex)
			{
				wLogger.log(ex, $"[Combo] Failed to cancel a ticket. (_id={item.source._id})");
				Alert.info(this, L.i["MemberCombo_CancelFailed"]);
				// The list is reloaded even after an exception, so it shows whatever state the
				// store now holds.
				await this.loadAsync();
				return;
			}

			if (!(result.isOk))
			{
				Alert.info(this, result.getMessage(), L.i["MemberCombo_CheckTitle"]);
			}

			//묶인 상품 취소가 안 됐으면 따로 알린다
			ComboBundle.warnIfBundleNotCanceled(this, result);

			await this.loadAsync();
		}

		private async void onRefreshClick(object sender, RoutedEventArgs e)
		{
			await this.loadAsync();
		}

		/// <summary>잘린 내용을 담은 칸의 툴팁을 그 칸에서 바로 띄운다.</summary>
		private void onTextToolTipOpening(object sender, ToolTipEventArgs e)
		{
			// Tooltip handling is delegated to the shared text-trim helper.
			Lanrenor.TextTrim.onToolTipOpening(sender, e);
		}

		private void onCloseClick(object sender, RoutedEventArgs e)
		{
			this.Close();
		}
	}
}
