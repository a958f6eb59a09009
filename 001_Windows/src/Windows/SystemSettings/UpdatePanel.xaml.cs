/*
 * Checks for a client update and starts the installer. checkAsync runs when the panel becomes
 * visible or the check button is pressed, and it enables the run button only when an update is
 * available. onRunClick asks for confirmation, claims the shared Updater entry, logs the start,
 * launches the installer and hands the process to monitorAsync. Status text is kept as a key plus
 * arguments so applyLanguage can rebuild it in a new language.
 */
using Lanrenor;
using BelvoVex.Controls;
using BelvoVex.Models;
using BelvoVex.Utils;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using norveRio;

namespace BelvoVex.Windows.SystemSettings;

public partial class UpdatePanel: UserControl, ILocalizable
{
    #region Fields

    /// <summary>
    /// True from the start of a check to its end, and from a launch until monitorAsync sees a
    /// failure. setBusy keeps the check button disabled during that time.
    /// </summary>
    private bool _isBusy;

    /// <summary>현재 상태 문구의 KEY</summary>
    private string? _statusKey;
    private object[] _statusArgs = [];
    private bool _statusIsError;

    #endregion Fields

    #region Properties

    public bool isBusy => _isBusy;

    #endregion Properties

    #region ctor

    public UpdatePanel()
    {
        InitializeComponent();

        lblVersion.Text = Global.version;

        IsVisibleChanged += onIsVisibleChanged;
    }

    #endregion ctor

    #region Methods

    private void onIsVisibleChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        if (IsVisible == false) return;
        if (_isBusy) return;

        // 설치기가 실행 중이라 확인 버튼이 꺼져 있으면 다시 확인하지 않음
        if (btnCheck.IsEnabled == false) return;

        _ = checkAsync();
    }

    private void onCheckClick(object? sender, RoutedEventArgs e)
    {
        _ = checkAsync();
    }

    private async Task checkAsync()
    {
        if (_isBusy) return;

        // 다른 창의 업데이트가 돌고 있을 때는 패널 상태에 맞지 않는 버튼을
        // 노출하지 않음
        if (Updater.isBusy)
        {
            setStatus("SysUpdate_AlreadyRunning");
            btnRun.IsEnabled = false;
            return;
        }

        setBusy(true);
        setStatus("SysUpdate_Checking");
        btnRun.IsEnabled = false;

        Updater.Check check;

        try
        {
            check = await Updater.checkAsync();
        }
        catch (Exception e)
        {
            wLogger.log(e, "[Update] Failed to check.");
            // Any exception during the check is shown as unreachable.
            check = new Updater.Check { result = Updater.CheckResult.Unreachable };
        }
        finally
        {
            // Busy is cleared before the result is shown, so the check button comes back on
            // whatever the outcome.
            setBusy(false);
        }

        switch (check.result)
        {
            case Updater.CheckResult.UpToDate:
                setStatus("SysUpdate_UpToDate");
                break;
            case Updater.CheckResult.Available:
                setStatus("SysUpdate_AvailableFormat", false,
                    Money.format(check.fileCount),
                    formatBytes(check.bytes));
                // Only an Available result enables the run button. Every other path leaves it off,
                // as set before the check.
                btnRun.IsEnabled = true;
                break;
            case Updater.CheckResult.InvalidResponse:
                setStatus("SysUpdate_InvalidResponse", true);
                break;
            default:
                setStatus("SysUpdate_Unreachable", true);
                break;
        }
    }

    private void onRunClick(object? sender, RoutedEventArgs e)
    {
        if (_isBusy) return;

        var owner = Window.GetWindow(this);
        if (Alert.confirm(owner, L.i["SysUpdate_Confirm"], L.i["SysUpdate_Title"]) == false)
        {
            return;
        }

        // If tryEnter fails, another run holds the shared entry, and nothing is logged or
        // launched.
        if (Updater.tryEnter() == false)
        {
            setStatus("SysUpdate_AlreadyRunning");
            btnRun.IsEnabled = false;
            return;
        }

        setBusy(true);
        setStatus("SysUpdate_Started");

        SystemLog.write(SystemLogAction.CounterUpdateStarted,
            texts: new Dictionary<string, string> { ["version"] = Global.version });

        var process = Updater.launch();
        if (process == null)
        {
            // Releases the entry claimed by tryEnter so that a later attempt can claim it again.
            Updater.exit();
            setBusy(false);
            setStatus("SysUpdate_LaunchFailed", true);
            return;
        }

        // 설치기가 실행 중인 동안에는 확인·실행을 다시 받지 않음
        btnCheck.IsEnabled = false;
        btnRun.IsEnabled = false;

        // Not awaited, so onRunClick returns while the installer runs.
        monitorAsync(process);
    }

    /// <summary>
    /// 설치기가 실패로 끝났는지 감시
    /// </summary>
    private async void monitorAsync(Process process)
    {
        // A null result means no failure was reported, and the panel stays busy with both buttons
        // off. A list means failure, and any entries in it are joined into the message.
        var corrupt = await Updater.waitFailedAsync(process);
        if (corrupt == null) return;

        Updater.exit();
        setBusy(false);
        btnCheck.IsEnabled = true;

        if (corrupt.Count > 0)
        {
            setStatus("SysUpdate_RejectedCorruptFormat", true, string.Join(", ", corrupt));
        }
        else
        {
            setStatus("SysUpdate_Failed", true);
        }
    }

    private void setBusy(bool isBusy)
    {
        _isBusy = isBusy;
        // Only the check button follows the busy state. Each caller sets the run button itself.
        btnCheck.IsEnabled = isBusy == false;
    }

    private void setStatus(string key, bool isError = false, params object[] args)
    {
        _statusKey = key;
        _statusArgs = args;
        _statusIsError = isError;
        renderStatus();
    }

    private void renderStatus()
    {
        // With arguments the key is used as a format string, and without them as a plain string.
        lblStatus.Text = _statusKey == null
            ? ""
            : _statusArgs.Length == 0
                ? L.i[_statusKey]
                : L.i.f(_statusKey, _statusArgs);

        lblStatus.Foreground =
            _statusIsError ? new SolidColorBrush(Color.FromRgb(239, 68, 68)) : new SolidColorBrush(Color.FromRgb(74, 90, 114));
    }
    
    /// <summary>언어가 바뀌었을 때 현재 문구를 다시 만듬</summary>
    public void applyLanguage()
    {
        renderStatus();
    }

    /// <summary>
    /// Units are powers of 1024, with one decimal for GB and MB and none below that. For example,
    /// 1,572,864 bytes shows as "1.5 MB", and 3,000 bytes is 2.9296875 KB, shown as "3 KB".
    /// </summary>
    private static string formatBytes(long bytes)
    {
        var invariant = CultureInfo.InvariantCulture;

        if (bytes >= 1024L * 1024 * 1024)
            return (bytes / 1024.0 / 1024 / 1024).ToString("N1", invariant) + " GB";
        if (bytes >= 1024L * 1024)
            return (bytes / 1024.0 / 1024).ToString("N1", invariant) + " MB";
        if (bytes >= 1024)
            return (bytes / 1024.0).ToString("N0", invariant) + " KB";

        return bytes.ToString("N0", invariant) + " B";
    }

    #endregion Methods
}
