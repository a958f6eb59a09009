using System.ComponentModel;
using System.Windows;

namespace BelvoVex.Utils;

/// <summary>
/// 편집 창의 창 닫기(X) 가로채기. 저장되지 않은 내용이 있으면 닫기를 취소하고, 확인을 받은 뒤에만
/// 창을 닫는다. 확인창은 <c>BeginInvoke</c>로 예약해 띄운다.
/// </summary>
public sealed class UnsavedCloseGuard
{
    private readonly Window _window;
    private readonly Func<bool> _hasUnsaved;

    private bool _isAsking;
    private bool _isConfirmed;

    /// <param name="window">닫기 가드가 붙은 창 = 확인창의 owner.</param>
    /// <param name="hasUnsaved">아직 저장되지 않은 내용이 있으면 true.</param>
    public UnsavedCloseGuard(Window window, Func<bool> hasUnsaved)
    {
        _window = window;
        _hasUnsaved = hasUnsaved;
    }

    /// <summary>
    /// 닫기를 막았으면 true. 이미 확인됐거나 앱 종료·재인증 전환·전체 창 닫기 중이거나 저장 안 된
    /// 내용이 없으면 막지 않는다.
    /// </summary>
    public bool blocks(CancelEventArgs e)
    {
        if (_isConfirmed) return false;
        if (Global.isShuttingDown || Global.isReauthNavigating || Global.isClosingAllWindows) return false;
        if (!_hasUnsaved()) return false;

        // Cancel now, before asking. The dialog opens later, so this close must already be
        // stopped.
        e.Cancel = true;

        if (_isAsking) return true;
        _isAsking = true;
        // Deferred so the Closing handler returns before the dialog opens.
        _window.Dispatcher.BeginInvoke(() =>
        {
            try
            {
                // 예약이 실행되기 전에 창이 이미 닫혔을 수 있으므로 다시 확인한다
                if (!_window.IsVisible) return;

                if (Controls.Alert.confirm(_window, L.i["Common_ConfirmCloseUnsaved"])) _isConfirmed = true;
            }
            finally
            {
                _isAsking = false;
            }

            // Closing again re-enters blocks, which now returns false because _isConfirmed stays
            // set.
            if (_isConfirmed) _window.Close();
        });

        return true;
    }
}
