/*
 * Edits the scheduled backup settings and runs manual backups. load copies Global.settings.backup
 * into the _saved* snapshot, clamping each value, and fill pushes that snapshot into the controls
 * under the _isFilling guard. hasDirty compares the live controls with the snapshot. saveAsync
 * writes the values back, logs each field, reschedules the job and refreshes the snapshot. A
 * manual run uses its own folder box, txtRunDirectory, rather than the saved setting, and reports
 * through a cancellation token and a status cache that applyLanguage re-renders in the new
 * language.
 */
using Lanrenor;
using BelvoVex.Controls;
using BelvoVex.Models;
using BelvoVex.Utils;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using norveRio;

namespace BelvoVex.Windows.SystemSettings;

/// <summary>백업 설정·수동 실행 패널</summary>
public partial class BackupSettingsPanel : UserControl, ILocalizable
{
    /// <summary>
    /// Combo item that pairs display text with an int. selectValue and selectedValue match items by
    /// value, so the names can be rebuilt for a new language without losing the selection.
    /// </summary>
    private class NamedValue
    {
        public int value { get; init; }
        public string name { get; init; } = "";
    }

    /// <summary>
    /// Row of the recent-backups list; the size is stored as text that is already formatted.
    /// </summary>
    private class RecentItem
    {
        public string name { get; init; } = "";
        public string size { get; init; } = "";
    }

    // ━━━━━━━━━━━━━━━━━━━━━━━━
    // 초기화
    // ━━━━━━━━━━━━━━━━━━━━━━━━

    private const int _recentCount = 5;

    /// <summary>
    /// Snapshot of the last loaded or saved settings. hasDirty compares the controls against these
    /// fields, and saveAsync logs them as the "before" values.
    /// </summary>
    private bool _savedEnabled;
    private string _savedDirectory = "";
    private BackupCycle _savedCycle;
    private int _savedHour;
    private int _savedMinute;
    private int _savedDayOfWeek;
    private int _savedKeepDays;
    private bool _savedKeepDaysIsCustom;
    /// <summary>
    /// True while code is setting controls itself; the change handlers return early so those writes
    /// are not taken as user edits.
    /// </summary>
    private bool _isFilling;
    /// <summary>
    /// Live flag for whether keep-days was set by the user rather than following the cycle's
    /// default. It is compared with _savedKeepDaysIsCustom for dirtiness.
    /// </summary>
    private bool _isKeepDaysCustom;
    /// <summary>
    /// Exists only while a manual run is in progress and is null otherwise.
    /// </summary>
    private CancellationTokenSource? _cts;

    /// <summary>하단 상태 표시 캐시 — key+args로 보관해 언어 전환 시 다시 조회하지 않고 즉시 재표시한다.</summary>
    private string? _statusKey;
    /// <summary>
    /// Format arguments for _statusKey; used only when _statusKey is non-null.
    /// </summary>
    private object[] _statusArgs = [];
    /// <summary>
    /// Raw status text, shown only when _statusKey is null.
    /// </summary>
    private string _statusText = "";
    private bool _statusIsError;

    public BackupSettingsPanel()
    {
        InitializeComponent();
        fillNamedItems();
        // Hours and minutes are filled once here because their "D2" labels, such as "07", do not
        // depend on the language.
        cmbHour.ItemsSource = Enumerable.Range(0, 24).Select(i => new NamedValue { name = i.ToString("D2"), value = i }).ToList();
        cmbMinute.ItemsSource = Enumerable.Range(0, 60).Select(i => new NamedValue { name = i.ToString("D2"), value = i }).ToList();
        // Loaded does the first load. IsVisibleChanged reloads when the panel is shown again,
        // unless unsaved edits exist, which a reload would overwrite.
        Loaded += onLoaded;
        IsVisibleChanged += onIsVisibleChanged;
    }

    /// <summary>언어 의존 콤보(주기·요일)를 현재 언어 기준으로 채운다 — 시각 목록은 숫자라 번역 대상이 아니다.</summary>
    private void fillNamedItems()
    {
        cmbCycle.ItemsSource = new[]
        {
            new NamedValue { name = BackupCycles.getName(BackupCycle.Hourly), value = (int)BackupCycle.Hourly },
            new NamedValue { name = BackupCycles.getName(BackupCycle.Daily), value = (int)BackupCycle.Daily },
            new NamedValue { name = BackupCycles.getName(BackupCycle.Weekly), value = (int)BackupCycle.Weekly },
        };
        cmbDayOfWeek.ItemsSource = Enumerable.Range(0, 7).Select(i => new NamedValue { name = ComboText.getWeekdayName(i), value = i }).ToList();
    }

    public void applyLanguage()
    {
        // Selections are captured as values first, because replacing ItemsSource drops the
        // selected item. The guard keeps onCycleChanged from resetting keep-days while they are
        // restored.
        var cycle = (int)selectedCycle();
        var day = selectedDayOfWeek();
        _isFilling = true;
        try
        {
            fillNamedItems();
            selectValue(cmbCycle, cycle);
            selectValue(cmbDayOfWeek, day);
        }
        finally
        { _isFilling = false; }
        // Runs after the guard is cleared so the labels use the rebuilt names.
        updateNextRunText();
        renderStatus();
    }

    private void onLoaded(object sender, RoutedEventArgs e)
    {
        load();
    }

    private void onIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Skipped while dirty, so the user's pending edits survive hiding and reshowing the panel.
        if (IsVisible && IsLoaded && !hasDirty) load();
    }

    public void load()
    {
        var data = Global.settings.backup;
        _savedEnabled = data.isEnabled();
        _savedDirectory = toStoredDirectory(data.directory);
        _savedCycle = data.getCycle();
        // Clamping keeps stored values inside the combo and field ranges; for example, keepDays 0
        // loads as 1 and 90 loads as 60.
        _savedHour = Math.Clamp(data.hour, 0, 23);
        _savedMinute = Math.Clamp(data.minute, 0, 59);
        _savedDayOfWeek = Math.Clamp(data.dayOfWeek, 0, 6);
        _savedKeepDays = Math.Clamp(data.keepDays, 1, 60);
        _savedKeepDaysIsCustom = data.keepDaysIsCustom;
        _isKeepDaysCustom = _savedKeepDaysIsCustom;
        fill();
        refreshRecent();
    }

    private void fill()
    {
        _isFilling = true;
        try
        {
            checkEnabled.IsChecked = _savedEnabled;
            // An empty stored directory means the default, so both boxes show the resolved path.
            // Each fill also resets the run folder to the scheduled folder.
            txtDirectory.Text = BackupStore.resolveDirectory(_savedDirectory);
            selectValue(cmbCycle, (int)_savedCycle);
            selectValue(cmbDayOfWeek, _savedDayOfWeek);
            selectValue(cmbHour, _savedHour);
            selectValue(cmbMinute, _savedMinute);
            txtKeepDays.Text = _savedKeepDays.ToString();
            txtRunDirectory.Text = BackupStore.resolveDirectory(_savedDirectory);
        }
        finally
        { _isFilling = false; }
        // These run after the guard is cleared and read the controls that were just filled.
        applyCycleVisibility();
        updateNextRunText();
    }

    private static void selectValue(ComboBox combo, int value)
    {
        foreach (var item in combo.Items)
        {
            if (item is NamedValue nv && nv.value == value)
            {
                combo.SelectedItem = item;
                return;
            }
        }

        // With no item matching, the first item is chosen. An unknown cycle therefore shows the
        // first list entry, Hourly.
        combo.SelectedIndex = 0;
    }

    private BackupCycle selectedCycle()
    {
        // A missing selection or a value not defined in BackupCycle falls back to Hourly.
        if (cmbCycle.SelectedItem is NamedValue nv && Enum.IsDefined(typeof(BackupCycle), nv.value))
            return (BackupCycle)nv.value;
        return BackupCycle.Hourly;
    }

    private static int selectedValue(ComboBox combo)
    {
        // No selection reads as 0, which is hour 0, minute 0 or day index 0.
        return combo.SelectedItem is NamedValue nv ? nv.value : 0;
    }

    private int selectedDayOfWeek()
    {
        return selectedValue(cmbDayOfWeek);
    }

    private int selectedHour()
    {
        return selectedValue(cmbHour);
    }

    private int selectedMinute()
    {
        return selectedValue(cmbMinute);
    }

    private int parseKeepDays()
    {
        // Any parsed value below 1 becomes 1.
        return Math.Max(1, (int)Money.parse(txtKeepDays.Text, 60L));
    }

    /// <summary>입력 경로를 저장용 값으로 — 기본 경로와 같으면 ""로 둔다(BackupStore.getDefaultDirectory 참조).</summary>
    private static string toStoredDirectory(string? shown)
    {
        // A blank input is stored as "". A path equal to the default directory, ignoring case and
        // a trailing separator, is also stored as "". If the default is D:\B, both "d:\b\" and
        // "D:\B" become "". When GetFullPath throws, the trimmed text is kept as typed.
        var text = (shown ?? "").Trim();
        if (text.Length == 0) return "";
        try
        {
            var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(text));
            var defaultFull = Path.TrimEndingDirectorySeparator(BackupStore.getDefaultDirectory());
            if (full.Equals(defaultFull, StringComparison.OrdinalIgnoreCase)) return "";
        }
        catch
        { }
        return text;
    }

    // ━━━━━━━━━━━━━━━━━━━━━━━━
    // dirty · 저장
    // ━━━━━━━━━━━━━━━━━━━━━━━━

    public bool hasDirty => (checkEnabled.IsChecked ?? false) != _savedEnabled ||
        !string.Equals(toStoredDirectory(txtDirectory.Text), _savedDirectory, StringComparison.OrdinalIgnoreCase) ||
        selectedCycle() != _savedCycle ||
        selectedHour() != _savedHour ||
        selectedMinute() != _savedMinute ||
        selectedDayOfWeek() != _savedDayOfWeek ||
        parseKeepDays() != _savedKeepDays ||
        _isKeepDaysCustom != _savedKeepDaysIsCustom;

    private void onEnabledChanged(object sender, RoutedEventArgs e)
    {
        if (_isFilling) return;
        updateNextRunText();
    }

    private void onScheduleChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isFilling) return;
        updateNextRunText();
    }

    private void onCycleChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isFilling) return;

        /// <summary>주기를 바꾸면 보존 일수는 그 주기의 기본값으로 따라가되, 사용자가 직접 건드린 값이면 그대로 둔다.</summary>
        if (!_isKeepDaysCustom)
        {
            // The guard makes onKeepDaysChanged skip this write, so the flag stays non-custom.
            _isFilling = true;
            try { txtKeepDays.Text = BackupCycles.getDefaultKeepDays(selectedCycle()).ToString(); }
            finally { _isFilling = false; }
        }

        applyCycleVisibility();
        updateNextRunText();
    }

    private void onKeepDaysChanged(object sender, TextChangedEventArgs e)
    {
        if (_isFilling) return;
        // The flag comes from a comparison, not a latch. Typing a value equal to the current
        // cycle's default clears it, and keep-days then follows cycle changes again.
        _isKeepDaysCustom = parseKeepDays() != BackupCycles.getDefaultKeepDays(selectedCycle());
    }

    // ━━━━━━━━━━━━━━━━━━━━━━━━
    // UI
    // ━━━━━━━━━━━━━━━━━━━━━━━━

    private void applyCycleVisibility()
    {
        var cycle = selectedCycle();
        // The day and hour groups are shown only for cycles whose BackupCycles rules use them.
        groupDayOfWeek.Visibility = BackupCycles.usesDayOfWeek(cycle) ? Visibility.Visible : Visibility.Collapsed;
        groupHour.Visibility = BackupCycles.usesHour(cycle) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>입력값 기준으로 다음 실행을 표시한다 — 저장 전 변경이 있으면 변경 대기 문구로 보여준다.</summary>
    private void updateNextRunText()
    {
        // Cases are checked in order: disabled, then unsaved edits, then no earlier backup, then
        // the scheduled next run. Only the first matching case sets the label.
        if (!(checkEnabled.IsChecked ?? false))
        {
            lblNextRun.Text = L.i["SysBackup_NextOff"];
            return;
        }

        var desc = BackupSchedule.describe(selectedCycle(), selectedHour(), selectedMinute(), selectedDayOfWeek());
        if (hasDirty)
        {
            lblNextRun.Text = L.i.f("SysBackup_NextDirtyFormat", desc);
            return;
        }

        // Reads the saved directory through BackupStore, not the text box; the dirty case above
        // already covers an edited folder.
        var lastAt = BackupStore.getLastBackupAt(BackupStore.getDirectory());
        if (lastAt == null)
        {
            lblNextRun.Text = L.i.f("SysBackup_NextFirstFormat", desc);
            return;
        }

        var nextRun = BackupJob.getNextRunAt();
        // When BackupJob reports no next run, only the schedule description is shown.
        lblNextRun.Text = nextRun == null ? desc : L.i.f("SysBackup_NextRunFormat", desc, nextRun.Value.ToString("yyyy-MM-dd HH:mm"));
    }

    private void refreshRecent()
    {
        // The recent list follows the manual-run folder, not the scheduled folder, and shows the
        // first _recentCount entries in the order BackupStore.list returns.
        var directory = BackupStore.resolveDirectory(txtRunDirectory.Text);
        var files = BackupStore.list(directory);
        listRecent.ItemsSource = files.Take(_recentCount).Select(
            i => new RecentItem
            {
                name = i.fileName,
                size = wCommon.byteSizeToString(i.bytes) ?? "",
            }).ToList();

        // Depends on the full file count, not the trimmed list.
        lblNoRecent.Visibility = files.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>하단 상태 표시를 L.i 키로 지정한다 — 언어 전환 시 캐시한 키로 재표시하고, args는 서식에 넣는다.</summary>
    private void setStatus(string key, bool isError = false, params object[] args)
    {
        // Stores the key and args instead of the text, so renderStatus can format them again after
        // a language change.
        _statusKey = key;
        _statusArgs = args;
        _statusIsError = isError;
        renderStatus();
    }

    /// <summary>하단 상태 표시를 원문으로 지정한다(OS 오류 메시지처럼 번역 대상이 아닌 문자열) — 언어 전환 시 그대로 유지한다.</summary>
    private void setStatusText(string text, bool isError = false)
    {
        // Clearing the key makes renderStatus show _statusText as given.
        _statusKey = null;
        _statusText = text;
        _statusIsError = isError;
        renderStatus();
    }

    private void renderStatus()
    {
        // With no args the key is looked up as-is; otherwise it is used as a format with the args.
        lblStatus.Text = _statusKey == null
            ? _statusText
            : _statusArgs.Length == 0 ? L.i[_statusKey] : L.i.f(_statusKey, _statusArgs);
        // Picks the error or normal colour and creates a new brush on each call.
        lblStatus.Foreground = _statusIsError
            ? new SolidColorBrush(Color.FromRgb(0xEF, 0x44, 0x44))
            : new SolidColorBrush(Color.FromRgb(0x4A, 0x5A, 0x72));
    }

    // ━━━━━━━━━━━━━━━━━━━━━━━━
    // 폴더 선택/열기
    // ━━━━━━━━━━━━━━━━━━━━━━━━

    private void onBrowseClick(object sender, RoutedEventArgs e)
    {
        // The dialog starts in the resolved current folder; cancelling leaves the box unchanged.
        var selected = browse(BackupStore.resolveDirectory(txtDirectory.Text));
        if (selected == null) return;

        txtDirectory.Text = selected;
        // A new folder can change hasDirty, so the next-run text is recomputed.
        updateNextRunText();
    }

    private void onDefaultDirectoryClick(object sender, RoutedEventArgs e)
    {
        txtDirectory.Text = BackupStore.getDefaultDirectory();
        updateNextRunText();
    }

    private void onOpenDirectoryClick(object sender, RoutedEventArgs e)
    {
        openDirectory(BackupStore.resolveDirectory(txtDirectory.Text));
    }

    private void onRunBrowseClick(object sender, RoutedEventArgs e)
    {
        var selected = browse(BackupStore.resolveDirectory(txtRunDirectory.Text));
        if (selected == null) return;

        txtRunDirectory.Text = selected;
        refreshRecent();
    }

    private void onRunDefaultDirectoryClick(object sender, RoutedEventArgs e)
    {
        // Copies the scheduled folder box as it is now, including unsaved edits, not the saved
        // setting.
        txtRunDirectory.Text = BackupStore.resolveDirectory(txtDirectory.Text);
        refreshRecent();
    }

    private void onRunOpenDirectoryClick(object sender, RoutedEventArgs e)
    {
        openDirectory(BackupStore.resolveDirectory(txtRunDirectory.Text));
    }

    private string? browse(string current)
    {
        var dlg = new OpenFolderDialog { Title = L.i["SysBackup_PickFolder"], Multiselect = false };
        try
        {
            // If the existence check throws, the dialog opens without an initial folder.
            if (Directory.Exists(current)) dlg.InitialDirectory = current;
        }
        catch
        { }
        return dlg.ShowDialog(Window.GetWindow(this)) != true ? null : dlg.FolderName;
    }

    private void openDirectory(string path)
    {
        try
        {
            // The folder is created first so the shell can open a folder that does not exist yet.
            // Any failure is logged and shown in an alert.
            Directory.CreateDirectory(path);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            wLogger.log(ex, $"[Backup] Failed to open the backup directory. (path={path})");
            Alert.info(Window.GetWindow(this), L.i.f("SysBackup_OpenFailFormat", path), L.i["SysBackup_BtnOpenDir"]);
        }
    }

    /// <summary>정기 백업 저장 — 수동 실행은 저장값과 무관하게 별개 경로를 쓰므로 여기서 건드리지 않는다.</summary>
    public Task<bool> saveAsync()
    {
        // With nothing changed this reports success and writes nothing. If validation fails, it
        // shows an alert, returns false and leaves the settings untouched.
        if (!hasDirty) return Task.FromResult(true);

        var directory = toStoredDirectory(txtDirectory.Text);
        if (!BackupStore.validateDirectory(directory, out var error))
        {
            Alert.info(Window.GetWindow(this), error, L.i["SysBackup_FolderCard"]);
            return Task.FromResult(false);
        }

        var enabled = checkEnabled.IsChecked ?? false;
        var cycle = selectedCycle();
        var hour = selectedHour();
        var minute = selectedMinute();
        var dayOfWeek = selectedDayOfWeek();
        var keepDays = parseKeepDays();

        var data = Global.settings.backup;
        data.enabled = enabled;
        data.directory = directory;
        data.cycle = cycle;
        data.hour = hour;
        data.minute = minute;
        data.dayOfWeek = dayOfWeek;
        data.keepDays = keepDays;
        data.keepDaysIsCustom = _isKeepDaysCustom;
        Global.saveSettings();

        // Each field is logged as before and after. The time is packed as hour*100+minute, so
        // 09:05 is logged as 905.
        SystemLog.writeSettings(SettingsField.BackupEnabled, _savedEnabled ? 1 : 0, enabled ? 1 : 0);
        SystemLog.writeSettings(SettingsField.BackupCycle, (int)_savedCycle, (int)cycle);
        SystemLog.writeSettings(SettingsField.BackupTime, _savedHour * 100 + _savedMinute, hour * 100 + minute);
        SystemLog.writeSettings(SettingsField.BackupDayOfWeek, _savedDayOfWeek, dayOfWeek);
        SystemLog.writeSettings(SettingsField.BackupKeepDays, _savedKeepDays, keepDays);
        SystemLog.writeSettings(SettingsField.BackupDirectory, BackupStore.resolveDirectory(_savedDirectory), BackupStore.resolveDirectory(directory));
        // The snapshot is updated before fill so that hasDirty reads false afterwards.
        _savedEnabled = enabled;
        _savedDirectory = directory;
        _savedCycle = cycle;
        _savedHour = hour;
        _savedMinute = minute;
        _savedDayOfWeek = dayOfWeek;
        _savedKeepDays = keepDays;
        _savedKeepDaysIsCustom = _isKeepDaysCustom;

        wLogger.log($"[Backup] Saved the backup settings. (enabled={enabled}, cycle={cycle}, " +
            $"time={hour:D2}:{minute:D2}, dayOfWeek={dayOfWeek}, keepDays={keepDays}, " +
            $"directory={BackupStore.resolveDirectory(directory)})");

        /// <summary>저장 즉시 반영 — off면 대기 중인 정기 백업을 취소(BackupJob.reschedule 참조).</summary>
        BackupJob.reschedule();
        // fill also resets the run folder to the newly saved directory.
        fill();
        refreshRecent();
        return Task.FromResult(true);
    }

    // ━━━━━━━━━━━━━━━━━━━━━━━━
    // 수동 실행
    // ━━━━━━━━━━━━━━━━━━━━━━━━

    private async void onRunNowClick(object sender, RoutedEventArgs e)
    {
        // Three checks must pass before a run: the database is ready, the folder is valid, and the
        // user confirms.
        if (!Global.isDbReady)
        {
            setStatus("Common_DbNotReadyShort", true);
            return;
        }

        var directory = BackupStore.resolveDirectory(txtRunDirectory.Text);
        if (!BackupStore.validateDirectory(directory, out var error))
        {
            Alert.info(Window.GetWindow(this), error, L.i["SysBackup_FolderCard"]);
            return;
        }

        if (!Alert.confirm(Window.GetWindow(this), L.i.f("SysBackup_ConfirmRunFormat", directory), L.i["SysBackup_RunCard"]))
            return;

        // The UI stays locked for the whole run: Run is disabled while Cancel and the progress bar
        // are shown.
        _cts = new CancellationTokenSource();
        btnRunNow.IsEnabled = false;
        btnCancel.Visibility = Visibility.Visible;
        barProgress.Visibility = Visibility.Visible;
        barProgress.Value = 0;
        setStatus("SysBackup_Preparing");

        // Progress created on the UI thread posts its callbacks back there. Each report replaces
        // the status with raw text and moves the bar.
        var progress = new Progress<BackupProgress>(p =>
        {
            setStatusText(p.text);
            barProgress.Value = p.value;
        });

        var outcome = await BackupService.runAsync(BackupTrigger.Manual, progress, _cts.Token, directory);
        // The controls are restored and the token source is disposed before the result is shown,
        // so a later Cancel click finds _cts null.
        btnRunNow.IsEnabled = true;
        btnCancel.Visibility = Visibility.Collapsed;
        barProgress.Visibility = Visibility.Collapsed;
        _cts.Dispose();
        _cts = null;

        switch (outcome.result)
        {
            case BackupResult.Success:
                // The elapsed time is cut to whole seconds by the int cast, so 12.9 s shows as 12.
                setStatus("SysBackup_DoneFormat", false, outcome.fileName ?? "", wCommon.byteSizeToString(outcome.bytes) ?? "", (int)outcome.elapsed.TotalSeconds);
                break;

            case BackupResult.Canceled:
                setStatus("SysBackup_Canceled");
                break;

            case BackupResult.AlreadyRunning:
                setStatus("SysBackup_BusyScheduled", true);
                break;

            // Any other result is shown as a failure with the outcome message, or "" if there is
            // none.
            default:
                setStatus("SysBackup_FailedFormat", true, outcome.message ?? "");
                break;
        }

        // A new backup may now exist, so the recent list and the next-run text are both refreshed.
        refreshRecent();
        updateNextRunText();
    }

    private void onCancelBackupClick(object sender, RoutedEventArgs e)
    {
        // Does nothing when idle. It only asks for cancellation; the final status comes from the
        // outcome once runAsync returns.
        _cts?.Cancel();
        setStatus("SysBackup_Canceling");
    }
}
