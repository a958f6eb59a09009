/*
 * Dialog that moves money from one account's main wallet to a member chosen by search. On load it
 * fetches the sender account and the candidate list, derives the transfer cap, and renders
 * balances, a signature warning and a before/after preview. Later steps (picking a receiver,
 * editing the amount, reloading) rerun those render methods against the shared fields
 * _fromAccount, _to and _maxAmount. Submitting asks for confirmation, calls Wallet.transferAsync
 * and logs the outcome; on success it sets isSaved and closes, and on failure it shows the error
 * and may reload balances.
 */
using BelvoVex.Controls;
using BelvoVex.Models;
using BelvoVex.Utils;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using norveRio;
using static BelvoVex.Models.AutoNotes;

namespace BelvoVex.Windows {
    public partial class TransferWindow : Window {
        /// <summary>
        /// Static brushes shared by all instances: red for errors, green for info messages.
        /// </summary>
        static readonly Brush _errorBrush = new SolidColorBrush(Color.FromRgb(0xE0, 0x52, 0x52));
        static readonly Brush _infoBrush  = new SolidColorBrush(Color.FromRgb(0x43, 0xA0, 0x47));

        /// <summary>
        /// _from identifies the sender; _fromAccount is its loaded account, null until onLoaded
        /// succeeds or if the account no longer exists.
        /// </summary>
        readonly ChargeTarget _from;
        /// <summary>
        /// Full candidate list from MemberLookup.loadAsync, re-filtered on every search keystroke.
        /// </summary>
        List<MemberLookupItem> _all = [];
        ClientAccount _fromAccount;
        MemberLookupItem _to;
        /// <summary>
        /// True while onSearchChanged swaps the list source, so the selection events this raises
        /// are not taken as a user choice.
        /// </summary>
        bool _isFiltering;
        /// <summary>
        /// Cap passed to every amount parse and quick-amount sum; zero until loading succeeds.
        /// </summary>
        long _maxAmount;

        /// <summary>
        /// Set to true only after a successful transfer; stays false on cancel or failure.
        /// </summary>
        public bool isSaved { get; private set; }

        public TransferWindow(ChargeTarget from) {
            InitializeComponent();
            _from = from;

            // One quick-amount button per configured charge unit, labelled with the formatted
            // unit.
            listQuickAmounts.ItemsSource = Prirafen.getChargeUnits().Select(i => new QuickAmountItem {
                value = i,
                text  = Lanrenor.Money.formatUnit(i),
            }).ToList();

            // Shows the no-receiver text until a candidate is picked; account loading waits for
            // Loaded.
            renderReceiver();
            Loaded += onLoaded;
        }

        async void onLoaded (object sender, RoutedEventArgs e) {
            // An empty group name or "-" counts as no group, so only the display name is shown.
            lblSender.Text = _from.groupName.Length > 0 && _from.groupName != "-"
                ? _from.displayName + " · " + _from.groupName
                : _from.displayName;

            if (!Global.isDbReady) {
                showMessage(L.i["Common_DbNotReady"]);
                btnSubmit.IsEnabled = false;
                return;
            }

            try {
                //loading busy display
                (_fromAccount, _all) = await Busy.runAsync(this, L.i["Transfer_BusyLoading"], async () => {
                    // Both reads run inside the busy display; the tuple is assigned only if both
                    // complete without throwing.
                    var fromAcc = await ClientAccount.getById(_from._id);
                    var all = await MemberLookup.loadAsync(_from._id);

                    return (fromAcc, all);
                });
            } catch (Exception ex) {
                wLogger.log(ex, "[Wallet] Failed to load accounts for a transfer. (accountId=" + _from._id + ")"); //로그:송금 계정 데이터 로드 실패
                showMessage(L.i["Transfer_LoadFailed"]);
                btnSubmit.IsEnabled = false;
                return;
            }

            //는 있었지만 회원권이 더는 없는 경우
            if (_fromAccount == null) {
                showMessage(L.i["Transfer_MemberNotFound"]);
                btnSubmit.IsEnabled = false;
                return;
            }

            // Order matters: _maxAmount must be set before the hint and the preview, which both
            // read it.
            renderSigWarn();
            _maxAmount = getMaxAmount();
            renderBalances();
            renderAmountHint();
            updatePreview();

            // A cap of zero leaves submit disabled, although the balances are already rendered.
            if (_maxAmount <= 0) {
                showMessage(L.i["Transfer_NoBalance"]);
                btnSubmit.IsEnabled = false;
                return;
            }

            txtSearch.Focus();
        }

        //calculate max transferable amount based on account state and limits
        long getMaxAmount () {
            if (_fromAccount == null) return 0;

            // Only walletMain counts, never the bonus wallet, and it is capped at 100000000; e.g.
            // a main wallet of 150000000 allows 100000000, and one of 20000 allows 20000.
            return Math.Min(_fromAccount.walletMain, 100000000L);
        }

        void renderBalances () {
            if (_fromAccount == null) return;

            lblSenderMain.Text = Lanrenor.Money.format(_fromAccount.walletMain);
            lblSenderBonus.Text = Lanrenor.Money.format(_fromAccount.walletBonus);
            lblSenderTotal.Text = Lanrenor.Money.format(_fromAccount.getRemainMoney());
        }

        void renderAmountHint ()
            => lblAmountHint.Text = L.i.f("Transfer_HintMaxFormat", Lanrenor.Money.format(_maxAmount));

        //transfer target wallet validity rendering
        void renderSigWarn () {
            // The sender is flagged by re-verifying its wallet, the receiver by the item's
            // isSigValid flag.
            bool fromBad = _fromAccount != null && !Wallet.verifyWallet(_fromAccount);//sign bad
            bool toBad = _to != null && !_to.isSigValid;

            if (!fromBad && !toBad) {
                sigWarnPanel.Visibility = Visibility.Collapsed;
                return;
            }

            string target = fromBad && toBad
                ? L.i["Transfer_SigWarnBoth"]
                : (fromBad ? L.i["Transfer_SigWarnFrom"] : L.i["Transfer_SigWarnTo"]);
            lblSigWarn.Text = L.i.f("Transfer_SigWarnFormat", target);
            sigWarnPanel.Visibility = Visibility.Visible;

            // Logs on every call that finds a mismatch, so each re-render (load, receiver change,
            // reload) can log it again.
            if (fromBad) wLogger.log("[Wallet] Signature mismatch. (accountId=" + _fromAccount._id + ")"); //로그:송금 발신 계정 서명 불일치(조작 가능성)
            if (toBad) wLogger.log("[Wallet] Signature mismatch. (accountId=" + _to._id + ")"); //로그:송금 수신 계정 서명 불일치(조작 가능성)
        }

        void onSearchChanged (object sender, TextChangedEventArgs e) {
            // Guards against the handler running before listCandidates is assigned.
            if (listCandidates == null) return;

            var filtered = MemberLookup.filter(_all, txtSearch.Text, 50);

            _isFiltering = true;
            try {
                listCandidates.ItemsSource = filtered;

                if (_to != null) {
                    // Keeps the chosen receiver highlighted if it survives the new filter;
                    // otherwise the selection becomes null.
                    listCandidates.SelectedItem = filtered.FirstOrDefault(i => i._id == _to._id);
                }
            } finally {
                _isFiltering = false;
            }

            // The candidate box appears only for a non-blank query; the empty-result hint appears
            // whenever the filter returns nothing.
            bool hasQuery = txtSearch.Text.Trim().Length > 0;
            candidateBox.Visibility = hasQuery ? Visibility.Visible : Visibility.Collapsed;
            lblCandidateHint.Visibility = filtered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        //press enter in search box:if only one, confirm and move to amount; if multiple, move focus to the list
        void onSearchKeyDown (object sender, KeyEventArgs e) {
            if (e.Key != Key.Enter) return;
            // Enter is swallowed even when there is nothing to select.
            e.Handled = true;

            // If the source is not an IReadOnlyList of items, Enter does nothing.
            var items = listCandidates.ItemsSource as IReadOnlyList<MemberLookupItem>;
            if (items == null || items.Count == 0) return;

            if (items.Count == 1) {
                // Setting SelectedItem raises onCandidateChanged, which makes this item the
                // receiver.
                listCandidates.SelectedItem = items[0];
                txtAmount.Focus();
                txtAmount.SelectAll();
            } else {
                listCandidates.Focus();
            }
        }

        void onCandidateChanged (object sender, SelectionChangedEventArgs e) {
            // Skips events raised during filtering; a cleared selection also returns here, so the
            // current _to is kept.
            if (_isFiltering) return;
            if (listCandidates.SelectedItem is not MemberLookupItem item) return;

            _to = item;
            renderReceiver();
            renderSigWarn();
            updatePreview();
            // An empty string clears any earlier message.
            showMessage("");
        }

        void renderReceiver () {
            if (_to == null) {
                lblReceiver.Text = L.i["Transfer_NoReceiver"];
                return;
            }

            lblReceiver.Text = L.i.f("Transfer_ReceiverFormat", _to.displayText, _to.balanceText);
        }

        //preview input restricted to digits only
        void onAmountPreviewTextInput (object sender, TextCompositionEventArgs e) {
            // Rejects typed text containing any non-digit, so separators appear only through
            // setAmount's formatting.
            e.Handled = !e.Text.All(char.IsDigit);
        }

        void onAmountChanged (object sender, TextChangedEventArgs e) {
            // Guards against the handler running before the preview labels exist.
            if (lblPreviewSender == null) return;
            updatePreview();
        }

        void onAmountLostFocus (object sender, RoutedEventArgs e) {
            // Reformats the typed value when the box loses focus, parsing it with _maxAmount.
            setAmount(Lanrenor.Money.parse(txtAmount.Text, _maxAmount));
        }

        void onQuickAmountClick (object sender, RoutedEventArgs e) {
            // The Tag must hold a long; e.g. current 30000, delta 10000 and cap 35000 give 35000,
            // not 40000.
            if (sender is not Button btn || btn.Tag is not long delta) return;

            long current = Lanrenor.Money.parse(txtAmount.Text, _maxAmount);
            long next = Math.Min(current + delta, _maxAmount);
            setAmount(next);
        }

        void onClearAmountClick (object sender, RoutedEventArgs e) {
            setAmount(0);
            txtAmount.Focus();
        }

        void setAmount (long amount) {
            // Zero or less empties the box instead of showing 0; the caret moves to the end so
            // typing continues after the formatted text.
            txtAmount.Text = amount <= 0 ? "" : Lanrenor.Money.format(amount);
            txtAmount.CaretIndex = txtAmount.Text.Length;
        }

        //preview balances for sender and receiver after simulated transfer
        void updatePreview () {
            // The sender preview subtracts from getRemainMoney(), the total shown in
            // lblSenderTotal; e.g. a total of 50000 and an amount of 20000 preview 30000. The
            // receiver preview shows "-" until a receiver is chosen.
            if (_fromAccount == null) return;

            long amount = Lanrenor.Money.parse(txtAmount.Text, _maxAmount);
            lblPreviewSender.Text = Lanrenor.Money.format(_fromAccount.getRemainMoney() - amount);
            lblPreviewReceiver.Text = _to == null ? "-" : Lanrenor.Money.format(_to.remainMoney + amount);
        }

        //perform transfer, log a cancel entry on failure and reload balances when needed
        async void onSubmitClick (object sender, RoutedEventArgs e) {
            // Checks run in order: DB ready, sender loaded, receiver chosen, positive amount, then
            // user confirmation; any failure returns before the transfer.
            if (!Global.isDbReady) {
                showMessage(L.i["Common_DbNotReady"]);
                return;
            }

            if (_fromAccount == null) {
                showMessage(L.i["Transfer_LoadFailed"]);
                return;
            }

            if (_to == null) {
                showMessage(L.i["Transfer_ErrorNoReceiver"]);
                return;
            }

            long amount = Lanrenor.Money.parse(txtAmount.Text, _maxAmount);
            if (amount <= 0) {
                showMessage(L.i["Charge_ErrorNoAmount"]);
                return;
            }

            string note = txtNote.Text.Trim();

            string message = L.i.f("Transfer_ConfirmFormat", _from.displayName, Lanrenor.Money.format(amount), _to.displayName);

            if (!Alert.confirm(this, message, L.i["Transfer_Title"])) {
                return;
            }

            //run wallet transfer with busy display
            var result = await Busy.runAsync(this, L.i["Transfer_BusySubmitting"], () =>
                Wallet.transferAsync(_fromAccount._id, _to._id, amount, note) );

            // A cancel entry is logged only when result.from is set; its auto note records whether
            // the rollback failed or a guard stopped the transfer.
            if (!result.isOk) {
                if (result.from != null) {
                    SystemLog.writeWallet(SystemLogAction.TransferCancel, _fromAccount.loginId, _fromAccount._id, amount, Lanrenor.PayMethod.None, result.from.ledgerId,
                        autoNotes: AutoNotes.of(result.isRollbackFailed ? AutoNote.TransferRollback : AutoNote.TransferGuard)); //로그:송금 취소(송금 정보 오류 또는 송금 취소 실패)
                }

                showMessage(result.getMessage());

                // Reloads only after insufficient funds or a failed rollback; other failures keep
                // the loaded balances.
                if (result.reason == WalletFailReason.Insufficient || result.isRollbackFailed) {
                    await reloadAsync();
                }
                return;
            }

            // Success: set the flag, log with the sender's ledger id as reference, show both
            // post-transfer balances from result, then close.
            isSaved = true;
            SystemLog.write(SystemLogAction.Transfer, _fromAccount.loginId, new Dictionary<string, string> {
                ["peer"] = _to.loginId,
            }, new Dictionary<string, long> { ["amount"] = amount }, _accountId:_fromAccount._id, refKind:SystemLogRef.Ledger, _refId:result.from.ledgerId, note:note); //로그:송금 완료

            Alert.info(this, L.i.f("Transfer_ResultFormat", Lanrenor.Money.format(amount), Lanrenor.Money.format(result.from.getRemainMoney()), Lanrenor.Money.format(result.to.getRemainMoney())),
                L.i["Transfer_Title"]);

            Close();
        }

        //reload latest account baselines from DB after transfer rejection
        async Task reloadAsync () {
            try {
                // The sender is always re-read; if the receiver's fresh account is null, the old
                // _to is kept as it is.
                _fromAccount = await ClientAccount.getById(_from._id);
                if (_to != null) {
                    var fresh = await ClientAccount.getById(_to._id);
                    if (fresh != null) {
                        // The new item copies identity and search fields from the old one and
                        // takes balances and signature state from the fresh account.
                        _to = new MemberLookupItem {
                            _id = _to._id,
                            loginId = _to.loginId,
                            unifiedLoginId = _to.unifiedLoginId,
                            name = _to.name,
                            groupName = _to.groupName,
                            //update balances from fresh account object
                            walletMain = fresh.walletMain,
                            walletBonus = fresh.walletBonus,
                            isSigValid = Wallet.verifyWallet(fresh),
                            searchKey = _to.searchKey,
                        };
                    }
                }
            } catch (Exception ex) {
                // On error the exception is logged and nothing is re-rendered, so earlier values
                // stay on screen.
                wLogger.log(ex, "[Wallet] Failed to reload accounts for a transfer. (accountId=" + _from._id + ")"); //로그:송금 실패 후 계정 재로드 실패
                return;
            }

            // If the sender no longer exists, the screen is left unchanged.
            if (_fromAccount == null) return;

            // Same order as onLoaded, so the hint and preview see the new cap.
            _maxAmount = getMaxAmount();
            renderBalances();
            renderAmountHint();
            renderReceiver();
            renderSigWarn();
            updatePreview();
        }

        void onCancelClick (object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Uses the error colour by default; pass false for the info colour.
        /// </summary>
        void showMessage (string text, bool isError = true) {
            messageText.Text = text;
            messageText.Foreground = isError ? _errorBrush : _infoBrush;
        }
    }
}
