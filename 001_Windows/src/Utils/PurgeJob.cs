using norveRio;

namespace BelvoVex.Utils;

//! 정기 정리 루프 — 분 단위 폴링 방식.
//! 매 분(tick) 깨어나 오늘 아직 실행 안 했으면 설정된 대상들을 실행.
//! - 시작 후 첫 tick에 1회 실행, 이후 매일 0시 이후 첫 tick에 실행
public static class PurgeJob
{
    private static CancellationTokenSource? _cts;
    private static Task? _loop;

    private static DateTime _lastRunDate = DateTime.MinValue;	//! tick 경계 중복 실행 방지
    private const  int      _tickMs      = 60 * 1000;

    //! 루프 시작 — DB 준비(Global.isDbReady) 전에도 호출 가능 (실제 정리는 DB 준비 후 첫 실행)
    public static void start() {
        // Calling start while the loop is still running is ignored.
        if (_loop != null && !_loop.IsCompleted) return;

        // The reset makes the first tick after start run, even if a run already happened today.
        _lastRunDate = DateTime.MinValue;
        _cts         = new CancellationTokenSource();
        _loop        = Task.Run(() => loop(_cts.Token));

        wLogger.log($"[Purge] Started. (once now, then daily after midnight)");
    }

    public static void stop() {
        _cts?.Cancel();
        // This does not wait for the loop. A run in progress sees the cancellation through its
        // token.
        _cts  = null;
        _loop = null;
    }

    //! 다음 실행 시각 — 오늘 이미 실행했으면 내일 0시 기준, 아니면 다음 tick 기준 (표시용)
    public static DateTime? getNextRunAt() {
        if (_loop == null || _loop.IsCompleted) return null;
        // The next tick is shown as now, since it is at most one minute away.
        return _lastRunDate == DateTime.Today ? DateTime.Today.AddDays(1) : DateTime.Now;
    }

    private static async Task loop(CancellationToken token) {
        try {
            while (!token.IsCancellationRequested) {
                // The first check happens one tick (60 s) after start, not immediately.
                await Task.Delay(_tickMs, token);

                var today = DateTime.Today;
                if (_lastRunDate > today) _lastRunDate = DateTime.MinValue;	//! 날짜 경계 역행(시계 수정 등) 복구

                if (_lastRunDate == today) continue;		//! 오늘 이미 실행
                // The date stays unmarked, so the run is retried on the next tick once the DB is
                // ready.
                if (!Global.isDbReady) continue;			//! DB 미준비

                //! 대상 조립 — 대상이 없으면 생략
                var targets = buildTargets();
                if (targets == 0) continue;

                // The day is marked before the run, so a failed or cancelled run is not retried
                // that day.
                _lastRunDate = today;
                await PurgeService.runAsync(PurgeTrigger.Scheduled, targets, token);
            }
        }
        catch (OperationCanceledException) { /* Ignore */ }
        catch (Exception e) { wLogger.log(e, "[Purge] Loop terminated by error."); }
    }

    //! 기간 설정된 대상들로 정리 대상 조립
    private static PurgeTarget buildTargets() {
        var settings = Global.settings.retention;

        PurgeTarget targets = PurgeTarget.AppLog;		//! 앱 로그는 항상 대상
        foreach (var dbTarget in new[] { PurgeTarget.ChargeRequest, PurgeTarget.SystemLog, PurgeTarget.ClientLog, PurgeTarget.Message })
            if (settings.isEnabled(dbTarget)) targets |= dbTarget;

        return targets;
    }
}
