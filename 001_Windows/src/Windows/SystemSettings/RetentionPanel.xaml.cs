/*
 * A WPF panel that edits the retention policy for four purge targets, each with an on/off check, a
 * day count and a manual run button. load snapshots the saved settings into each row, and fill
 * copies them into the controls while change handlers are muted. Edits are compared with that
 * snapshot to decide whether the screen is dirty. Day edits restart a debounce timer that
 * normalizes the boxes and recounts pending items from the on-screen settings. saveAsync writes
 * and logs the screen values, and a row's run button purges that target using only the saved
 * settings.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using BelvoVex.Controls;
using BelvoVex.Models;
using BelvoVex.Utils;

namespace BelvoVex.Windows.SystemSettings
{
    // 보관 정책 패널.
    // 4항목(충전요청/시스템/클라이언트/메시지)을 목록으로 — 항목별로 켬/끔과 보관 일수(최소 10일)를
    // 정하고, 정리 대상 개수를 보여 주며, 저장된 설정으로 항목별 수동 정리를 실행한다.
    // DB 동작 여부는 Global.isDbReady 한 줄로만 가른다.
    public partial class RetentionPanel : UserControl, ILocalizable
    {
        /// <summary>
        /// Every edit to a day box restarts the timer, so the recount fires 350 ms after the last
        /// keystroke rather than once per character.
        /// </summary>
        private const int _countDebounceMs = 350;
        private readonly DispatcherTimer _countTimer = new DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(_countDebounceMs) };

        /// <summary>
        /// Ties one purge target to its controls and its settings fields; savedEnabled and
        /// savedDays are the baseline for hasDirty and the old values written to the settings log.
        /// </summary>
        private class ItemRow
        {
            public PurgeTarget target;
            public string nameKey = "";
            public CheckBox check = null!;
            public TextBox days = null!;
            public TextBlock count = null!;
            public Button run = null!;
            public SettingsField enabledField;
            public SettingsField daysField;
            public bool savedEnabled;
            public int savedDays;
        }

        private readonly ItemRow[] _rows;
        /// <summary>
        /// Set while code writes control values, so onEnabledChanged and onDaysChanged ignore those
        /// programmatic changes.
        /// </summary>
        private bool _isFilling;
        /// <summary>
        /// Incremented by each count request; a result is applied only if no newer request started
        /// while it was awaited.
        /// </summary>
        private int _epoch;
        /// <summary>
        /// True during a manual purge so applyRowStates keeps every run button disabled.
        /// </summary>
        private bool _isRunning;
        /// <summary>
        /// Last count result, kept so renderCounts can redraw it after a language switch without
        /// querying again.
        /// </summary>
        private PurgeCounts? _counts;

        // 상태줄은 언어 전환 때 baked 문자열을 새로 그리기 위해 키+인자로 보관한다.
        private string? _statusKey;
        private ItemRow? _statusRow;
        private PurgeCounts? _statusCounts;
        private bool _statusIsError;

        public RetentionPanel()
        {
            InitializeComponent();
            _rows = new[]
            {
                new ItemRow { target = PurgeTarget.ChargeRequest, nameKey = "SysRetention_ItemChargeRequest",
                    check = checkChargeRequest, days = txtChargeRequestDays, count = lblChargeRequestCount, run = btnChargeRequestRun,
                    enabledField = SettingsField.RetentionChargeRequestOn, daysField = SettingsField.RetentionChargeRequest },
                new ItemRow { target = PurgeTarget.SystemLog, nameKey = "SysRetention_ItemSystemLog",
                    check = checkSystemLog, days = txtSystemLogDays, count = lblSystemLogCount, run = btnSystemLogRun,
                    enabledField = SettingsField.RetentionSystemLogOn, daysField = SettingsField.RetentionSystemLog },
                new ItemRow { target = PurgeTarget.ClientLog, nameKey = "SysRetention_ItemClientLog",
                    check = checkClientLog, days = txtClientLogDays, count = lblClientLogCount, run = btnClientLogRun,
                    enabledField = SettingsField.RetentionClientLogOn, daysField = SettingsField.RetentionClientLog },
                new ItemRow { target = PurgeTarget.Message, nameKey = "SysRetention_ItemMessage",
                    check = checkMessage, days = txtMessageDays, count = lblMessageCount, run = btnMessageRun,
                    enabledField = SettingsField.RetentionMessageOn, daysField = SettingsField.RetentionMessage },
            };
            // 행 버튼에 행 정보를 Tag로 실어 단일 핸들러를 공유한다.
            foreach (var row in _rows) row.run.Tag = row;

            // Stopping first makes each Tick a single shot. It normalizes the boxes before
            // counting, so the count uses the same floored values the boxes end up showing.
            _countTimer.Tick += (_, _) => { _countTimer.Stop(); normalizeDays(); refreshCountsAsync(); };
            // 보여질 때도 다시 그린다.
            Loaded += onLoaded;
            IsVisibleChanged += onIsVisibleChanged;
            // 언로드되면 개수 타이머를 멈춘다.
            Unloaded += (_, _) => { _countTimer.Stop(); };
        }

        private void onLoaded(object sender, RoutedEventArgs e) => load();

        private void onIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Hiding and visibility changes before the first load are ignored; onLoaded covers the
            // initial fill.
            if (!IsVisible || !IsLoaded) return;
            // 입력 중인 초안이 있으면 건드리지 않는다 — 돌아왔을 때 그대로 보이게.
            if (!hasDirty) load();
            refreshCountsAsync();
        }

        /// <summary>
        /// 저장값 스냅샷 기준으로 채운다.
        /// </summary>
        public void load()
        {
            // Captures the stored values as the saved baseline before fill overwrites the
            // controls.
            var s = Global.settings.retention;
            foreach (var r in _rows)
            {
                r.savedEnabled = s.isEnabled(r.target);
                r.savedDays = s.getDays(r.target);
            }
            fill();
        }

        private void fill()
        {
            // The finally block clears the flag even if setting a control throws, so later user
            // edits are not silently ignored.
            _isFilling = true;
            try
            {
                foreach (var r in _rows)
                {
                    r.check.IsChecked = r.savedEnabled;
                    r.days.Text = r.savedDays.ToString();
                }
            }
            finally { _isFilling = false; }
            // Runs once after all rows are filled, so enablement and the next-run text see a
            // consistent screen.
            applyRowStates();
            updateNextRunText();
        }

        /// <summary>행별 — 켬 여부·실행 상태에 따른 입력칸/실행 버튼 활성, 꺼진 항목의 개수 표시는 흐리게.</summary>
        private void applyRowStates()
        {
            foreach (var r in _rows)
            {
                // A null (indeterminate) check counts as off.
                bool on = r.check.IsChecked == true;
                r.days.IsEnabled = on;
                // The run button needs the row to be on and no purge in progress.
                r.run.IsEnabled = on && !_isRunning;
                r.count.Opacity = on ? 1.0 : 0.45;
            }
        }

        /// <summary>
        /// "다음 자동 정리" 시각을 표시한다. 전부 꺼짐이거나 저장 전이면 안내 문구로 바꾸고,
        /// 시각을 아직 알 수 없으면 기본 문구를 보인다.
        /// </summary>
        private void updateNextRunText()
        {
            // The all-off message wins over the unsaved-changes message.
            if (_rows.All(i => i.check.IsChecked != true))
            {
                lblNextRun.Text = L.i["SysRetention_NextOff"];
                return;
            }
            if (hasDirty)
            {
                // 저장 전에는 현재 화면 설정이 아직 자동 구동에 적용되지 않는다 — 시각 대신 안내.
                lblNextRun.Text = L.i["SysRetention_NextDirty"];
                return;
            }
            // When no next run time is known, the generic Next text is shown instead of a time.
            var next = PurgeJob.getNextRunAt();
            lblNextRun.Text = next.HasValue
                ? L.i.f("SysRetention_NextRunFormat", next.Value.ToString("yyyy-MM-dd HH:mm"))
                : L.i["SysRetention_Next"];
        }

        private void onEnabledChanged(object sender, RoutedEventArgs e)
        {
            if (_isFilling) return;
            applyRowStates();
            updateNextRunText();
        }

        /// <summary>
        /// Only typed text is filtered here; every stored value still goes through parseDays.
        /// </summary>
        private void onDaysPreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
            => e.Handled = !e.Text.All(char.IsDigit);

        private void onDaysLostFocus(object sender, RoutedEventArgs e)
        {
            // Rewrites the box to its parsed, floored value when focus leaves, so a typed value
            // under 10 is shown as 10.
            if (sender is TextBox box) setDays(box, parseDays(box));
        }

        /// <summary>비어 있지 않은 각 칸을 정규화된 일수(최소 10일)로 맞춘다(빈 칸은 건드리지 않음).</summary>
        private void normalizeDays()
        {
            // Empty boxes are skipped so the user can clear a box and retype without it being
            // refilled mid-edit.
            foreach (var r in _rows)
                if (r.days.Text.Trim().Length > 0) setDays(r.days, parseDays(r.days));
            updateNextRunText();
        }

        private void setDays(TextBox box, int days)
        {
            var text = days.ToString();
            // Returning early when the text already matches avoids a redundant TextChanged.
            if (box.Text == text) return;
            _isFilling = true;
            // The flag stops this write from restarting the debounce timer, and moving the caret
            // to the end keeps typing at the end of the rewritten value.
            try { box.Text = text; box.CaretIndex = text.Length; }
            finally { _isFilling = false; }
        }

        /// <summary>
        /// The next-run text updates immediately because any edit may toggle the dirty state, while
        /// the count waits for the debounce.
        /// </summary>
        private void onDaysChanged(object sender, TextChangedEventArgs e)
        {
            if (_isFilling) return;
            updateNextRunText();
            _countTimer.Stop();
            _countTimer.Start();
        }

        /// <summary>숫자 입력 + 최소 10일 하한(안전장치).</summary>
        private static int parseDays(TextBox box) => System.Math.Max(10, (int)Lanrenor.Money.parse(box.Text, 3650L));

        /// <summary>
        /// Compares parsed, floored days, so a box whose parsed value is below 10 counts as 10 and
        /// matches a saved 10 without being dirty.
        /// </summary>
        public bool hasDirty
            => _rows.Any(i => (i.check.IsChecked == true) != i.savedEnabled
                           || parseDays(i.days) != i.savedDays);

        /// <summary>
        /// Builds settings from the screen for the count preview only; nothing here is persisted.
        /// </summary>
        private RetentionSettings toSettings()
        {
            var s = new RetentionSettings();
            foreach (var r in _rows) s.set(r.target, r.check.IsChecked == true, parseDays(r.days));
            return s;
        }

        /// <summary>
        /// 화면의 설정 기준으로 항목별 정리 대상 개수를 새로 센다.
        /// </summary>
        private async Task refreshCountsAsync()
        {
            // Example: request 1 takes epoch 1, an edit starts request 2 with epoch 2, and when
            // request 1 returns 1 ≠ 2, so its result is dropped.
            var epoch = ++_epoch;
            var counts = await PurgeService.countAsync(toSettings());
            if (epoch != _epoch) return; // 그 사이 더 새로운 계산이 뜸
            _counts = counts;
            renderCounts();
        }

        private void renderCounts()
        {
            // Nothing is drawn until the first count arrives.
            if (_counts == null) return;
            foreach (var r in _rows)
            {
                long n = _counts.get(r.target);
                // A count of zero or less shows the nothing-to-purge text instead of a number.
                r.count.Text = n > 0
                    ? L.i.f("SysRetention_PendingFormat", Lanrenor.Money.format(n))
                    : L.i["SysRetention_NothingToPurge"];
            }
        }

        /// <summary>
        /// Stores the key and arguments rather than the formatted text, so renderStatus can rebuild
        /// the text in a new language.
        /// </summary>
        private void setStatus(string key, ItemRow? row = null, PurgeCounts? counts = null, bool isError = false)
        {
            _statusKey = key;
            _statusRow = row;
            _statusCounts = counts;
            _statusIsError = isError;
            renderStatus();
        }

        private void renderStatus()
        {
            // The format depends on which arguments were stored: the key alone, the key with the
            // item name, or the key with the name and a description of the counts.
            if (_statusKey == null) lblStatus.Text = "";
            else if (_statusRow == null) lblStatus.Text = L.i[_statusKey];
            else if (_statusCounts == null) lblStatus.Text = L.i.f(_statusKey, L.i[_statusRow.nameKey]);
            else lblStatus.Text = L.i.f(_statusKey, L.i[_statusRow.nameKey], PurgeService.describe(_statusCounts));
            // Errors are drawn in red and other messages in a muted blue-gray.
            lblStatus.Foreground = _statusIsError
                ? new SolidColorBrush(Color.FromRgb(239, 68, 68))
                : new SolidColorBrush(Color.FromRgb(74, 90, 114));
        }

        public void applyLanguage()
        {
            updateNextRunText();
            renderCounts();
            renderStatus();
        }

        /// <summary>
        /// 화면의 보관 설정을 저장하고, 항목별 설정 변경을 시스템 로그에 남긴다.
        /// </summary>
        public Task<bool> saveAsync()
        {
            // With nothing changed it reports success without writing, logging or recounting.
            if (!hasDirty) return Task.FromResult(true);
            var r = Global.settings.retention;
            foreach (var row in _rows)
            {
                bool newOn = row.check.IsChecked == true;
                int newDays = parseDays(row.days);
                r.set(row.target, newOn, newDays);
                // Each row logs both fields on every save, passing the old saved value and the new
                // one, with on/off written as 1/0.
                SystemLog.writeSettings(row.enabledField, row.savedEnabled ? 1 : 0, newOn ? 1 : 0);
                SystemLog.writeSettings(row.daysField, row.savedDays, newDays);
                // The snapshot is updated only after logging, so the log receives the previous
                // values.
                row.savedEnabled = newOn;
                row.savedDays = newDays;
            }
            // Settings are persisted once, after every row has been updated.
            Global.saveSettings();
            norveRio.wLogger.log("[Purge] Saved the retention settings. (" + string.Join(", ", _rows.Select(i => $"{i.target}={(i.savedEnabled ? "on" : "off")}/{i.savedDays}")) + ")");
            // Because the baseline now equals the screen, refilling clears hasDirty and shows the
            // next scheduled run time.
            fill();            // hasDirty를 false로 되돌림
            refreshCountsAsync(); // 새 기준(보관기간/대상 여부)으로 개수 재계산
            return Task.FromResult(true);
        }

        /// <summary>
        /// Only a button whose Tag holds an ItemRow is handled; the constructor sets that Tag on
        /// each row's button.
        /// </summary>
        private async void onRunClick(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.Tag is not ItemRow row) return;
            // Without a database it reports an error on the status line and does nothing else.
            if (!Global.isDbReady)
            {
                setStatus("Common_DbNotReadyShort", isError: true);
                return;
            }
            if (hasDirty)
            {
                // 저장되지 않은 기간으로 실행하지 않는다 — 화면에 보이는 값과 다를 수 있으므로.
                Alert.info(Window.GetWindow(this), L.i["SysRetention_NeedSave"], L.i["SysRetention_BtnRun"]);
                return;
            }
            // The preview uses the saved settings, not the screen values, matching what the purge
            // itself will use.
            var preview = await PurgeService.countAsync(Global.settings.retention);
            long n = preview.get(row.target);
            if (n <= 0)
            {
                setStatus("SysRetention_NothingFormat", row);
                return;
            }
            // The confirmation shows the item name, its saved days and the pending count, and
            // cancelling leaves everything unchanged.
            if (!Alert.confirm(Window.GetWindow(this),
                    L.i.f("SysRetention_ConfirmFormat", L.i[row.nameKey], row.savedDays, Lanrenor.Money.format(n)),
                    L.i["SysRetention_BtnRun"]))
                return;
            // All run buttons are disabled while the purge runs.
            _isRunning = true;
            applyRowStates();
            setStatus("SysRetention_RunningFormat", row);
            // Runs a Manual purge of just this row's target.
            var result = await PurgeService.runAsync(PurgeTrigger.Manual, row.target);
            _isRunning = false;
            applyRowStates();
            // If the result reports nothing purged, the busy message is shown instead of the done
            // message.
            if (result.hasAny)
                setStatus("SysRetention_DoneFormat", row, result);
            else
                setStatus("SysRetention_BusyFormat", row); // 정리된 것이 없음
            // Recounts afterwards so the row shows what remains.
            await refreshCountsAsync();
        }
    }
}
