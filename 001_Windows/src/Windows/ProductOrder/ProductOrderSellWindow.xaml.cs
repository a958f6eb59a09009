/*
 * Runs one counter sale or gift for a member or walk-in customer, from picking lines through to a
 * saved order. The constructor switches the UI between sale and gift and hooks the picker.
 * onLoaded then reads the account, fills the header and loads the picker. Submitting and draft
 * printing both run validate and then commitAsync, which calls
 * ProductOrderService.createByCounterAsync with the window's preset _orderId and its print
 * history, and turns the outcome into a CommitResult. _isSubmitting blocks overlapping requests,
 * and once _savedOrder is set no further commit or wallet-hint update happens.
 */
using BelvoVex.Controls;
using BelvoVex.Models;
using BelvoVex.Utils;
using BelvoVex.Utils.Printing;

using Lanrenor;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace BelvoVex.Windows.ProductOrder
{
    /// <summary>카운터에서 회원(또는 유동 손님)에게 상품을 판매하거나 증정한다.
    ///
    /// 판매는 현금·계좌이체·카드·회원 지갑 중 하나로 받고, 증정은 결제 없이 메모를 남긴다.
    /// 영수증은 접수 전에도 출력할 수 있고, 출력 창에서 접수까지 이어 갈 수 있다.</summary>
    public partial class ProductOrderSellWindow : Window
    {
        /// <summary>
        /// Green foreground applyDone gives the message line once the order is saved.
        /// </summary>
        private static readonly Brush _doneBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(67, 160, 71));

        private readonly ProductSellTarget _target;

        /// <summary>판매인지 증정인지.</summary>
        private readonly ProductOrderKind _kind;
        /// <summary>
        /// Worked out once from _kind so that every sale/gift branch in the window agrees.
        /// </summary>
        private readonly bool _isGift;

        /// <summary>
        /// Stays null if the account read fails; validate then refuses non-walk-in orders, so a
        /// failed read also blocks draft printing.
        /// </summary>
        private string? _loginId;
        /// <summary>
        /// Main wallet balance read at load; updateWalletHint compares it with picker.total.
        /// </summary>
        private long _walletMain;
        /// <summary>
        /// Set for the duration of commitAsync and cleared in its finally block; both the submit
        /// and print handlers return early while it is true.
        /// </summary>
        private bool _isSubmitting;

        /// <summary>접수에 성공하면 채워진다. 채워진 뒤에는 다시 접수하지 않는다.</summary>
        private Models.ProductOrder? _savedOrder;

        /// <summary>출력 이력 — 접수(저장) 전에 출력한 횟수와 시각을 들고 있다가 저장할 때 함께 넘긴다.</summary>
        private int _printCount;
        /// <summary>
        /// UTC time of the latest draft print, sent as printedAt when the order is created.
        /// </summary>
        private DateTime? _printedAtUtc;

        /// <summary>주문번호를 여기서 정해, 출력하는 영수증과 저장하는 주문이 같은 번호를 쓴다.</summary>
        private readonly string _orderId = ObjectIdText.create();

        /// <summary>접수에 성공하면 참이다. 창을 닫을 때 목록을 다시 읽는지 가른다.</summary>
        public bool isSaved { get; private set; }

        /// <summary>
        /// Filled in onLoaded and shown in both the header and the confirmation text.
        /// </summary>
        private string _displayName = "";

        public ProductOrderSellWindow(ProductSellTarget target, ProductOrderKind kind)
        {
            InitializeComponent();

            _target = target;
            _kind = kind;
            // Cached so the many sale/gift branches below don't re-derive it from _kind.
            _isGift = ProductOrderKinds.isGift(kind);

            Title = L.i[_isGift ? "Order_SellTitleGift" : "Order_SellTitleSale"];
            picker.listTitle = L.i[_isGift ? "Order_SellListTitleGift" : "Order_SellListTitleSale"];
            picker.totalCaption = L.i[_isGift ? "Order_SellTotalCaptionGift" : "Common_Total"];

            // 증정은 계산이 없다. 판매의 결제 방식과 증정의 메모를 바꿔치기한다.
            panelPay.Visibility = _isGift ? Visibility.Collapsed : Visibility.Visible;
            panelGift.Visibility = _isGift ? Visibility.Visible : Visibility.Collapsed;
            btnSubmit.Content = L.i[_isGift ? "Order_SellBtnGift" : "Order_SellBtnSale"];

            // 유동 손님은 계정이 없으니 회원 지갑으로 받을 곳이 없다.
            if (_target.isWalkIn) methodWallet.Visibility = Visibility.Collapsed;

            // Cash is the starting choice, matching the fallback at the end of getMethod.
            methodCash.IsChecked = true;
            picker.enableStockLimit(null);
            picker.enableSides();
            // Picker events are hooked here, but the account and product reads wait for Loaded so
            // the window can appear first.
            picker.changed += onPickerChanged;
            picker.warned += onPickerWarned;
            Loaded += onLoaded;
        }

        /// <summary>계정을 읽어 표시 이름·로그인 ID·지갑 잔액을 채운 뒤 상품 목록을 읽는다.</summary>
        private async void onLoaded(object sender, RoutedEventArgs e)
        {
            if (_target.isWalkIn)
            {
                _displayName = L.i["Order_WalkIn"];
            }
            else
            {
                var account = default(ClientAccount?);
                try
                {
                    // A throw is logged and leaves account null, which the check below handles the
                    // same way as a missing account.
                    account = await norveRio.wCollectionBase2<ClientAccount>.getById<string>(_target._accountId);
                }
                catch (Exception ex)
                {
                    norveRio.wLogger.log(ex, $"[Order] Failed to read an account for a counter sale. (accountId={_target._accountId})");
                }

                // Returning here skips applyHeader and picker.loadAsync, so the window stays with
                // an empty list and a disabled submit button.
                if (account == null)
                {
                    messageText.Text = L.i["Order_SellAccountReadFailed"];
                    btnSubmit.IsEnabled = false;
                    return;
                }

                _displayName = account.getDisplayName();
                _loginId = account.loginId;
                _walletMain = account.walletMain;
            }

            applyHeader();

            await picker.loadAsync();
            if (picker.message.Length > 0) messageText.Text = picker.message;
            // Called after the load because picker.total may differ from its value before the list
            // was read.
            updateWalletHint();
        }

        /// <summary>상호/라벨·좌석을 채우고, 열린 주문이 많으면 경고를 보인다.</summary>
        private void applyHeader()
        {
            // Counter label only when there is no client id and no positive seat number; e.g.
            // empty clientId with seat 0 gives the counter label, while seat 3 goes to
            // buildSeatLabel.
            string seatLabel = string.IsNullOrEmpty(_target._clientId) && _target.seatNumber <= 0
                ? L.i["Order_SeatCounter"]
                : Session.buildSeatLabel(_target.seatNumber, _target.seatName);

            lblTitle.Text = L.i.f(_isGift ? "Order_SellTitleGiftFormat" : "Order_SellTitleSaleFormat", _displayName);
            lblSeat.Text = $"({seatLabel})";
            lblSubtitle.Text = L.i[_isGift ? "Order_SellSubtitleGift" : "Order_SellSubtitleSale"];

            int openCount = ProductOrderCache.countByAccountId(_target._accountId);
            // The threshold is 5 open orders for the account: 4 keeps the warning hidden, 5 shows
            // it with the count.
            if (openCount >= 5)
            {
                lblOpenWarn.Text = L.i.f("Order_SellOpenWarnFormat", openCount);
                lblOpenWarn.Visibility = Visibility.Visible;
            }
        }

        private void onPickerChanged()
        {
            // Any change to the picked lines clears a previous warning or validation message.
            messageText.Text = "";
            updateWalletHint();
        }

        private void onPickerWarned(string text)
        {
            messageText.Text = text;
        }

        private void onMethodChanged(object sender, RoutedEventArgs e) => updateWalletHint();

        /// <summary>지갑 결제일 때 잔액 안내를 보인다.</summary>
        private void updateWalletHint()
        {
            // The named elements are checked for null so a call that arrives before they are
            // assigned returns instead of failing.
            if (_isGift || walletHintBox == null || btnSubmit == null) return;
            // applyDone has already disabled the submit button; returning keeps the last line of
            // this method from turning it back on.
            if (_savedOrder != null) return; // 접수된 뒤라 비용이 없다

            long amount = picker.total;
            bool isWallet = methodWallet.IsChecked == true;
            // E.g. balance 10,000 and total 12,000: shortage of 2,000, Tag "Warn", and the submit
            // button is disabled; with balance 15,000 the remainder of 3,000 is shown.
            bool isEnough = _walletMain >= amount;

            walletHintBox.Visibility = isWallet ? Visibility.Visible : Visibility.Collapsed;
            if (isWallet)
            {
                walletHintBox.Tag = isEnough ? null : "Warn";
                lblWalletHint.Text = isEnough
                    ? L.i.f("Order_SellWalletEnoughFormat", Money.format(_walletMain), Money.format(_walletMain - amount))
                    : L.i.f("Order_SellWalletShortFormat", Money.format(_walletMain), Money.format(amount - _walletMain));
                lblWalletHintSub.Text = isEnough
                    ? L.i.f("Order_SellWalletSubEnoughFormat", Money.format(amount))
                    : L.i["Order_SellWalletSubShort"];
            }

            // 잔액이 모자라면 접수 자체가 안 된다 — 버튼을 막는다.
            btnSubmit.IsEnabled = !isWallet || isEnough;
        }

        /// <summary>
        /// Gifts always map to None; for sales Bank, Card and Wallet are checked in turn, and
        /// anything else is Cash.
        /// </summary>
        private PayMethod getMethod()
        {
            if (_isGift) return PayMethod.None;
            if (methodBank.IsChecked == true) return PayMethod.Bank;
            if (methodCard.IsChecked == true) return PayMethod.Card;
            if (methodWallet.IsChecked == true) return PayMethod.Wallet;
            return PayMethod.Cash;
        }

        private async void onSubmitClick(object sender, RoutedEventArgs e)
        {
            if (_isSubmitting) return;
            // After a save the window only offers reprint and close.
            if (_savedOrder != null) return; // 접수됐으면 할 일이 없다

            messageText.Text = "";
            // validate writes its own message, so a null result needs no further text here.
            var validated = validate();
            if (validated == null) return;

            var (lines, total) = validated.Value;
            var method = getMethod();

            // 접수 전 마지막 확인 — 품목·결제 방식·금액을 보여 준다.
            string lines_text = ProductOrderLines.format(lines);
            string confirm = _isGift
                ? L.i.f("Order_SellConfirmGiftFormat", _displayName, lines_text, Money.format(total))
                : L.i.f("Order_SellConfirmSaleFormat", _displayName, lines_text,
                    Ledger.getMethodName((int)method), Money.format(total));
            // Declining leaves the window open with all input as it was.
            if (!Alert.confirm(this, confirm, L.i[_isGift ? "Order_SellTitleGift" : "Order_SellTitleSale"]))
            {
                return;
            }

            var result = await commitAsync(lines, method);
            // Abandoned means a payment that was not rolled back; the window closes without
            // setting DialogResult.
            if (result.isAbandoned)
            {
                Close();
                return;
            }
            // fail has already shown the message and re-enabled the button, so the window stays
            // open for another try.
            if (result.order == null) return;

            DialogResult = true;
            Close();
        }

        /// <summary>유효성 — 비었음부터 본다. 품목이 없으면 합계가 0이라 그다음 검사와 겹친다.</summary>
        private (List<ProductOrderLine> lines, long total)? validate()
        {
            // Checked first because an empty picker also has a zero total and would otherwise
            // report the amount error.
            if (picker.lineCount == 0)
            {
                messageText.Text = L.i["ProductLine_LineEmpty"];
                return null;
            }

            // 유동 손님은 계정이 없으니 loginId가 처음부터 없는 게 정상이다.
            if (!_target.isWalkIn && _loginId == null)
            {
                messageText.Text = L.i["Order_SellAccountReadFailed"];
                return null;
            }

            var lines = picker.buildLines();
            long total = picker.total;
            // Gifts may total zero; sales need a positive amount.
            if (!_isGift && total <= 0)
            {
                messageText.Text = L.i["Order_SellZeroAmount"];
                return null;
            }

            return (lines, total);
        }

        /// <summary>접수를 건다. 돌아가는 동안 버튼을 비활성화해 중복 요청을 막는다.
        ///
        /// 재고 부족·생성 실패·되감긴 결제는 안내하고 버튼을 다시 살린다. 결제를 되감지 못했으면
        /// 알린 뒤 창을 닫도록 돌려준다.</summary>
        private async Task<CommitResult> commitAsync(List<ProductOrderLine> lines, PayMethod method)
        {
            _isSubmitting = true;
            // The button is re-enabled only through fail; after success it stays disabled.
            btnSubmit.IsEnabled = false;
            try
            {
                // Only gifts send a note, trimmed; sales send null.
                string? note = _isGift ? txtNote.Text.Trim() : null;
                // Passing _orderId and the print count/time makes the stored order match any draft
                // receipts printed before it.
                var result = await Busy.runAsync(this,
                    L.i[_isGift ? "Order_SellBusyGift" : "Order_SellBusySale"],
                    () => ProductOrderService.createByCounterAsync(
                        _kind, _target._accountId, _target._clientId,
                        _target.seatNumber, _target.seatName,
                        lines, method, note: note,
                        orderId: _orderId, printCount: _printCount, printedAt: _printedAtUtc));

                if (result.shortage != null)
                {
                    // Reloaded so the picker shows current stock before the shortage text is
                    // displayed.
                    await picker.loadAsync();
                    return fail(ProductLinePicker.buildShortageText(result.shortage));
                }

                if (!result.isCreated)
                {
                    return fail(L.i["Order_SellCreateFailed"]);
                }

                // 결제도 완료 표시도 되지 않았다 — 되감겼으면 사유를 안내하고, 되감지 못했으면 알린 뒤 닫는다.
                if (!_isGift && !result.isPaid && !result.isMarked)
                {
                    // The create succeeded but payment did not; a completed rollback is reported
                    // as a retryable failure using the result's reason.
                    if (result.isRolledBack)
                    {
                        return fail(new WalletResult { reason = result.reason }.getMessage());
                    }
                    Alert.info(this, L.i["Order_SellRollbackFailed"]);
                    // Rollback failed, so the user is told and the caller closes the window
                    // instead of allowing a retry.
                    return new CommitResult(null, L.i["Order_SellRollbackFailed"], isAbandoned: true);
                }
                if (_isGift && !result.isMarked)
                {
                    // A gift that was not marked complete counts as a failure and does not set
                    // _savedOrder.
                    return fail(L.i["Order_SellGiftMarkFailed"]);
                }

                // 결제는 됐는데 완료 표시에 실패한 경우는 주문은 접수된 채로 안내만 한다.
                isSaved = true;
                // From here on submit, print and the wallet hint all treat the window as saved.
                _savedOrder = result.order;
                if (result.isPaid && !result.isMarked)
                {
                    // Payment went through but marking did not, so the order stays saved and only
                    // this notice is shown.
                    Alert.info(this, L.i["Order_PayMarkFailed"]);
                }
                return new CommitResult(result.order);
            }
            catch (Exception ex)
            {
                norveRio.wLogger.log(ex, $"[Order] Failed to submit a counter sale. (accountId={_target._accountId}, isGift={_isGift})");
                // Any exception, including one from the service call, becomes a failure message
                // and keeps the window open.
                return fail(L.i[_isGift ? "Order_SellFailedGift" : "Order_SellFailedSale"]);
            }
            finally
            {
                // Cleared on every path, including the early returns and exceptions above.
                _isSubmitting = false;
            }
        }

        /// <summary>접수된 창의 모양 — 입력을 잠그고 닫기 버튼만 남긴다.</summary>
        private void applyDone()
        {
            // Does nothing until a commit has stored the order.
            if (_savedOrder == null) return;

            picker.IsEnabled = false;
            panelPay.IsEnabled = false;
            panelGift.IsEnabled = false;
            btnSubmit.IsEnabled = false;
            btnSubmit.IsDefault = false;
            btnSubmit.Content = L.i[_isGift ? "Order_SellBtnGiftDone" : "Order_SellBtnSaleDone"];

            btnCancel.Content = L.i["Common_Close"];
            btnCancel.IsDefault = true; // Enter로 그대로 닫힌다

            messageText.Foreground = _doneBrush;
            messageText.Text = L.i.f("Order_SellDoneFormat", _savedOrder.getOrderNo());
        }

        /// <summary>영수증 출력. 저장 전이면 초안으로 찍고 출력 창에서 저장을 걸 수 있으며,
        /// 저장된 뒤에는 재출력이 된다.</summary>
        private async void onPrintClick(object sender, RoutedEventArgs e)
        {
            // 접수 중이면 무시한다.
            if (_isSubmitting) return;

            // 접수 완료 뒤 — 재출력
            if (_savedOrder != null)
            {
                // Reprints after saving do not change _printCount or _printedAtUtc.
                if (await OrderReceipt.printAsync(this, _savedOrder))
                {
                    applyReprintLook();
                }
                return;
            }

            // 접수 전 — 저장과 같은 검사를 지난 초안으로 출력한다.
            messageText.Text = "";
            var validated = validate();
            if (validated == null) return;

            var (lines, total) = validated.Value;
            // The same instant is used for both requestedAt and preparedAt on the draft.
            var now = DateTime.UtcNow;
            var method = getMethod();
            // The draft uses the final _orderId. Wallet sales get _ledgerId "draft" and all other
            // orders get null, while an empty client id or seat name becomes null.
            var draft = new Models.ProductOrder
            {
                _id = _orderId,
                _accountId = _target.isWalkIn ? null : _target._accountId,
                _clientId = string.IsNullOrEmpty(_target._clientId) ? null : _target._clientId,
                seatNumber = _target.seatNumber,
                seatName = string.IsNullOrEmpty(_target.seatName) ? null : _target.seatName,
                loginId = _loginId,
                lines = lines,
                totalAmount = total,
                method = (int)method,
                kind = (byte)_kind,
                requestedAt = now,
                preparedAt = now,
                _ledgerId = !_isGift && method == PayMethod.Wallet ? "draft" : null,
                _counterAccountId = Global.currentAccount?._id,
                printCount = _printCount,
                printedAt = _printedAtUtc
            };

            // 출력 창에서 저장을 걸면 여기서 접수한다.
            CommitResult commit = default;
            // The print window may call this callback to save; its CommitResult is kept in commit
            // so the code below can react after printing returns.
            bool isPrinted = await OrderReceipt.printDraftAsync(this, draft, async () =>
            {
                commit = await commitAsync(lines, method);
                if (commit.order != null)
                {
                    norveRio.wLogger.log($"[Order] Created a counter order from the print button. (orderId={commit.order._id}, isGift={_isGift})");
                }
                return commit.order;
            });

            // 출력 중에 저장됐으면 완료 모양으로 바꾼다.
            if (_savedOrder != null)
            {
                // The save happened inside the print window, so the locked, done appearance is
                // applied here.
                applyDone();
                if (isPrinted) applyReprintLook();
                return;
            }

            if (isPrinted)
            {
                // Counts only prints made while no order is saved; these values travel with the
                // next commit.
                _printCount++;
                _printedAtUtc = DateTime.UtcNow;
                applyReprintLook();
                norveRio.wLogger.log($"[Order] Printed a counter order receipt without an order. (orderId={_orderId}, isGift={_isGift}, abandoned={commit.isAbandoned})");
            }

            // A failed rollback during the print-window save closes the window, whether or not a
            // receipt came out.
            if (commit.isAbandoned)
            {
                Close();
                return;
            }
            if (isPrinted && commit.failText != null)
            {
                // The receipt is already printed but the save failed, so the user is told the
                // receipt has no matching order.
                Alert.info(this, L.i.f("Order_SellPrintedWithoutOrderFormat", commit.failText));
            }
        }

        /// <summary>버튼을 '영수증 재출력'으로.</summary>
        private void applyReprintLook()
        {
            btnPrint.Content = L.i["Order_BtnReprint"];
            // Looks up the ReprintButtonStyle resource by key and applies it to the print button.
            btnPrint.Style = (Style)FindResource("ReprintButtonStyle");
        }

        /// <summary>안내 문구로 실패를 보여주고, 접수 버튼을 다시 살린다.</summary>
        private CommitResult fail(string text)
        {
            // Shared failure path: shows the text, re-enables submit and returns a result with no
            // order.
            messageText.Text = text;
            btnSubmit.IsEnabled = true;
            return new CommitResult(null, text);
        }

        /// <summary>저장 흐름의 결과. order가 있으면 접수 완료, failText가 있으면 접수 안 된 실패(안내), isAbandoned면 조용히 닫기.</summary>
        private readonly record struct CommitResult(Models.ProductOrder? order, string? failText = null, bool isAbandoned = false);

        private void onCancelClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
