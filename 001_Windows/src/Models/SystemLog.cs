/*
 * Writes and queries audit entries for store events such as wallet movements and settings changes.
 * Every write entry point passes through build, which stamps store, type, acting account and time
 * and returns null while the database is not ready; writeAsync then inserts the document and logs
 * any failure. buildFilter turns search input into a query over local-day ranges, type and action
 * sets, operator and target keyword, and two readers fetch the highest counter-service seq and the
 * earliest record day.
 */
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;
using System.Text.RegularExpressions;
using norveRio;
using Lanrenor;

namespace BelvoVex.Models;

[BsonIgnoreExtraElements]
[wCollectionBase2(collectionName = "SystemLog")]
public class SystemLog : wCollectionBase2<SystemLog>
{
    [BsonId]
    [BsonRepresentation(MongoDB.Bson.BsonType.ObjectId)]
    public string _id { get; set; }
    [BsonRepresentation(MongoDB.Bson.BsonType.ObjectId)]
    public string _storeId { get; set; }
    /// <summary>
    /// Category derived from action by integer division by 100, so an action whose value is 1305 is
    /// stored with type 13; queries filter on it to select a whole group of actions.
    /// </summary>
    public int type { get; set; }
    public int action { get; set; }
    [BsonIgnoreIfNull]
    public string target { get; set; }
    [BsonIgnoreIfNull]
    public Dictionary<string, string> texts { get; set; }
    [BsonIgnoreIfNull]
    public Dictionary<string, long> numbers { get; set; }
    [BsonIgnoreIfNull]
    public Dictionary<string, int> codes { get; set; }
    // 조치한 운영 계정(CounterAccount). 셀프 서비스는 비워 둔다.
    [BsonIgnoreIfDefault]
    public string _counterAccountId { get; set; }
    // 대상 고객 계정.
    [BsonIgnoreIfDefault]
    [BsonRepresentation(MongoDB.Bson.BsonType.ObjectId)]
    public string _accountId { get; set; }
    // _refId가 가리키는 문서의 종류(SystemLogRef).
    [BsonIgnoreIfDefault]
    public int refKind { get; set; }
    [BsonIgnoreIfDefault]
    [BsonRepresentation(MongoDB.Bson.BsonType.ObjectId)]
    public string _refId { get; set; }
    // 조치자 직접 입력 비고.
    [BsonIgnoreIfNull]
    public string note { get; set; }
    // 조치와 함께 기록한 자동 비고.
    [BsonIgnoreIfNull]
    public List<AutoNoteItem> autoNotes { get; set; }
    /// <summary>
    /// Set to DateTime.UtcNow by build when the caller gives none; buildFilter and
    /// getFirstRecordDate convert between this UTC value and local days.
    /// </summary>
    public DateTime recordDate { get; set; }

    // 입력 비고 길이 캡.
    public const int maxNoteLength = 200;

    // 발생한 사건을 기록한다.
    // target: 조치 대상의 식별 이름(없으면 생략) / texts: 다국어 보고서(영수증)에 들어가는 값 / numbers / codes.
    // _accountId: 운영자가 조작한 계정 ObjectId(없으면 생략) — 계정별 기록 조회용.
    public static void write(SystemLogAction action, string target = null, Dictionary<string, string> texts = null, Dictionary<string, long> numbers = null, Dictionary<string, int> codes = null, string _accountId = null,
        SystemLogRef refKind = SystemLogRef.None, string _refId = null, string note = null, List<AutoNoteItem> autoNotes = null, bool isSelfService = false, DateTime? recordDate = null)
    {
        // build returns null while the database is not ready, and the event is then dropped
        // without any record.
        SystemLog auditLog = build(action, target, texts, numbers, codes, _accountId, refKind, _refId, note, autoNotes, isSelfService, recordDate);
        if (auditLog == null)
            return;
        // Not awaited, so the caller continues at once; writeAsync catches and logs its own
        // failures so the detached task does not carry an exception.
        writeAsync(auditLog);
    }

    // 기록이 끝날 때까지 기다릴 수 있는 버전.
    public static Task writeAndWait(SystemLogAction action, string target = null, Dictionary<string, string> texts = null,
        Dictionary<string, long> numbers = null, Dictionary<string, int> codes = null, string note = null,
        List<AutoNoteItem> autoNotes = null)
    {
        SystemLog auditLog = build(action, target, texts, numbers, codes, null, SystemLogRef.None, null, note,
            autoNotes, false);
        return auditLog == null ? Task.CompletedTask : writeAsync(auditLog);
    }

    public static void writeWallet(SystemLogAction action, string loginId, string _accountId, long amount, PayMethod method,
        string _ledgerId, string note = null, List<AutoNoteItem> autoNotes = null, bool isSelfService = false)
    {
        // The amount is stored as an absolute value, so an amount of -50000 is logged as 50000 and
        // the direction has to come from the action; PayMethod.None leaves codes null.
        Dictionary<string, long> numbers = new Dictionary<string, long> { ["amount"] = Math.Abs(amount) };
        Dictionary<string, int> codes = method == PayMethod.None ? null : new Dictionary<string, int> { ["method"] = (int)method };
        write(action, loginId, null, numbers, codes, _accountId, SystemLogRef.Ledger, _ledgerId, note, autoNotes, isSelfService);
    }

    // 환경설정 값 변경 기록: 기존 값과 새 값이 다를 때만 남긴다.
    public static void writeSettings(SettingsField field, long before, long after, string target = null)
    {
        if (before == after)
            return;
        write(SettingsFields.getAction(field), target, null,
            new Dictionary<string, long> { ["before"] = before, ["after"] = after },
            new Dictionary<string, int> { ["field"] = (int)field });
    }

    public static void writeSettings(SettingsField field, string before, string after, string target = null)
    {
        // Both sides are trimmed and null is compared as empty, so null against "" or " x "
        // against "x" counts as no change and writes nothing.
        before = before?.Trim();
        after = after?.Trim();
        if (string.Equals(before ?? "", after ?? "", StringComparison.Ordinal))
            return;
        Dictionary<string, string> texts = new Dictionary<string, string>();
        // Empty sides are left out of texts, so clearing a value stores only "before" and setting
        // one from nothing stores only "after".
        if (!string.IsNullOrEmpty(before))
            texts["before"] = before;
        if (!string.IsNullOrEmpty(after))
            texts["after"] = after;
        write(SettingsFields.getAction(field), target, texts.Count == 0 ? null : texts, null,
            new Dictionary<string, int> { ["field"] = (int)field });
    }

    private static SystemLog build(SystemLogAction action, string target, Dictionary<string, string> texts, Dictionary<string, long> numbers, Dictionary<string, int> codes, string _accountId,
        SystemLogRef refKind = SystemLogRef.None, string _refId = null, string note = null, List<AutoNoteItem> autoNotes = null, bool isSelfService = false, DateTime? recordDate = null)
    {
        if (!Global.isDbReady)
            return null;
        // The note is cut to 200 characters before it is trimmed, so a 250-character note whose
        // cut ends in spaces can end shorter than 200.
        if (!string.IsNullOrEmpty(note) && note.Length > maxNoteLength)
            note = note.Substring(0, maxNoteLength);
        // Empty strings become null so the ignore attributes omit them from the document; the
        // acting counter account comes from the current login unless the entry is self-service.
        return new SystemLog
        {
            _storeId = string.IsNullOrEmpty(Global.settings.storeId) ? null : Global.settings.storeId,
            type = (int)action / 100,
            action = (int)action,
            target = string.IsNullOrWhiteSpace(target) ? null : target.Trim(),
            texts = texts,
            numbers = numbers,
            codes = codes,
            _accountId = string.IsNullOrEmpty(_accountId) ? null : _accountId,
            refKind = (int)refKind,
            _refId = string.IsNullOrEmpty(_refId) ? null : _refId,
            _counterAccountId = isSelfService ? null : Global.currentAccount?._id,
            note = string.IsNullOrWhiteSpace(note) ? null : note.Trim(),
            autoNotes = autoNotes == null || autoNotes.Count == 0 ? null : autoNotes,
            recordDate = recordDate ?? DateTime.UtcNow,
        };
    }

    private static async Task writeAsync(SystemLog document)
    {
        try
        {
            await insert(document);
        }
        catch (Exception e)
        {
            // Failures are logged with action and target and not rethrown, so a failed audit write
            // never reaches the code that raised the event.
            wLogger.log(e, $"[SystemLog] Failed to write. (action={(SystemLogAction)document.action}, target={document.target})");
        }
    }

    // 제목 키워드(target) + 날짜 범위(recordDate 기준, 로컬 날짜 단위) + type/action 집합으로 조회 필터를 만든다.
    public static FilterDefinition<SystemLog> buildFilter(string keyword, DateTime? fromDate, DateTime? toDate, IEnumerable<int> types, IEnumerable<int> actions,
        string _counterAccountId)
    {
        List<FilterDefinition<SystemLog>> filters = new List<FilterDefinition<SystemLog>>();
        // fromDate is reduced to its midnight and converted to UTC; a value of unspecified kind is
        // treated as local by ToUniversalTime, so the window starts at that local day's start.
        if (fromDate.HasValue)
            filters.Add(F.Gte(i => i.recordDate, fromDate.Value.Date.ToUniversalTime()));
        // The upper bound is the exclusive midnight after toDate, so the whole of toDate is
        // included; equal from and to dates give one 24-hour local day.
        if (toDate.HasValue)
            filters.Add(F.Lt(i => i.recordDate, toDate.Value.Date.AddDays(1).ToUniversalTime()));
        // A null collection adds no condition, while an empty one matches no entries.
        if (types != null)
            filters.Add(F.In(i => i.type, types));
        if (actions != null)
            filters.Add(F.In(i => i.action, actions));
        if (!string.IsNullOrEmpty(_counterAccountId))
            filters.Add(F.Eq(i => i._counterAccountId, _counterAccountId));
        // 키워드: target(조치 대상 식별 이름)만 검색한다.
        keyword = keyword?.Trim();
        // The keyword is escaped and matched case-insensitively anywhere within target, so "a.b"
        // matches only that literal text, not "axb".
        if (!string.IsNullOrEmpty(keyword))
            filters.Add(F.Regex(i => i.target, new MongoDB.Bson.BsonRegularExpression(Regex.Escape(keyword), "i")));
        return filters.Count == 0 ? F.Empty : F.And(filters);
    }

    // 해당 guardId로 남긴 최근 8일 이내 기록 중 가장 큰 seq를 읽는다. 없으면 0.
    public static async Task<long> getLastCounterServiceSeq(string guardId)
    {
        // Only type 13 entries from the last eight days with the given texts.guardId and a
        // numbers.seq are considered; sorting numbers.seq descending puts the largest seq first.
        SystemLog last = await @get(F.And(
            F.Eq(i => i.type, 13),
            F.Gte(i => i.recordDate, DateTime.UtcNow.AddDays(-8)),
            F.Eq("texts.guardId", guardId),
            F.Exists("numbers.seq", true)), S.Descending("numbers.seq"));
        // Returns 0 when nothing matched or the entry has no seq.
        return last?.numbers != null && last.numbers.TryGetValue("seq", out long seq) ? seq : 0L;
    }

    // 가장 오래된 기록일(로컬 날짜 0시). 기록이 없으면 null.
    public static async Task<DateTime?> getFirstRecordDate()
    {
        List<SystemLog> first = await getList(F.Empty, S.Ascending(i => i.recordDate), limit: 1);
        // Converted from the stored UTC time to the local calendar day, matching the local-day
        // ranges of buildFilter.
        return first.Count == 0 ? null : first[0].recordDate.ToLocalTime().Date;
    }
}
