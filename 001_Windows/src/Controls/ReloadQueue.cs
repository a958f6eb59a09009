using System.Windows;
using System.Windows.Threading;

namespace BelvoVex.Controls
{
    /// <summary>
    /// 연달아 들어오는 재조회 요청을 한 번으로 모을 때 쓴다.
    /// Yield 게이트는 "이번 프레임이 처리되기 전에 들어온 요청"만 합친다.
    /// </summary>
    public sealed class ReloadQueue
    {
        private readonly Func<Task> _load;
        private bool _isQueued;

        /// <param name="load">실제 조회. 조회 실패는 이 안에서 자체 처리한다 — async void로 실행되므로
        /// 예외가 새면 처리되지 않은 예외가 된다.</param>
        public ReloadQueue(Func<Task> load)
        {
            _load = load;
        }

        /// <summary>예약 게이트는 단일 스레드를 전제로 하므로 UI 스레드에서만 호출한다.</summary>
        public async void request()
        {
            // 처리 대기 중이면 추가하지 않음
            if (_isQueued)
            {
                return;
            }
            _isQueued = true;

            // Loaded priority lets queued input and layout run first, so requests within that
            // frame hit the flag and merge.
            await Dispatcher.Yield(DispatcherPriority.Loaded);
            // The flag is cleared before loading, so a request made during a load schedules
            // another load instead of being dropped.
            _isQueued = false;

            await _load();
        }
    }
}
