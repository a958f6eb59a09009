/*
 * The window applies one wallet operation to a single client account: a charge, a charge revoke, a
 * bonus, a bonus revoke or a refund. The constructor picks a ModeInfo bundle of localized texts
 * and flags for the mode and relabels the controls. The Loaded handler then reads the account and
 * computes the input ceiling from the balances, the refundable remainder and the session reserve,
 * after which it fills in any preset or refund values. Each edit to the amount refreshes a preview
 * of the resulting total. Submit asks for confirmation, runs the matching Wallet call, and on
 * success records isSaved, savedLedgerId and savedAmount before closing.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

using Lanrenor;

using BelvoVex.Controls;
using BelvoVex.Models;
using BelvoVex.Utils;

using MongoDB.Driver;

using norveRio;

namespace BelvoVex.Windows;

public partial class ChargeWindow : Window
{
    private readonly ChargeTarget _target;
    private readonly ChargeMode _mode;
    private readonly ModeInfo _info;
    private readonly RefundSource? _refund;
    private readonly ChargePreset? _preset;
    /// <summary>
    /// Null until onLoaded reads the account; balance-dependent methods return early or use zero
    /// while it stays null.
    /// </summary>
    private ClientAccount? _account;

    /// <summary>
    /// Upper bound for the amount field, recomputed by getMaxAmount after each load and reload;
    /// zero or less blocks a decrease outright.
    /// </summary>
    private long _maxAmount;
    /// <summary>
    /// Refundable remainder of the original transaction; zero in every mode but Refund.
    /// </summary>
    private long _refundable;
    /// <summary>
    /// Session reserve taken off a revoke's capacity; set only for the two revoke modes, zero
    /// otherwise.
    /// </summary>
    private long _reserve;

    /// <summary>
    /// Read by the caller after the window closes; these three are set only after a successful
    /// Wallet call.
    /// </summary>
    public bool isSaved { get; private set; }
    public string savedLedgerId { get; private set; } = "";
    public long savedAmount { get; private set; }

    /// <summary>
    /// Refund mode without a source transaction is rejected before any field is set, because the
    /// refund subtitle, the refundable remainder and the ledger reference passed to the refund all
    /// read _refund. Texts are applied here, while the asynchronous account read waits for Loaded.
    /// </summary>
    public ChargeWindow(ChargeTarget target, ChargeMode mode, RefundSource? refund = null, ChargePreset? preset = null)
    {
        InitializeComponent();

        if (mode == ChargeMode.Refund && refund == null)
            throw new ArgumentNullException(nameof(refund),
                "ChargeMode.Refund requires the original transaction.");

        _target = target;
        _mode = mode;
        _info = getModeInfo(mode);
        _refund = refund;
        _preset = preset;

        applyMode();
        Loaded += onLoaded;
    }

    /// <summary>
    /// usesMethod shows the payment method panel; isDecrease marks the modes capped by the balance.
    /// A mode without a case throws here, so a new ChargeMode also needs an arm in runAsync.
    /// </summary>
    private static ModeInfo getModeInfo(ChargeMode mode)
    {
        switch (mode)
        {
            case ChargeMode.Charge:
                return new ModeInfo
                {
                    title = L.i["Charge_TitleCharge"],
                    subtitle = L.i["Charge_SubtitleCharge"],
                    submit = L.i["Charge_SubmitCharge"],
                    busy = L.i["Charge_BusyCharge"],
                    previewLabel = L.i["Charge_PreviewCharge"],
                    confirmFormat = L.i["Charge_ConfirmChargeFormat"],
                    resultFormat = L.i["Charge_ResultChargeFormat"],
                    usesMethod = true
                };
            case ChargeMode.ChargeRevoke:
                return new ModeInfo
                {
                    title = L.i["Charge_TitleChargeRevoke"],
                    subtitle = L.i["Charge_SubtitleChargeRevoke"],
                    submit = L.i["Charge_SubmitRevoke"],
                    busy = L.i["Charge_BusyRevoke"],
                    previewLabel = L.i["Charge_PreviewRevoke"],
                    confirmFormat = L.i["Charge_ConfirmChargeRevokeFormat"],
                    resultFormat = L.i["Charge_ResultChargeRevokeFormat"],
                    usesMethod = true,
                    isDecrease = true
                };
            case ChargeMode.Bonus:
                return new ModeInfo
                {
                    title = L.i["Charge_TitleBonus"],
                    subtitle = L.i["Charge_SubtitleBonus"],
                    submit = L.i["Charge_SubmitCharge"],
                    busy = L.i["Charge_BusyBonus"],
                    previewLabel = L.i["Charge_PreviewCharge"],
                    confirmFormat = L.i["Charge_ConfirmBonusFormat"],
                    resultFormat = L.i["Charge_ResultBonusFormat"],
                    usesBonusWallet = true
                };
            case ChargeMode.BonusRevoke:
                return new ModeInfo
                {
                    title = L.i["Charge_TitleBonusRevoke"],
                    subtitle = L.i["Charge_SubtitleBonusRevoke"],
                    submit = L.i["Charge_SubmitRevoke"],
                    busy = L.i["Charge_BusyRevoke"],
                    previewLabel = L.i["Charge_PreviewRevoke"],
                    confirmFormat = L.i["Charge_ConfirmBonusRevokeFormat"],
                    resultFormat = L.i["Charge_ResultBonusRevokeFormat"],
                    usesBonusWallet = true,
                    isDecrease = true
                };
            case ChargeMode.Refund:
                return new ModeInfo
                {
                    title = L.i["Charge_TitleRefund"],
                    subtitle = L.i["Charge_SubtitleRefund"],
                    submit = L.i["Charge_SubmitRefund"],
                    busy = L.i["Charge_BusyRefund"],
                    previewLabel = L.i["Charge_PreviewRefund"],
                    confirmFormat = L.i["Charge_ConfirmRefundFormat"],
                    resultFormat = L.i["Charge_ResultRefundFormat"],
                    usesMethod = true,
                    isDecrease = true
                };
            default:
                throw new NotSupportedException($"ChargeMode.{mode} is not implemented yet.");
        }
    }

    public static string getTitle(ChargeMode mode)
        => getModeInfo(mode).title;

    /// <summary>
    /// Both bonus modes share one key, and any mode without its own arm, Charge included, falls to
    /// the charge key.
    /// </summary>
    public static string getPermission(ChargeMode mode)
        => mode switch
        {
            ChargeMode.ChargeRevoke => "wallet.chargeRevoke",
            ChargeMode.Bonus or ChargeMode.BonusRevoke => "wallet.bonus",
            ChargeMode.Refund => "wallet.refund",
            _ => "wallet.charge",
        };

    /// <summary>
    /// Refund also lowers the balance but is not a revoke, so it never reads the session reserve.
    /// </summary>
    private bool isRevoke => _mode == ChargeMode.ChargeRevoke || _mode == ChargeMode.BonusRevoke;

    // ──────────────────────────────────────────────────────────────
    // Initialization
    // ──────────────────────────────────────────────────────────────

    private void applyMode()
    {
        Title = _info.title;
        lblTitle.Text = _info.title;
        lblSubtitle.Text = _info.subtitle;
        btnSubmit.Content = _info.submit;
        lblPreviewLabel.Text = _info.previewLabel;

        // Hidden for both bonus modes, which pass PayMethod.None to the wallet.
        methodPanel.Visibility = _info.usesMethod ? Visibility.Visible : Visibility.Collapsed;

        // Each quick button carries its unit as a long value plus formatted text;
        // onQuickAmountClick relies on that long type.
        listQuickAmounts.ItemsSource = Prirafen.getChargeUnits()
            .Select(i => new QuickAmountItem { value = i, text = Money.formatUnit(i) })
            .ToList();

        // Only a refund with a source goes on to the refund-specific subtitle and method.
        if (_mode != ChargeMode.Refund || _refund == null)
            return;

        // Replaces the generic subtitle with the original payment's local time, amount and method
        // name.
        lblSubtitle.Text = L.i.f("Charge_RefundSubtitleFormat",
            _refund.recordDate.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
            Money.format(_refund.amount),
            Ledger.getMethodName((int)_refund.originalMethod));

        // Preselect the method the original payment was made with.
        setMethod(_refund.originalMethod);
    }

    /// <summary>
    /// Any method other than Bank or Card, None included, selects Cash, so one radio is always
    /// checked.
    /// </summary>
    private void setMethod(PayMethod method)
    {
        switch (method)
        {
            case PayMethod.Bank:
                radioBank.IsChecked = true;
                break;
            case PayMethod.Card:
                radioCard.IsChecked = true;
                break;
            default:
                radioCash.IsChecked = true;
                break;
        }
    }

    private async void onLoaded(object sender, RoutedEventArgs e)
    {
        var groupName = _target.groupName;

        // The group is appended only when it is non-empty and not "-", giving "displayName ·
        // groupName".
        lblTarget.Text = groupName.Length > 0 && groupName != "-"
            ? _target.displayName + " · " + groupName
            : _target.displayName;

        // Without a database the account is never read, so _account stays null and submit stays
        // disabled.
        if (!Global.isDbReady)
        {
            showMessage(L.i["Common_DbNotReady"]);
            btnSubmit.IsEnabled = false;
            return;
        }

        try
        {
            // A load exception is logged and disables submit; a null result means no account has
            // that id.
            _account = await Busy.runAsync(this, L.i["Charge_BusyLoadingMember"],
                () => ClientAccount.getById(_target._id));
        }
        catch (Exception ex)
        {
            wLogger.log(ex, $"[Wallet] Failed to load an account. (accountId={_target._id})");
            showMessage(L.i["Charge_MemberLoadFailed"]);
            btnSubmit.IsEnabled = false;
            return;
        }

        if (_account == null)
        {
            showMessage(L.i["Charge_MemberNotFound"]);
            btnSubmit.IsEnabled = false;
            return;
        }

        // A failed check only shows the warning panel and logs it; the operation can still
        // proceed.
        if (!Wallet.verifyWallet(_account))
        {
            sigWarnPanel.Visibility = Visibility.Visible;
            wLogger.log($"[Wallet] Signature mismatch. (accountId={_account._id})");
        }

        // Order matters: getMaxAmount reads _refundable and _reserve, so both are set before it
        // runs.
        _refundable = _refund?.refundableAmount ?? 0L;
        _reserve = isRevoke ? Wallet.getSessionReserve(_account._id) : 0L;
        _maxAmount = getMaxAmount();

        // Runs after the ceiling is known so the preset amount is clipped to it.
        applyPreset();

        // Refunding normally means returning the payment in full.
        if (_mode == ChargeMode.Refund && _maxAmount > 0)
            setAmount(_maxAmount);

        renderBalances();
        renderAmountHint();
        updatePreview();

        // Arms are tested in order. A refund first tells a fully refunded transaction apart from
        // an empty main wallet, then a revoke limited by the reserve gets its own text, then an
        // empty bonus wallet, and anything else reports no balance.
        if (_info.isDecrease && _maxAmount <= 0)
        {
            var message = _mode switch
            {
                ChargeMode.Refund         => _refund?.refundableAmount <= 0L
                                                 ? L.i["Charge_AlreadyRefunded"]
                                                 : L.i["Charge_NoRefundableBalance"],
                _ when isReserveBound()   => L.i["Charge_NoBalanceInUse"],
                ChargeMode.BonusRevoke    => L.i["Charge_NoBonusBalance"],
                _                         => L.i["Charge_NoBalance"],
            };

            showMessage(message);
            btnSubmit.IsEnabled = false;
            return;
        }

        // Focus comes last; selecting prefilled text lets the first keystroke replace it.
        txtAmount.Focus();

        if (txtAmount.Text.Length > 0)
            txtAmount.SelectAll();
    }

    private void applyPreset()
    {
        if (_preset == null)
            return;

        // A preset of 50,000 against a 30,000 ceiling puts 30,000 in the field.
        setAmount(Math.Min(_preset.amount, _maxAmount));

        if (_info.usesMethod)
            setMethod(_preset.method);

        // An empty preset note leaves the field as it is.
        if (_preset.note.Length > 0)
            txtNote.Text = _preset.note;
    }

    // ──────────────────────────────────────────────────────────────
    // Input ceiling
    // ──────────────────────────────────────────────────────────────

    private long getMaxAmount()
    {
        // With no account nothing can be entered.
        if (_account == null)
            return 0L;

        // Increases get a fixed per-entry ceiling of 100,000,000, the same figure renderAmountHint
        // shows.
        if (!_info.isDecrease)
            return 100000000L;

        var balance = getDisplayBalance();

        // A refund is capped by both the refundable remainder and the main wallet.
        if (_mode == ChargeMode.Refund)
            return Math.Min(_refundable, balance.main);

        // Capacity is the smaller of the wallet cap and the total balance less the reserve. For
        // example, a ChargeRevoke with main 10,000, bonus 5,000 and reserve 12,000 gives
        // min(10,000, 3,000) = 3,000.
        var capacity = Math.Min(getWalletCap(balance),
            balance.main + balance.bonus - _reserve);

        // A reserve larger than both wallets would give a negative capacity, which is floored at
        // zero.
        return capacity > 0 ? capacity : 0L;
    }

    /// <summary>
    /// The portion a revoke can deduct from one wallet. A bonus revoke is also
    /// limited to the account's net paid bonus.
    /// </summary>
    private long getWalletCap((long main, long bonus) balance)
    {
        // Every mode except BonusRevoke is capped by the main wallet.
        if (_mode != ChargeMode.BonusRevoke)
            return balance.main;

        // For example, bonus 8,000 with bonusPaidNet 5,000 caps a bonus revoke at 5,000; a missing
        // account counts as zero.
        return Math.Min(balance.bonus, _account?.bonusPaidNet ?? 0L);
    }

    /// <summary>
    /// True only when the in-use reserve is what limits the amount. Kept separate
    /// from the balance caps, so the hint can say which one bound.
    /// </summary>
    private bool isReserveBound()
    {
        if (!isRevoke || _reserve <= 0L)
            return false;

        var balance = getDisplayBalance();

        // Compares against the stored _maxAmount, so it must run after getMaxAmount. In the 3,000
        // example, 3,000 is below the 10,000 wallet cap, so the reserve is the binding limit.
        return _maxAmount < getWalletCap(balance);
    }

    private void renderBalances()
    {
        if (_account == null)
            return;

        var balance = getDisplayBalance();

        lblCurrentMain.Text = Money.format(balance.main);
        lblCurrentBonus.Text = Money.format(balance.bonus);
        // The total is main plus bonus, matching the figure updatePreview starts from.
        lblCurrentTotal.Text = Money.format(balance.main + balance.bonus);
    }

    private void renderAmountHint()
    {
        // An increase is only limited by the per-entry ceiling.
        if (!_info.isDecrease)
        {
            lblAmountHint.Text = L.i.f("Charge_HintMaxPerOnceFormat", Money.format(100000000L));
            return;
        }

        var balance = getDisplayBalance();

        // When the main wallet is smaller than the refundable remainder, name both figures.
        if (_mode == ChargeMode.Refund && _account != null && _refundable > balance.main)
        {
            // For example, a refundable 20,000 against a main wallet of 12,000 shows a 12,000
            // ceiling along with both figures.
            lblAmountHint.Text = L.i.f("Charge_HintMaxRefundFormat",
                Money.format(_maxAmount), Money.format(_refundable), Money.format(balance.main));

            return;
        }

        // The in-use reserve is named only when it is what actually limits the amount.
        lblAmountHint.Text = isReserveBound()
            ? L.i.f("Charge_HintMaxInUseFormat", Money.format(_maxAmount), Money.format(_reserve))
            : L.i.f("Charge_HintMaxFormat", Money.format(_maxAmount));
    }

    // ──────────────────────────────────────────────────────────────
    // Amount input
    // ──────────────────────────────────────────────────────────────

    private void onAmountPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Blocks typed input containing any non-digit, so separators and signs cannot be typed in
        // directly.
        e.Handled = !e.Text.All(char.IsDigit);
    }

    private void onAmountChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Runs while InitializeComponent registers the handler, before the later
        // widgets are bound.
        if (lblPreviewValue == null)
            return;

        updatePreview();
    }

    private void onAmountLostFocus(object sender, RoutedEventArgs e)
    {
        // Reparses and redraws the field with separators; a value that parses to zero or less
        // clears it.
        setAmount(Money.parse(txtAmount.Text, _maxAmount));
    }

    private void onQuickAmountClick(object sender, RoutedEventArgs e)
    {
        // Ignores senders that are not Buttons and tags that are not a boxed long.
        if (sender is not System.Windows.Controls.Button btn || btn.Tag is not long value)
            return;

        var current = Money.parse(txtAmount.Text, _maxAmount);

        // Quick buttons add to the current amount: 30,000 plus a 10,000 button under a 35,000
        // ceiling gives 35,000.
        setAmount(Math.Min(current + value, _maxAmount));
    }

    private void onClearAmountClick(object sender, RoutedEventArgs e)
    {
        // Zero clears the field, since setAmount writes an empty string for non-positive amounts.
        setAmount(0);
        txtAmount.Focus();
    }

    /// <summary>
    /// Redraws the field with thousands separators in edit mode too, so the typed
    /// figure is easy to count.
    /// </summary>
    private void setAmount(long amount)
    {
        txtAmount.Text = amount <= 0 ? "" : Money.format(amount);
        // Moves the caret to the end so further typing appends after the redrawn text.
        txtAmount.CaretIndex = txtAmount.Text.Length;
    }

    // ──────────────────────────────────────────────────────────────
    // Preview
    // ──────────────────────────────────────────────────────────────

    private void updatePreview()
    {
        if (_account == null)
            return;

        var amount = Money.parse(txtAmount.Text, _maxAmount);

        var balance = getDisplayBalance();

        // The preview is the combined total after the operation. Main 10,000 and bonus 5,000 with
        // a 3,000 revoke shows 12,000, even in the bonus modes.
        var preview = balance.main + balance.bonus + (_info.isDecrease ? -amount : amount);

        lblPreviewValue.Text = Money.format(preview);
    }

    /// <summary>
    /// Main and bonus balances of the loaded account, or zero when none is loaded.
    /// </summary>
    private (long main, long bonus) getDisplayBalance()
    {
        return _account == null
            ? (0L, 0L)
            : (_account.walletMain, _account.walletBonus);
    }

    // ──────────────────────────────────────────────────────────────
    // Apply
    // ──────────────────────────────────────────────────────────────

    private async void onSubmitClick(object sender, RoutedEventArgs e)
    {
        // Database readiness and the account are checked again here because submit may run long
        // after loading.
        if (!Global.isDbReady)
        {
            showMessage(L.i["Common_DbNotReady"]);
            return;
        }

        if (_account == null)
        {
            showMessage(L.i["Charge_MemberLoadFailed"]);
            return;
        }

        var amount = Money.parse(txtAmount.Text, _maxAmount);

        // An empty field parses to zero or less and is rejected before any confirmation.
        if (amount <= 0)
        {
            showMessage(L.i["Charge_ErrorNoAmount"]);
            return;
        }

        var note = txtNote.Text.Trim();

        // None when the panel is hidden; otherwise Bank, then Card, and Cash as the fallback.
        var method = !_info.usesMethod ? Lanrenor.PayMethod.None
            : (radioBank.IsChecked == true) ? Lanrenor.PayMethod.Bank
            : (radioCard.IsChecked == true) ? Lanrenor.PayMethod.Card
            : Lanrenor.PayMethod.Cash;

        // confirmFormat takes the display name as its first placeholder and the formatted amount
        // as its second.
        var confirm = string.Format(_info.confirmFormat, _target.displayName, Money.format(amount));

        // Declining returns with nothing written and the window left open.
        if (!Alert.confirm(this, confirm, _info.title))
            return;

        var result = await Busy.runAsync(this, _info.busy, () => runAsync(method, amount, note));

        if (!result.isOk)
        {
            // A revoke refused for lack of room gets its own message.
            showMessage(result.reason == WalletFailReason.NoRoom && isRevoke
                ? L.i["Charge_FailNoRoomRevoke"]
                : result.getMessage());

            // The conflict can be caused by a parallel transaction against the same
            // account - re-read so the user decides on current figures.
            if (result.reason == WalletFailReason.Insufficient
                || result.reason == WalletFailReason.RefundExceeded
                || result.reason == WalletFailReason.NoRoom)
            {
                // Only these three reasons trigger a reload; other failures keep the figures
                // already shown.
                await reloadAccountAsync();
            }

            return;
        }

        // Set only on this path, so a closed window with isSaved false means nothing was recorded
        // here.
        isSaved = true;
        savedLedgerId = result.ledgerId;
        savedAmount = amount;

        // resultFormat takes the amount first and the remaining money from the result second.
        Alert.info(this, string.Format(_info.resultFormat,
            Money.format(amount), Money.format(result.getRemainMoney())), _info.title);

        Close();
    }

    /// <summary>
    /// Only Charge and ChargeRevoke pass the preset's auto notes, and Refund passes the original
    /// ledger id. The null-forgiving uses rely on onSubmitClick's account check and the
    /// constructor's refund check.
    /// </summary>
    private Task<WalletResult> runAsync(PayMethod method, long amount, string note)
    {
        return _mode switch
        {
            ChargeMode.Charge       => Wallet.chargeAsync(_account!._id, method, amount, note, _preset?.autoNotes),
            ChargeMode.ChargeRevoke => Wallet.chargeRevokeAsync(_account!._id, method, amount, note, _preset?.autoNotes),
            ChargeMode.Bonus        => Wallet.bonusAsync(_account!._id, amount, note),
            ChargeMode.BonusRevoke  => Wallet.bonusRevokeAsync(_account!._id, amount, note),
            ChargeMode.Refund       => Wallet.refundAsync(_account!._id, method, amount, note, _refund!._refLedgerId, null),
            _ => throw new NotSupportedException($"ChargeMode.{_mode} is not implemented yet."),
        };
    }

    /// <summary>
    /// Recomputes the reserve and ceiling in the same order as onLoaded, after the refundable
    /// remainder is re-read from the ledger.
    /// </summary>
    private async Task reloadAccountAsync()
    {
        try
        {
            _account = await ClientAccount.getById(_target._id);

            if (_mode == ChargeMode.Refund && _refund != null)
                _refundable = await Ledger.getRefundableById(_refund._refLedgerId);
        }
        catch (Exception ex)
        {
            wLogger.log(ex, $"[Wallet] Failed to reload an account. (accountId={_target._id})");
            // On an exception the previous figures stay on screen and are not recomputed.
            return;
        }

        if (_account == null)
            return;

        _reserve = isRevoke ? Wallet.getSessionReserve(_account._id) : 0L;
        _maxAmount = getMaxAmount();

        renderBalances();
        renderAmountHint();
        updatePreview();
    }

    private void onCancelClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void showMessage(string text, bool isError = true)
    {
        messageText.Text = text;
        // Every call in this window uses the default, so messages show in the error colour.
        messageText.Foreground = isError ? _errorBrush : _infoBrush;
    }

    /// <summary>
    /// Both brushes are static and shared by every ChargeWindow instance.
    /// </summary>
    private static readonly Brush _errorBrush =
        new SolidColorBrush(Color.FromRgb(224, 82, 82));

    private static readonly Brush _infoBrush =
        new SolidColorBrush(Color.FromRgb(67, 160, 71));

    /// <summary>
    /// Texts and flags that differ between the charge modes.
    /// </summary>
    private sealed class ModeInfo
    {
        public string title = "";
        public string subtitle = "";
        public string submit = "";
        public string busy = "";
        public string previewLabel = "";
        public string confirmFormat = "";
        public string resultFormat = "";
        /// <summary>
        /// Controls the method panel, whether a preset's method is applied, and whether a method
        /// other than None reaches the wallet.
        /// </summary>
        public bool usesMethod;
        public bool usesBonusWallet;
        /// <summary>
        /// Selects the balance-bound ceiling, the sign in the preview, the hint wording and the
        /// no-room check in onLoaded.
        /// </summary>
        public bool isDecrease;
    }
}
