/*
 * Holds how many items one purge run deleted for each target.
 */
namespace BelvoVex.Utils;

//! 정리 결과 — 대상별 삭제 건수
public class PurgeCounts {
    public long chargeRequests { get; set; }
    public long systemLogs { get; set; }
    public long clientLogs { get; set; }
    /// <summary>
    /// Sessions are added into documents, but get maps no target to this count.
    /// </summary>
    public long sessions { get; set; }
    public long messages { get; set; }
    /// <summary>
    /// Counts files, not documents, so it is kept out of documents and checked separately by
    /// hasAny.
    /// </summary>
    public int appLogFiles { get; set; }

    //! MongoDB 문서 삭제 합계
    public long documents => chargeRequests + systemLogs + clientLogs + sessions + messages;

    public bool hasAny => documents > 0 || appLogFiles > 0;

    //! 대상별 건수 (앱 로그는 파일 개수)
    public long get(PurgeTarget target) => target switch {
        PurgeTarget.ChargeRequest => chargeRequests,
        PurgeTarget.SystemLog     => systemLogs,
        PurgeTarget.ClientLog     => clientLogs,
        PurgeTarget.Message       => messages,
        PurgeTarget.AppLog        => appLogFiles,
        _                         => 0,
    };
}
