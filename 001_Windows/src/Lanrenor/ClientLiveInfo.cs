namespace Lanrenor
{
    // 좌석 현황 한 줄(상태 요청 응답의 JSON). 값이 없으면(0, null) 보내지 않음
    public class ClientLiveInfo
    {
        public string? clientId { get; set; }

        // 좌석 프로그램 버전
        public string? version { get; set; }

        public string? osVersion { get; set; }
        public string? machineName { get; set; }
        public string? mac { get; set; }

        // 좌석 PC 가동 시간(초)
        public long elapsedSec { get; set; }

        // 마지막 신호 뒤 지난 시간(ms). 신호가 없었으면 -1
        public long lastLiveElapsedMs { get; set; }

        // 좌석 상태(ClientState)
        public int state { get; set; }

        // 지금 상태가 된 뒤 지난 시간(ms)
        public long? stateElapsedMs { get; set; }

        // 이용 중인 세션의 사용 시간(초)
        public long? sessionUsedSec { get; set; }

        // 좌석 배치도 위치
        public int? mapX { get; set; }
        public int? mapY { get; set; }
        public int? mapScale { get; set; }
        public int? mapZ { get; set; }
    }
}
