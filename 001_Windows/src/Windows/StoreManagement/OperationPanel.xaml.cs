using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BelvoVex.Controls;
using BelvoVex.Models;
using MongoDB.Driver;
using BelvoVex.Utils;

namespace BelvoVex.Windows.StoreManagement
{
    /// <summary>
    /// Operation panel in the store-management window: what the seat PCs let a
    /// member do by himself, the waiting times, the seat PCs' default language,
    /// auto-off and the emergency unlock. The end-warning popup minutes are kept
    /// here too, but their checkboxes are shown on the voice panel (popupWarn).
    /// </summary>
    public partial class OperationPanel : UserControl, ILocalizable
    {
        /// <summary>
        /// Raised when the default language of the seat PCs is picked, so the
        /// client panel's login preview follows it before it is saved.
        /// </summary>
        public event Action<string> clientDefaultLanguageChanged;

        /// <summary>The end-warning popup minutes (clientEndWarnMinutes).</summary>
        public EndWarnChoice popupWarn { get; } = new EndWarnChoice();

        private StoreLocal _saved = new StoreLocal();

        private bool _isFilling;

        public OperationPanel()
        {
            InitializeComponent();

            cmbClientLanguage.ItemsSource = ClientLanguages.getList();

            Loaded += onLoaded;
            IsVisibleChanged += onIsVisibleChanged;
        }

        private async void onLoaded(object sender, RoutedEventArgs e)
        {
            await loadAsync();
        }

        private async void onIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Left exactly as it is, until it is saved or cancelled.
            if (!IsVisible || !IsLoaded || hasDirty)
            {
                return;
            }
            await loadAsync();
        }

        public void applyLanguage()
        {
            popupWarn.applyLanguage();
        }

        private async System.Threading.Tasks.Task loadAsync()
        {
            if (!Global.isDbReady)
            {
                return;
            }
            string storeId = Global.settings.storeId;
            if (string.IsNullOrEmpty(storeId))
            {
                return;
            }

            StoreLocal store;
            try
            {
                store = await StoreLocal.getById(storeId);
            }
            catch (Exception ex)
            {
                norveRio.wLogger.log(ex, "[Operation] Failed to load the operation settings.");
                return;
            }
            _saved = store ?? new StoreLocal();

            fill();
            // The preview follows the saved default (fill does not raise it).
            clientDefaultLanguageChanged?.Invoke(clientDefaultLanguage);
        }

        /// <summary>
        /// Fills the controls from the last loaded (or saved) values.
        /// </summary>
        private void fill()
        {
            _isFilling = true;
            try
            {
                txtChargeWaitMinutes.Text = _saved.getChargeWaitMinutes().ToString();
                chkCanMoveSeatBySelf.IsChecked = _saved.getCanMoveSeatBySelf();
                txtSeatMoveWaitMinutes.Text = _saved.getSeatMoveWaitMinutes().ToString();
                chkCanEditMemberInfoBySelf.IsChecked = _saved.getCanEditMemberInfoBySelf();
                chkCanPauseBySelf.IsChecked = _saved.getCanPauseBySelf();
                txtPauseMinutes.Text = _saved.getPauseMinutes().ToString();
                chkCanScreenLockBySelf.IsChecked = _saved.getCanScreenLockBySelf();
                cmbClientLanguage.SelectedValue = _saved.getClientDefaultLanguage();
                chkClientKeepOnDisconnect.IsChecked = _saved.getClientKeepOnDisconnect();
                chkClientAutoOff.IsChecked = _saved.getClientAutoOff();
                txtClientAutoOffMinutes.Text = _saved.getClientAutoOffMinutes().ToString();
                radioUnlockAdmin.IsChecked = _saved.getClientUnlockUseAdmin();
                radioUnlockStore.IsChecked = !_saved.getClientUnlockUseAdmin();
                pwClientUnlock.Password = "";
                popupWarn.@set(_saved.getClientEndWarnMinutes());
            }
            finally
            {
                _isFilling = false;
            }
        }

        private static int readMinutes(TextBox box, int fallback, int min, int max)
        {
            return int.TryParse(box.Text.Trim(), out int value) ? Math.Clamp(value, min, max) : fallback;
        }

        private int chargeWaitMinutes => readMinutes(txtChargeWaitMinutes, _saved.getChargeWaitMinutes(), 0, 999);
        private int seatMoveWaitMinutes => readMinutes(txtSeatMoveWaitMinutes, _saved.getSeatMoveWaitMinutes(), 0, 999);
        private int pauseMinutes => readMinutes(txtPauseMinutes, _saved.getPauseMinutes(), StoreLocal.minPauseMinutes, StoreLocal.maxPauseMinutes);
        private int clientAutoOffMinutes => readMinutes(txtClientAutoOffMinutes, _saved.getClientAutoOffMinutes(), 0, StoreLocal.maxClientAutoOffMinutes);
        private string clientDefaultLanguage => (cmbClientLanguage.SelectedValue as string) ?? _saved.getClientDefaultLanguage();
        private bool clientUnlockUseAdmin => radioUnlockAdmin.IsChecked == true;

        /// <summary>
        /// Whether the choices still need to be saved.
        /// </summary>
        public bool hasDirty
        {
            get
            {
                return chargeWaitMinutes != _saved.getChargeWaitMinutes()
                    || (chkCanMoveSeatBySelf.IsChecked == true) != _saved.getCanMoveSeatBySelf()
                    || seatMoveWaitMinutes != _saved.getSeatMoveWaitMinutes()
                    || (chkCanEditMemberInfoBySelf.IsChecked == true) != _saved.getCanEditMemberInfoBySelf()
                    || (chkCanPauseBySelf.IsChecked == true) != _saved.getCanPauseBySelf()
                    || pauseMinutes != _saved.getPauseMinutes()
                    || (chkCanScreenLockBySelf.IsChecked == true) != _saved.getCanScreenLockBySelf()
                    || clientDefaultLanguage != _saved.getClientDefaultLanguage()
                    || (chkClientKeepOnDisconnect.IsChecked == true) != _saved.getClientKeepOnDisconnect()
                    || (chkClientAutoOff.IsChecked == true) != _saved.getClientAutoOff()
                    || clientAutoOffMinutes != _saved.getClientAutoOffMinutes()
                    || clientUnlockUseAdmin != _saved.getClientUnlockUseAdmin()
                    || pwClientUnlock.Password.Length > 0
                    || !popupWarn.selected.SequenceEqual(_saved.getClientEndWarnMinutes());
            }
        }

        /// <summary>
        /// Saves every setting this panel owns in the store's record.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> saveAsync()
        {
            if (!Global.isDbReady)
            {
                return !hasDirty;
            }
            if (!hasDirty)
            {
                return true;   // Nothing there to save.
            }

            string storeId = Global.settings.storeId;
            if (string.IsNullOrEmpty(storeId))
            {
                return false;
            }

            string unlockPw = pwClientUnlock.Password.Trim();
            if (!clientUnlockUseAdmin && unlockPw.Length == 0 && string.IsNullOrEmpty(_saved.clientUnlockPwHash))
            {
                // The store password was picked but never set: the seat PCs would have no way to unlock.
                Alert.info(Window.GetWindow(this), L.i["StoreOp_ClientUnlockPwRequired"]);
                return false;
            }

            StoreLocal next = new StoreLocal
            {
                chargeWaitMinutes = chargeWaitMinutes,
                canMoveSeatBySelf = chkCanMoveSeatBySelf.IsChecked == true,
                seatMoveWaitMinutes = seatMoveWaitMinutes,
                canEditMemberInfoBySelf = chkCanEditMemberInfoBySelf.IsChecked == true,
                canPauseBySelf = chkCanPauseBySelf.IsChecked == true,
                pauseMinutes = pauseMinutes,
                canScreenLockBySelf = chkCanScreenLockBySelf.IsChecked == true,
                clientDefaultLanguage = clientDefaultLanguage,
                clientKeepOnDisconnect = chkClientKeepOnDisconnect.IsChecked == true,
                clientAutoOff = chkClientAutoOff.IsChecked == true,
                clientAutoOffMinutes = clientAutoOffMinutes,
                clientUnlockUseAdmin = clientUnlockUseAdmin,
                clientUnlockPwHash = unlockPw.Length > 0 ? Lanrenor.ClientAccountCredential.hash(unlockPw) : _saved.clientUnlockPwHash,
                clientUnlockPwRevision = _saved.clientUnlockPwRevision + (unlockPw.Length > 0 ? 1 : 0),
                clientEndWarnMinutes = popupWarn.selected.ToList(),
            };

            try
            {
                var update = StoreLocal.U.Set(x => x.chargeWaitMinutes, next.chargeWaitMinutes)
                    .Set(x => x.canMoveSeatBySelf, next.canMoveSeatBySelf)
                    .Set(x => x.seatMoveWaitMinutes, next.seatMoveWaitMinutes)
                    .Set(x => x.canEditMemberInfoBySelf, next.canEditMemberInfoBySelf)
                    .Set(x => x.canPauseBySelf, next.canPauseBySelf)
                    .Set(x => x.pauseMinutes, next.pauseMinutes)
                    .Set(x => x.canScreenLockBySelf, next.canScreenLockBySelf)
                    .Set(x => x.clientDefaultLanguage, next.clientDefaultLanguage)
                    .Set(x => x.clientKeepOnDisconnect, next.clientKeepOnDisconnect)
                    .Set(x => x.clientAutoOff, next.clientAutoOff)
                    .Set(x => x.clientAutoOffMinutes, next.clientAutoOffMinutes)
                    .Set(x => x.clientUnlockUseAdmin, next.clientUnlockUseAdmin)
                    .Set(x => x.clientEndWarnMinutes, next.clientEndWarnMinutes);
                if (unlockPw.Length > 0)
                {
                    update = update.Set(x => x.clientUnlockPwHash, next.clientUnlockPwHash)
                        .Set(x => x.clientUnlockPwRevision, next.clientUnlockPwRevision);
                }
                await StoreLocal.updateOneById(storeId, true, update);
            }
            catch (Exception ex)
            {
                norveRio.wLogger.log(ex, "[Operation] Failed to save the operation settings.");
                return false;
            }

            // One log row per field, with the old and the new value.
            SystemLog.writeSettings(SettingsField.ChargeWaitMinutes, _saved.getChargeWaitMinutes(), next.getChargeWaitMinutes());
            SystemLog.writeSettings(SettingsField.CanMoveSeatBySelf, _saved.getCanMoveSeatBySelf() ? 1 : 0, next.getCanMoveSeatBySelf() ? 1 : 0);
            SystemLog.writeSettings(SettingsField.SeatMoveWaitMinutes, _saved.getSeatMoveWaitMinutes(), next.getSeatMoveWaitMinutes());
            SystemLog.writeSettings(SettingsField.CanEditMemberInfoBySelf, _saved.getCanEditMemberInfoBySelf() ? 1 : 0, next.getCanEditMemberInfoBySelf() ? 1 : 0);
            SystemLog.writeSettings(SettingsField.CanPauseBySelf, _saved.getCanPauseBySelf() ? 1 : 0, next.getCanPauseBySelf() ? 1 : 0);
            SystemLog.writeSettings(SettingsField.PauseMinutes, _saved.getPauseMinutes(), next.getPauseMinutes());
            SystemLog.writeSettings(SettingsField.CanScreenLockBySelf, _saved.getCanScreenLockBySelf() ? 1 : 0, next.getCanScreenLockBySelf() ? 1 : 0);
            SystemLog.writeSettings(SettingsField.ClientDefaultLanguage, _saved.getClientDefaultLanguage(), next.getClientDefaultLanguage());
            SystemLog.writeSettings(SettingsField.ClientKeepOnDisconnect, _saved.getClientKeepOnDisconnect() ? 1 : 0, next.getClientKeepOnDisconnect() ? 1 : 0);
            SystemLog.writeSettings(SettingsField.ClientAutoOff, _saved.getClientAutoOffWire(), next.getClientAutoOffWire());
            SystemLog.writeSettings(SettingsField.ClientUnlockMode, _saved.getClientUnlockUseAdmin() ? 1 : 0, next.getClientUnlockUseAdmin() ? 1 : 0);
            SystemLog.writeSettings(SettingsField.ClientUnlockPw, _saved.clientUnlockPwRevision, next.clientUnlockPwRevision);
            SystemLog.writeSettings(SettingsField.ClientEndWarnMinutes,
                Lanrenor.EndWarn.toMask(_saved.getClientEndWarnMinutes()), Lanrenor.EndWarn.toMask(next.getClientEndWarnMinutes()));

            _saved = next;
            norveRio.wLogger.log("[Operation] Saved the operation settings.");

            Prirafen.refreshClientCacheAsync();

            // Show the values just saved.
            fill();
            return true;
        }

        private void onNumberPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !e.Text.All(char.IsDigit);
        }

        private void onClientLanguageChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isFilling)
            {
                return;
            }
            if (cmbClientLanguage.SelectedValue is string code)
            {
                clientDefaultLanguageChanged?.Invoke(code);
            }
        }
    }
}
