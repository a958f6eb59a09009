using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using BelvoVex.Controls;
using BelvoVex.Models;
using BelvoVex.Utils;
using norveRio;

namespace BelvoVex.Windows;

/// <summary>
/// The login window.
/// </summary>
public partial class LoginWindow : Window, ILocalizable, IDarkWindow
{
    /// <summary>
    /// Whether languages are currently being loaded into the combo box
    /// Used to avoid triggering selection changed while loading languages
    /// </summary>
    bool _isLoadingLanguages = false;

    /// <summary>
    /// Notify icon for the tray icon
    /// </summary>
    wNotifyIcon? _notifyIcon = null;

    /// <summary>
    /// Tray menu for the exit command
    /// </summary>
    wNotifyIcon.Menu? _trayExitMenu = null;

    /// <summary>
    /// The key of the error message currently displayed (ex: Login_ErrorIdPwRequired)
    /// </summary>
    string _errorKey = "";

    /// <summary>
    /// Arguments of the above error message (for FmtService)
    /// </summary>
    object[] _errorArgs = [];

    /// <summary>
    /// Whether the window is navigating to another window (no confirmation needed)
    /// </summary>
    bool _isNavigating = false;

    /// <summary>
    /// Whether the counter is locked.
    /// Set when the offline period granted by the host license expired.
    /// Unlike the re-authentication, this lock restores automatically once the counter can connect to the host again.
    /// </summary>
    bool _isLeaseLocked = false;

    /// <summary>
    /// Whether the lease is being re-checked right now (to prevent overlapping re-checks)
    /// </summary>
    bool _isLeaseChecking = false;

    /// <summary>
    /// Timer that keeps re-checking the lease while the counter is locked
    /// </summary>
    DispatcherTimer? _leaseRetryTimer = null;

    /// <summary>
    /// How often (seconds) to re-check the lease while the counter is locked
    /// </summary>
    const int _leaseRetrySeconds = 60;

    /// <summary>
    /// Whether the last auto-login attempt has been canceled by the database problem and waits for its recovery
    /// </summary>
    bool _isAutoLoginWaitingDb = false;

    /// <summary>
    /// Whether a manual login is currently in progress.
    /// Login uses several awaits, so a second click (Enter) while the first login is still running would start another one and race with it.
    /// </summary>
    bool _isLoggingIn = false;

    public LoginWindow()
    {
        InitializeComponent();

        Loaded += onLoaded;
        Closing += onClosing;
        Closed += onClosed;
        DbHealth.changed += onDbHealthChanged;

        // The icon is null when the resource cannot be read; the tray is still created without
        // one.
        var icon = Application.GetResourceStream(new Uri("pack://application:,,,/BelvoVex;component/Resources/icon.ico"))?.Stream is { } iconStream ? new Icon(iconStream) : null;

        _trayExitMenu = new wNotifyIcon.Menu
        {
            title = L.i["Tray_Exit"],
            eventHandler = (_, _) => Dispatcher.BeginInvoke(shutdown),
        };

        _notifyIcon = new wNotifyIcon(this, icon, null, "BelvoVex",
        [
            new wNotifyIcon.Menu
            {
                title = "BelvoVex " + Global.version,
                icon = icon?.ToBitmap(),
                eventHandler = (_, _) => TrayHide.restore(this),
            },
            new wNotifyIcon.Menu { isSeparator = true },
            _trayExitMenu,
        ]);
    }

    // ///////////////
    // Event Handlers
    // ///////////////

    private void onClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Intercept the direct window close request
        // When navigating to another window or exiting the app, run normally
        if (!Global.isShuttingDown && !_isNavigating && !Global.isReauthNavigating)
        {
            // A plain close only hides the window to the tray; the notify icon stays alive.
            e.Cancel = true;
            TrayHide.request(this);
        }
        else
        {
            // The tray icon is disposed only on a real close, otherwise it would outlive the
            // window.
            _notifyIcon?.Dispose();
        }
    }

    /// <summary>
    /// DbHealth.changed is a static event, so it must be unsubscribed or the closed window would
    /// keep receiving updates.
    /// </summary>
    private void onClosed(object? sender, EventArgs e)
    {
        // Always runs when the window closes (login, exit, re-authentication, application exit)
        DbHealth.changed -= onDbHealthChanged;

        // Stop the lease re-check timer to prevent timers from running on a closed window after navigation
        _leaseRetryTimer?.Stop();
        _leaseRetryTimer = null;
    }

    private void shutdown()
    {
        // Tray exit triggers a shutdown so make sure it's intentional and log it
        if (!TrayConfirm.exit(this))
        {
            return;
        }

        wLogger.log("[Login] Shutdown requested from tray.");
        // Set before Shutdown so onClosing lets every window close instead of hiding it.
        Global.isShuttingDown = true;
        Application.Current.Shutdown();
    }

    private async void onLoaded(object sender, RoutedEventArgs e)
    {
        fillLanguages();

        autoLoginCheckBox.IsChecked = Global.settings.autoLogin;

        if (Global.settings.id.Length > 0)
        {
            idTextBox.Text = Global.settings.id;
        }

        if (Global.settings.pw.Length > 0)
        {
            pwBox.Password = Global.settings.pw;
        }

        // Device authorization is checked before anything else; background services start only
        // once the device is allowed.
        var result = await Busy.runAsync(this, L.i["Auth_BusyChecking"], DeviceAuth.refreshDeviceAuthAsync);
        wLogger.log($"[Login] Device auth refreshed. result={result}");

        if (result == DeviceAuth.Result.LeaseExpired)
        {
            // The offline period granted by the host license is over -> lock the counter until the host can be reached again
            enterLeaseLock();
            return;
        }

        // A hard failure has already opened the key entry window and closed this one, so returning
        // keeps services and auto login from starting.
        if (handleRefreshResult(result))
        {
            return;
        }

        // The device is allowed -> start the background services
        startServices();

        tryAutoLogin();
    }

    private void startServices()
    {
        // Cleared so jobs started here, including after a lease unlock, use the current system
        // time zone data.
        TimeZoneInfo.ClearCachedData();
        CounterServiceJob.start();
        Prirafen.initialize();
        StoreSync.start();
        SessionJob.start();
        BackupJob.start();
        PurgeJob.start();
    }

    private void tryAutoLogin()
    {
        // Runs on load, after a lease unlock and after database recovery; it needs both saved
        // credentials.
        if (Global.settings.autoLogin && Global.settings.id.Length > 0 && Global.settings.pw.Length > 0)
        {
            tryLogin(isAuto: true);
        }
    }

    private void enterLeaseLock()
    {
        _isLeaseLocked = true;

        wLogger.log("[Login] The counter is locked. The offline period is over.");
        showError("Login_ErrorLeaseLocked");

        // Stop the background jobs while the counter is locked
        JobControl.stop();

        // Keep re-checking the lease until the host can be reached again, and restore the lock automatically
        _leaseRetryTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(_leaseRetrySeconds) };
        // Background checks run without the busy overlay. If one overlaps a manual check it
        // returns false and simply waits for the next tick.
        _leaseRetryTimer.Tick += async (_, _) =>
        {
            // True also when the counter was already unlocked, so auto login may be attempted
            // again here.
            if (await retryLeaseAsync(showBusy: false))
            {
                // The device is allowed again -> log in automatically immediately
                tryAutoLogin();
            }
            // Still stuck by the license -> keep the counter locked and keep checking
        };
        _leaseRetryTimer.Start();

        Alert.info(this, L.i["Login_ReauthLeaseExpired"], L.i["Login_LeaseLockedTitle"]);
    }

    private async Task<bool> retryLeaseAsync(bool showBusy)
    {
        if (!_isLeaseLocked)
        {
            return true;
        }

        // A check already in flight returns false, so a login click during a timer check stops
        // instead of going on without a verified lease.
        if (_isLeaseChecking)
        {
            return false;
        }

        _isLeaseChecking = true;
        try
        {
            var result = showBusy
                ? await Busy.runAsync(this, L.i["Auth_BusyChecking"], DeviceAuth.refreshDeviceAuthAsync)
                : await DeviceAuth.refreshDeviceAuthAsync();

            // The lock flag is read again after the await because it can change while the refresh
            // runs. An unlocked counter counts as success.
            if (!_isLeaseLocked)
            {
                // Unlocked before a result
                return true;
            }

            if (result == DeviceAuth.Result.LeaseExpired)
            {
                // Host is still unreachable and offline period used up so the counter stays locked
                showError("Login_ErrorLeaseLocked");
                return false;
            }

            // Different license version / device removed -> need to redo license authentication
            if (handleRefreshResult(result))
            {
                return false;   // Messagebox to sign-in page
            }

            leaveLeaseLock(result);
            return true;
        }
        finally
        {
            _isLeaseChecking = false;
        }
    }

    private void leaveLeaseLock(DeviceAuth.Result result)
    {
        // The flag is cleared before hideError below, otherwise hideError would keep the lock
        // message on screen.
        _isLeaseLocked = false;
        // Stopping and dropping the timer also ends background re-checks when the unlock came from
        // a manual login check.
        _leaseRetryTimer?.Stop();
        _leaseRetryTimer = null;

        wLogger.log($"[Login] The counter is unlocked. (result={result})");

        hideError();

        // The normal counter jobs stopped when the counter was locked -> run them again
        startServices();
    }

    /// <summary>
    /// Confirms the database is usable for this counter before login
    /// </summary>
    private async Task<bool> ensureDbAsync(bool isAuto)
    {
        if (Global.isDbReady && !DbHealth.isDown)
        {
            return true;
        }

        // Try to connect again if a database is configured but its connection failed
        var connected = Global.isDbConfigured && await Busy.runAsync(this, L.i["Login_BusyDbCheck"], DbHealth.checkNowAsync);
        if (connected)
        {
            return true;
        }

        showError(dbErrorKey());

        // Try again automatically once the database is back to the Connected state
        if (isAuto)
        {
            // Only auto login waits for recovery; a manual login is retried by the user.
            _isAutoLoginWaitingDb = true;
        }

        return false;
    }

    private static string dbErrorKey()
    {
        if (Global.isDbConfigured == false)
        {
            return "Login_ErrorDbRequired";
        }

        // Relies on the Recovery enum order: every state up to and including Starting counts as
        // still recovering.
        if (Global.isDbLocal && DbHealth.recovery <= DbHealth.Recovery.Starting)
        {
            return "Login_ErrorDbRecovering";
        }

        return "Login_ErrorDbDown";
    }

    private static bool isDbErrorKey(string key)
    {
        return key == "Login_ErrorDbRequired" || key == "Login_ErrorDbRecovering" || key == "Login_ErrorDbDown";
    }

    /// <summary>
    /// React to database state changes while the login screen is shown
    /// </summary>
    private void onDbHealthChanged()
    {
        Dispatcher.BeginInvoke(() =>
        {
            // While the database is unusable, only an existing database message is replaced; other
            // messages such as invalid credentials or the lease lock stay as they are.
            if (!Global.isDbReady || DbHealth.isDown)
            {
                // Show the current state while the database is unusable
                if (isDbErrorKey(_errorKey))
                {
                    showError(dbErrorKey());
                }
                return;
            }

            // Clear the database related message and try auto login again once the database recovered
            if (isDbErrorKey(_errorKey))
            {
                // hideError does nothing while the lease is locked, so the lock message survives a
                // database recovery.
                hideError();
            }

            if (_isAutoLoginWaitingDb)
            {
                // Cleared before retrying; ensureDbAsync sets it again if the database fails once
                // more.
                _isAutoLoginWaitingDb = false;
                wLogger.log("[Login] The database is back. Resuming the auto login.");
                tryAutoLogin();
            }
        });
    }

    /// <summary>
    /// A host refresh result: true if handled, false if handling not needed
    /// When the result is a hard failure, remove the local key and show the key entry screen
    /// </summary>
    private bool handleRefreshResult(DeviceAuth.Result r)
    {
        var key = DeviceAuth.hardFailMessageKey(r);
        if (key == null)
        {
            return false;
        }

        Alert.info(this, L.i[key], L.i["Login_ReauthTitle"]);
        DeviceAuth.clearDeviceAuth();
        // Must be set before Close so onClosing lets the window close instead of hiding it to the
        // tray.
        _isNavigating = true;
        new AuthKeyWindow().Show();
        Close();
        return true;
    }

    /// <summary>
    /// Populate the language list
    /// </summary>
    private void fillLanguages()
    {
        var items = L.getList();
        if (items.Count == 0)
        {
            // Hide the selector if there are no translated languages
            languageComboBox.Visibility = Visibility.Collapsed;
            return;
        }

        // try/finally resets the flag even if binding the list throws.
        _isLoadingLanguages = true;
        try
        {
            languageComboBox.ItemsSource = items;
            // Setting SelectedValue raises SelectionChanged; the loading flag keeps that from
            // re-applying the current language.
            languageComboBox.SelectedValue = L.i.code;
        }
        finally
        {
            _isLoadingLanguages = false;
        }
    }

    public void applyLanguage()
    {
        // Refresh the current error message (args are kept for dynamic messages)
        if (_errorKey.Length > 0)
        {
            // Stored args are reused so formatted messages render again in the new language.
            showError(_errorKey, _errorArgs);
        }

        if (_trayExitMenu != null)
        {
            _trayExitMenu.title = L.i["Tray_Exit"];
        }
    }

    private void onLanguageSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignore selection changes while populating the list (initialization is not a user action)
        if (_isLoadingLanguages)
        {
            return;
        }

        if (languageComboBox.SelectedValue is not string code)
        {
            return;
        }

        LanguageSwitch.apply(code);
    }

    private async void tryLogin(bool isAuto = false)
    {
        if (_isLoggingIn)   // Already logging in -> one login at a time so later awaits do not run into race conditions
        {
            return;
        }

        _isLoggingIn = true;

        // A locked counter must pass a visible lease check first. False covers still locked, a
        // check already running, or a hard failure that left this window.
        if (_isLeaseLocked && await retryLeaseAsync(showBusy: true) == false)
        {
            // Every failed path resets the flag; a successful login leaves it set because the
            // window closes.
            _isLoggingIn = false;
            return;
        }

        if (await ensureDbAsync(isAuto) == false)
        {
            _isLoggingIn = false;
            return;
        }

        // The id is lowercased and trimmed, and both fields get the cleaned values written back,
        // so " Admin " becomes "admin" in the box.
        var id = idTextBox.Text.ToLower().Trim();
        var pw = pwBox.Password.Trim();
        idTextBox.Text = id;
        pwBox.Password = pw;


        if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(pw))
        {
            showError("Login_ErrorIdPwRequired");
            _isLoggingIn = false;
            return;
        }

        try
        {
            if (id == "admin" && await Account.exists(Account.F.Eq(a => a._id, "admin")) == false)
            {
                await Account.insert(new Account
                {
                    _id = "admin",
                    pw = Account.hashPassword("admin"),
                    registrationDate = DateTime.UtcNow
                });
            }

            var account = await Account.verifyAsync(id, pw);

            if (account == null)
            {
                showError("Login_ErrorInvalid");
                _isLoggingIn = false;
                return;
            }

            // Shift rules: a non-null result is the account that keeps this login from starting a shift
            var busyId = await ShiftService.admitAsync(account);
            if (busyId != null)
            {
                var busyAccount = await Account.getById(busyId);
                // Falls back to the raw id when the blocking account cannot be loaded.
                showError("Login_ErrorShiftBusyFormat", busyAccount?.getDisplayName() ?? busyId);
                _isLoggingIn = false;
                return;
            }

            Global.currentAccount = account;

            SystemLog.write(SystemLogAction.StaffLogin, account._id);

            wLogger.log($"[Login] Succeeded. (id={id})");
            saveSettingsAndOpen(id, pw);
        }
        catch (Exception ex)
        {
            wLogger.log(ex, $"[Login] Failed. (DB error)");
            showError("Login_ErrorDbFailed");
            _isLoggingIn = false;
        }
    }

    private void saveSettingsAndOpen(string id, string pw)
    {
        // IsChecked is nullable; null counts as unchecked.
        Global.settings.autoLogin = autoLoginCheckBox.IsChecked == true;

        if (Global.settings.autoLogin)
        {
            // Auto login -> remember the credentials for the next launch
            Global.settings.id = id;
            Global.settings.pw = pw;
        }
        else
        {
            // Manual login -> clear both fields
            Global.settings.id = "";
            Global.settings.pw = "";
        }

        Global.saveSettings();

        // Set before Close so onClosing does not cancel the close and hide to the tray.
        _isNavigating = true;

        var mainWindow = new MainWindow();
        Application.Current.MainWindow = mainWindow;
        mainWindow.Show();
        Close();
    }

    /// <summary>
    /// Show an error message below the form
    /// args are kept so applyLanguage() can re-render it when the language changes
    /// </summary>
    private void showError(string key, params object[] args)
    {
        // Key and args are stored before rendering so applyLanguage can rebuild the same message.
        _errorKey = key;
        _errorArgs = args;

        // Messages without args use a plain lookup; with args the text is formatted.
        errorText.Text = args.Length == 0 ? L.i[key] : L.i.f(key, args);
        errorText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Hide the error message
    /// </summary>
    private void hideError()
    {
        // While the counter is locked the error message (offline period over) must stay on screen
        if (_isLeaseLocked)
        {
            return;
        }

        _errorKey = "";
        _errorArgs = [];
        errorText.Visibility = Visibility.Collapsed;
    }

    private void onLoginClick(object sender, RoutedEventArgs e)
    {
        tryLogin();
    }

    private void onDbSettingsClick(object sender, RoutedEventArgs e)
    {
        new SystemSettingsWindow(dbOnly: true) { Owner = this }.ShowDialog();
    }

    private void onIdTextChanged(object sender, TextChangedEventArgs e)
    {
        hideError();
    }

    private void onPasswordChanged(object sender, RoutedEventArgs e)
    {
        // PasswordBox has no native placeholder so toggle a hint manually
        passwordPlaceholder.Visibility = pwBox.Password.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        hideError();
    }

    private void onMinimizeClick(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void onCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
