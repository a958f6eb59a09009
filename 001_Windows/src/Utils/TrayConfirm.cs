using System.Windows;

namespace BelvoVex.Utils;

/// <summary>
/// 트레이 종료/로그아웃 확인. 확인창이 떠 있는 동안엔 새 요청을 받지 않는다.
/// </summary>
public static class TrayConfirm
{
    private static bool _isAsking;

    public static bool exit(Window window)
    {
        return ask(window, L.i["Tray_ExitConfirm"]);
    }

    public static bool logout(Window window)
    {
        return ask(window, L.i["Tray_LogoutConfirm"]);
    }

    /// <summary>
    /// 교대 로그아웃 확인. 메시지에 직원 이름을 넣는다.
    /// </summary>
    public static bool logoutToShift(Window window, string staffName)
    {
        return ask(window, L.i.f("Tray_LogoutToShiftConfirmFormat", staffName));
    }

    private static bool ask(Window window, string message)
    {
        // A request that arrives while a dialog is already open counts as declined, so callers
        // must treat false as "do nothing".
        if (_isAsking)
            return false;

        _isAsking = true;
        try
        {
            return Controls.Alert.confirm(window, message);
        }
        finally
        {
            // Cleared in finally so a throwing dialog cannot leave every later request refused.
            _isAsking = false;
        }
    }
}
