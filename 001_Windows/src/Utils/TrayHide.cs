using System.Windows;
using System.Windows.Threading;

namespace BelvoVex.Utils;

/// <summary>
/// 트레이로 메인 창 숨기기/복귀. 숨기기 전에 확인을 묻고, 확인창이 떠 있는 동안엔 새 요청을 받지 않는다.
/// </summary>
public static class TrayHide
{
    private static bool _isAsking;

    public static void restore(Window window)
    {
        window.Show();
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();

        // 잠깐 최상단으로 올려 다른 창 위로 가져온 뒤 원래 값으로 되돌린다.
        bool topmost = window.Topmost;
        // Switching on and straight back raises the window above others without leaving it pinned
        // on top.
        window.Topmost = true;
        window.Topmost = topmost;
    }

    public static void request(Window window)
    {
        // Deferred so the caller returns first. Visibility is checked when this runs, because the
        // window may already be hidden by then.
        window.Dispatcher.BeginInvoke(() =>
        {
            if (_isAsking || !window.IsVisible)
                return;

            _isAsking = true;
            try
            {
                if (!Controls.Alert.confirm(window, L.i["Tray_HideConfirm"]))
                    return;
            }
            finally
            {
                _isAsking = false;
            }

            window.Hide();
        });
    }
}
