using System.Windows;
using System.Windows.Controls;
using BelvoVex.Controls;
using BelvoVex.Utils;
using norveRio;

namespace BelvoVex.Windows;

/// <summary>
/// The licence key window.
/// Shown until this device is authenticated: asks the counter key and activates the device with the host (DeviceAuth).
/// </summary>
public partial class AuthKeyWindow : Window, IDarkWindow
{
    /// <summary>
    /// Whether an activation is in progress (Enter while waiting must not start another one)
    /// </summary>
    bool _isActivating = false;

    public AuthKeyWindow()
    {
        InitializeComponent();

        Loaded += (_, _) => keyTextBox.Focus();
    }

    private async void onActivateClick(object sender, RoutedEventArgs e)
    {
        if (_isActivating)
        {
            return;
        }

        var key = keyTextBox.Text.Trim();
        keyTextBox.Text = key;

        if (key.Length == 0)
        {
            showError("Auth_ErrorKeyRequired");
            return;
        }

        _isActivating = true;
        btnActivate.IsEnabled = false;
        try
        {
            var result = await Busy.runAsync(this, L.i["Auth_BusyChecking"], () => DeviceAuth.activateAsync(key));
            wLogger.log($"[Auth] Activation finished. result={result}");

            if (result != DeviceAuth.Result.Success)
            {
                showError(errorKey(result));
                return;
            }
        }
        finally
        {
            _isActivating = false;
            btnActivate.IsEnabled = true;
        }

        // The device is authenticated -> staff login
        var loginWindow = new LoginWindow();
        Application.Current.MainWindow = loginWindow;
        loginWindow.Show();
        Close();
    }

    /// <summary>
    /// The message key of a failed activation
    /// </summary>
    private static string errorKey(DeviceAuth.Result result)
    {
        return DeviceAuth.hardFailMessageKey(result) ?? result switch
        {
            DeviceAuth.Result.NoMac => "Auth_ErrorNoMac",
            DeviceAuth.Result.LocalDbError => "Login_ErrorDbRequired",
            _ => "Auth_ErrorUnreachable",
        };
    }

    private void showError(string key)
    {
        errorText.Text = L.i[key];
        errorText.Visibility = Visibility.Visible;
    }

    private void onKeyTextChanged(object sender, TextChangedEventArgs e)
    {
        errorText.Visibility = Visibility.Collapsed;
    }

    private void onDbSettingsClick(object sender, RoutedEventArgs e)
    {
        new SystemSettingsWindow(dbOnly: true) { Owner = this }.ShowDialog();
    }
}
