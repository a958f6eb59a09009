using MongoDB.Bson.Serialization.Attributes;
using norveRio;
using Lanrenor;

namespace BelvoVex.Models;

[BsonIgnoreExtraElements]
[wCollectionBase2(collectionName = "Store")]
public class StoreLocal : wCollectionBase2<StoreLocal>
{
    [BsonId]
    [BsonRepresentation(MongoDB.Bson.BsonType.ObjectId)]
    public string _id { get; set; }
    public string name { get; set; }

    [BsonIgnoreIfDefault]
    public string notice { get; set; }

    [BsonIgnoreIfDefault]
    public bool showNotice { get; set; }

    [BsonIgnoreIfDefault]
    public long noticeRevision { get; set; }

    [BsonIgnoreIfDefault]
    public long wallpaperRevision { get; set; }

    [BsonIgnoreIfDefault]
    public bool hasWallpaper { get; set; }

    [BsonIgnoreIfDefault]
    public WallpaperFit wallpaperFit { get; set; }

    public long clientRevision { get; set; }

    [BsonIgnoreIfDefault]
    public bool seatGroupSeeded { get; set; }

    [BsonIgnoreIfDefault]
    public long minimumCharge { get; set; }

    // 유예 시간(분): 세션 경과가 이 시간을 넘으면서 잔액이 떨어지는 충전을 '충전 필요'로 끌어올린다(0 = 끌어올리지 않음).
    // 누락된 경우(oplog 동기화 시) 기본 5분으로 사용.
    [BsonIgnoreIfNull]
    public int? graceMinutes { get; set; }
    public const int defaultGraceMinutes = 5;
    public int getGraceMinutes() => graceMinutes ?? defaultGraceMinutes;

    // 클라이언트가 선택할 수 있는 결제수단들(PayMethods 값). 누락된 경우(oplog 동기화 시) 기본 현금+카드.
    [BsonIgnoreIfNull]
    public List<int> clientPayMethods { get; set; }
    public PayMethod[] getClientPayMethods() => PayMethods.normalizeClient(clientPayMethods, PayMethods.clientDefault);

    // 대기 시간(분): 충전 요청을 보낸 뒤 경과가 이 시간을 넘으면 버튼이 '충전 대기'로 바뀌어 다시 요청할 수 있다. 누락된 경우(oplog 동기화 시) 기본 5분.
    [BsonIgnoreIfNull]
    public int? chargeWaitMinutes { get; set; }
    public const int defaultChargeWaitMinutes = 5;
    public int getChargeWaitMinutes() => chargeWaitMinutes ?? defaultChargeWaitMinutes;

    // 클라이언트 예약/회원 정보 셀프 편집 허용. 누락된 경우(oplog 동기화 시) 기본 허용.
    [BsonIgnoreIfNull]
    public bool? canEditMemberInfoBySelf { get; set; }
    public bool getCanEditMemberInfoBySelf() => canEditMemberInfoBySelf ?? true;

    // 클라이언트 자리 이동 셀프 서비스 허용. 누락된 경우(oplog 동기화 시) 기본 허용.
    [BsonIgnoreIfNull]
    public bool? canMoveSeatBySelf { get; set; }
    public bool getCanMoveSeatBySelf() => canMoveSeatBySelf ?? true;

    // 자리 이동 대기 시간(분): 성공적인 셀프 이동 뒤 다음 이동까지 쿨다운(0 = 쿨다운 없음). 누락(oplog 동기화)은 기본 2분.
    [BsonIgnoreIfNull]
    public int? seatMoveWaitMinutes { get; set; }
    public const int defaultSeatMoveWaitMinutes = 2;
    public int getSeatMoveWaitMinutes() => seatMoveWaitMinutes ?? defaultSeatMoveWaitMinutes;

    // 일시정지(pause) 사용 허용. 누락된 경우(oplog 동기화 시) 기본 허용.
    [BsonIgnoreIfNull]
    public bool? canPauseBySelf { get; set; }
    public bool getCanPauseBySelf() => canPauseBySelf ?? true;

    // 일시정지 시 사용 가능 시간(분): 클라이언트 slider 의 최대(min 은 1 고정). 누락은 defaultPauseMinutes, 범위밖은 범위 안으로 잘라낸다.
    public const int minPauseMinutes = 1;
    public const int maxPauseMinutes = 60;
    public const int defaultPauseMinutes = 10;
    [BsonIgnoreIfNull]
    public int? pauseMinutes { get; set; }
    public int getPauseMinutes()
    {
        int m = pauseMinutes ?? defaultPauseMinutes;
        return Math.Clamp(m, minPauseMinutes, maxPauseMinutes);
    }

    // 화면잠금 서비스 허용. 누락된 경우(oplog 동기화 시) 기본 허용.
    [BsonIgnoreIfNull]
    public bool? canScreenLockBySelf { get; set; }
    public bool getCanScreenLockBySelf() => canScreenLockBySelf ?? true;

    // 기본 사용 언어(localeDefault.WEB_LOCALE_*)
    public const string defaultClientLanguage = "vi-vn";
    [BsonIgnoreIfNull]
    public bool? clientKeepOnDisconnect { get; set; }
    public bool getClientKeepOnDisconnect() => clientKeepOnDisconnect ?? true;
    [BsonIgnoreIfNull]
    public string clientDefaultLanguage { get; set; }
    public string getClientDefaultLanguage()
    {
        if (!string.IsNullOrEmpty(clientDefaultLanguage))
            return clientDefaultLanguage;
        return defaultClientLanguage;
    }
    // 클라이언트 종료 안내(카운터에 남은 시간 알림): 남은 분. 누락(oplog 동기화)은 기본(EndWarn).
    [BsonIgnoreIfNull]
    public List<int> clientEndWarnMinutes { get; set; }
    public int[] getClientEndWarnMinutes() => EndWarn.normalize(clientEndWarnMinutes);

    // 카운터 전용 종료 음성 안내 시점(분).
    [BsonIgnoreIfNull]
    public List<int> counterVoices { get; set; }
    public int[] getCounterVoices() => BelvoVex.Utils.CounterVoice.normalize(counterVoices);

    // 클라이언트 종료 안내 중 음성(TTS)으로도 읽어주는 분. 누락(oplog 동기화)은 기본(EndWarn).
    [BsonIgnoreIfNull]
    public List<int> clientEndVoiceMinutes { get; set; }
    public int[] getClientEndVoiceMinutes() => EndWarn.normalize(clientEndVoiceMinutes);

    // 사용자 자리 종료 후 자동 종료/로그아웃 정책. 누락된 경우(oplog 동기화 시) 기본 사용.
    [BsonIgnoreIfNull]
    public bool? clientAutoOff { get; set; }
    public bool getClientAutoOff() => clientAutoOff ?? true;
    [BsonIgnoreIfNull]
    public int? clientAutoOffMinutes { get; set; }
    public const int maxClientAutoOffMinutes = 60;
    public int getClientAutoOffMinutes() => Math.Clamp(clientAutoOffMinutes ?? 0, 0, maxClientAutoOffMinutes);
    public int getClientAutoOffWire() => getClientAutoOff()
        ? getClientAutoOffMinutes()
        : -1;

    // 비상(클라이언트 강제 잠금 해제) 수단: true=관리자 비밀번호, false=매장 전용 PW. 누락(oplog 동기화)은 관리자.
    [BsonIgnoreIfNull]
    public bool? clientUnlockUseAdmin { get; set; }
    public bool getClientUnlockUseAdmin() => clientUnlockUseAdmin ?? true;
    // 매장 전용 PW 해시. null = 미설정.
    [BsonIgnoreIfNull]
    public string clientUnlockPwHash { get; set; }
    // PW 변경마다 증가.
    [BsonIgnoreIfDefault]
    public long clientUnlockPwRevision { get; set; }

    // 영수증 언어(공통) — 매장의 여러 PC가 새로 생성하는 문서에 일관 적용.
    // 누락된 경우(oplog 동기화 시) 기본 vi-vn(관리자가 바꾸면 그 값을 쓴다).
    [BsonIgnoreIfNull]
    public string receiptLanguage { get; set; }
    public string getReceiptLanguage()
    {
        if (!string.IsNullOrEmpty(receiptLanguage))
            return receiptLanguage;
        return defaultClientLanguage;
    }

    // 충전 가능 금액 단위 목록(오름차순). null이면 기본 단위(Money.defaultUnits).
    [BsonIgnoreIfNull]
    public List<long> chargeUnits { get; set; }
    public IReadOnlyList<long> getChargeUnits() => chargeUnits ?? (IReadOnlyList<long>)Money.defaultUnits;

    // 클라이언트 충전 금액 상한. 누락된 경우 기본 20,000,000.
    [BsonIgnoreIfNull]
    public long? clientMaxCharge { get; set; }
    public long getClientMaxCharge() => clientMaxCharge ?? 20000000L;

    // 좌석(SeatsContext) 배치 모드: true=수동(배치 모드에서 드래그), false=자동(그룹 박스에 빽빽이 채움).
    [BsonIgnoreIfDefault]
    public bool seatLayoutManual { get; set; }

    // 좌석 정렬 방식(바둑판 셀 순서).
    [BsonIgnoreIfDefault]
    public SeatSort seatSort { get; set; }

    // 좌석 전체 배율(%). 누락/0(oplog 동기화 등)은 기본 100.
    [BsonIgnoreIfDefault]
    public int seatScale { get; set; }
    public int getSeatScale() => seatScale == 0 ? 100 : seatScale;

    // 좌석 스냅 거리(0=끔). 누락(oplog 동기화)은 기본 4.
    [BsonIgnoreIfNull]
    public int? seatSnapGap { get; set; }
    public const int defaultSeatSnapGap = 4;
    public int getSeatSnapGap() => seatSnapGap ?? defaultSeatSnapGap;

    // 배치 가이드(격자 점 + 격자 스냅) 사용 여부.
    [BsonIgnoreIfDefault]
    public bool seatLayoutGuides { get; set; }
}
