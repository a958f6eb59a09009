using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace BelvoVex.Utils {
    /// <summary>
    /// Periodically syncs the store auth key and store info with the central server.
    /// - Call <see cref="start"/> after login to begin the background loop
    /// - Wake early on store/terminal changes via <see cref="wake"/> (e.g. auth → authenticated)
    /// - Call <see cref="stop"/> on shutdown (it simply stops, no release request)
    /// - Hard auth failure → authkey window + re-authenticate
    /// - Offline lease expired → back to the login window
    /// </summary>
    public static class StoreSync {
        /// <summary>Once every 10 minutes while online.</summary>
        private const int _successIntervalMs = 10 * 60 * 1000;

        /// <summary>Once every 60 seconds while the uplink is offline.</summary>
        private const int _offlineIntervalMs = 60 * 1000;

        /// <summary>Every 5 seconds while the counter info is not known yet.</summary>
        private const int _retryIntervalMs = 5 * 1000;

        /// <summary>Debounce window after being woken — extra requests arriving within it are folded into a single sync.</summary>
        private const int _wakeDebounceMs = 500;

        private static CancellationTokenSource? _cts;
        private static Task? _loop;
        private static volatile bool  _isRunning;
        private static bool           _isHalted;

        /// <summary>Background wake signal — released by <see cref="wake"/>.</summary>
        private static readonly SemaphoreSlim _wake    = new(0, 1);

        /// <summary>Serializes syncs triggered by the loop, by <see cref="wake"/>, or by <see cref="syncNowAsync"/>.</summary>
        private static readonly SemaphoreSlim _runGate = new(1, 1);

        /// <summary>
        /// Starts the background loop. Does nothing while a loop is still running.
        /// </summary>
        public static void start() {
            if (_loop != null && !_loop.IsCompleted) return;
            _isHalted  = false;
            _isRunning = true;
            _cts       = new CancellationTokenSource();
            _loop      = Task.Run(() => loop(_cts.Token));
            norveRio.wLogger.log("[StoreSync] Started.");
        }

        /// <summary>
        /// Stops the sync loop. Nothing is released on the server.
        /// </summary>
        public static void stop() {
            _isRunning = false;
            _cts?.Cancel();
            _cts = null;
            _loop = null;
        }

        /// <summary>
        /// Wakes the background loop so it syncs early instead of waiting for the next tick.
        /// If a wake is already pending, this one is folded into it.
        /// </summary>
        public static void wake() {
            try { _wake.Release(); }
            catch (SemaphoreFullException) { /* a wake is already pending and will serve this too */ }
        }

        /// <summary>
        /// Runs the sync once — right now — and gives back the outcome.
        /// If the background loop is mid-sync it is waited on instead of running a second copy.
        /// Stops the loop when the sync ended in a hard failure.
        /// </summary>
        public static async Task<DeviceAuth.Result> syncNowAsync() {
            var result = await runOnceAsync();
            if (_isHalted) stop();
            return result;
        }

        private static async Task loop(CancellationToken token) {
            try {
                while (!token.IsCancellationRequested) {
                    await waitOrWake(Global.currentCounter == null ? _retryIntervalMs
                                   : CentralStatus.isOffline ? _offlineIntervalMs
                                   : _successIntervalMs, token);

                    if (Global.isAuthenticated) {
                        await runOnceAsync();
                        // Once a hard failure hits (kicked to AuthKeyWindow / locked), quit the loop.
                        if (_isHalted) return;
                    }
                }
            }
            catch (OperationCanceledException) { /* stopped */ }
            catch (Exception ex) {
                norveRio.wLogger.log(ex, "[StoreSync] Loop terminated by error.");
            }
        }

        /// <summary>
        /// One sync, reporting what happened. Returns <see cref="DeviceAuth.Result.CentralUnreachable"/>
        /// without syncing once the loop has been halted.
        /// </summary>
        private static async Task<DeviceAuth.Result> runOnceAsync() {
            await _runGate.WaitAsync();
            try {
                if (_isHalted) return DeviceAuth.Result.CentralUnreachable;

                var result = await DeviceAuth.syncAsync();

                // Central host unreachable — make sure the lease is known before judging its expiry.
                if (result is DeviceAuth.Result.CentralUnreachable) {
                    await DeviceAuth.ensureLeaseKnownAsync();
                }

                switch (result) {
                    case DeviceAuth.Result.NotFound:
                    case DeviceAuth.Result.MacMismatch:
                    case DeviceAuth.Result.Disabled:
                        // Stop first so the loop cannot keep syncing while the dialog is up and the
                        // store services are being torn down.
                        _isHalted = true;
                        kickToAuthKey(result);
                        return result;

                    case DeviceAuth.Result.CentralUnreachable:
                        // The offline period is over — lock out.
                        if (DeviceAuth.isLeaseExpired) {
                            _isHalted = true;
                            lockForLeaseExpiry();
                            return result;
                        }
                        break;
                }

                // With the counter known, bring the store services up (unless stopping) and refresh the client cache.
                if (Global.currentCounter != null) {
                    if (_isRunning && !Global.isShuttingDown) {
                        Prirafen.initialize();
                    }
                    await Prirafen.refreshClientCacheAsync();
                }

                return result;
            }
            finally {
                _runGate.Release();
            }
        }

        /// <summary>
        /// Waits for a wake or until <paramref name="waitMs"/> passes, whichever comes first.
        /// After a wake, further wakes arriving within the debounce window are folded in.
        /// </summary>
        private static async Task waitOrWake(int waitMs, CancellationToken token) {
            var woken = await _wake.WaitAsync(waitMs, token);

            // The interval has passed without a wake — run the sync.
            if (!woken) return;

            // A wake arrived. Give the whole burst a moment to settle, then drain any wakes that
            // followed so they are served by this one sync.
            await Task.Delay(_wakeDebounceMs, token);

            while (await _wake.WaitAsync(0, token)) { }
        }

        private static void kickToAuthKey(DeviceAuth.Result result) {
            norveRio.wLogger.log($"[StoreSync] Hard auth failure ({result}). Kicking to re-activation.");

            // Pick the message based on the actual cause instead of always showing the generic copy
            var messageKey = DeviceAuth.hardFailMessageKey(result) ?? "Login_ReauthRequired";

            // Stop store services + clear state, so the next login goes through a clean re-authentication
            Prirafen.deinitialize();
            DeviceAuth.clearDeviceAuth();

            var app = Application.Current;
            if (app == null) return;

            app.Dispatcher.Invoke(() => {
                //Mark the navigation as in progress while windows are swapped
                Global.isReauthNavigating = true;

                //Open AuthKeyWindow
                var authWindow = new BelvoVex.Windows.AuthKeyWindow();
                authWindow.Show();
                app.MainWindow = authWindow;

                //Close other windows
                foreach (var window in app.Windows.Cast<Window>().ToArray()) {
                    if (ReferenceEquals(window, authWindow)) continue;
                    window.Close();
                }

                Global.isReauthNavigating = false;

                //Show the failure reason as an Alert over AuthKeyWindow
                BelvoVex.Controls.Alert.info(authWindow,
                    BelvoVex.L.i[messageKey],
                    BelvoVex.L.i["Login_ReauthTitle"]);
            });
        }

        /// <summary>
        /// Locks the counter once the offline period has ended: stops the jobs, signs the account
        /// out and returns to the login window. Store services stay up.
        /// </summary>
        private static void lockForLeaseExpiry() {
            norveRio.wLogger.log($"[StoreSync] The offline period is over. Locking the counter. (lease until {DeviceAuth.leaseExpiresUtc:O})");

            JobControl.stop();
            Global.currentAccount = null;

            var app = Application.Current;
            if (app == null) return;

            app.Dispatcher.Invoke(() => {
                //Mark the navigation as in progress while windows are swapped
                Global.isReauthNavigating = true;

                //Open LoginWindow
                var loginWindow = new BelvoVex.Windows.LoginWindow();
                loginWindow.Show();
                app.MainWindow = loginWindow;

                //Close other windows
                foreach (var window in app.Windows.Cast<Window>().ToArray()) {
                    if (ReferenceEquals(window, loginWindow)) continue;
                    window.Close();
                }

                Global.isReauthNavigating = false;
            });
        }
    }
}
