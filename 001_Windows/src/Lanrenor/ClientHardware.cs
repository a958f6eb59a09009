using System.Collections.Generic;


namespace Lanrenor
{
    // 좌석 PC가 보고하는 하드웨어 구성(JSON). 이름은 좌석 PC 보고서의 키 그대로
    public class ClientHardwareInfo
    {
        // 보고서 형식 번호 - 다르면 변경 비교를 하지 않음
        public int schema { get; set; }
        public List<ClientHardwareCpu>? cpus { get; set; }
        public List<ClientHardwareGpu>? gpus { get; set; }
        public long memoryTotalBytes { get; set; }
        public List<ClientHardwareMemory>? memories { get; set; }
        public ClientHardwareBoard? board { get; set; }
        public List<ClientHardwareDisk>? disks { get; set; }
        public List<ClientHardwareNic>? nics { get; set; }
        public List<ClientHardwareMonitor>? monitors { get; set; }
        public string? os { get; set; }
        // 센서 읽기용 PawnIO 드라이버 상태(버전). 없으면 비어 있음
        public string? pawnIo { get; set; }
        // 읽지 못한 항목의 키 이름("cpus", "gpus", "memories", "board", "disks" ...)
        public List<string>? failed { get; set; }

        // 이 항목을 읽지 못했는지 - 읽지 못한 항목은 변경 비교에서 뺌
        public bool isFailed(string name)
        {
            return failed != null && failed.Contains(name);
        }
    }

    public class ClientHardwareCpu
    {
        public string? name { get; set; }
        public int cores { get; set; }
        public int threads { get; set; }
        public string? processorId { get; set; }
    }

    public class ClientHardwareGpu
    {
        public string? name { get; set; }
        public long memoryBytes { get; set; }
        public string? driverVersion { get; set; }
        public string? deviceId { get; set; }
    }

    // 메모리 슬롯 하나
    public class ClientHardwareMemory
    {
        public string? slot { get; set; }
        public string? manufacturer { get; set; }
        public string? partNumber { get; set; }
        public string? serial { get; set; }
        public long sizeBytes { get; set; }
        public int speedMts { get; set; }
    }

    // 메인보드·BIOS
    public class ClientHardwareBoard
    {
        public string? manufacturer { get; set; }
        public string? product { get; set; }
        public string? serial { get; set; }
        public string? biosVendor { get; set; }
        public string? biosVersion { get; set; }
        public string? biosDate { get; set; }
    }

    public class ClientHardwareDisk
    {
        public string? model { get; set; }
        public long sizeBytes { get; set; }
        public string? busType { get; set; }
        public string? mediaType { get; set; }
        public string? deviceId { get; set; }
        public string? serial { get; set; }
    }

    public class ClientHardwareNic
    {
        public string? name { get; set; }
        public long speedMbps { get; set; }
        public string? mac { get; set; }
        public string? deviceId { get; set; }
    }

    public class ClientHardwareMonitor
    {
        public string? name { get; set; }
        public string? manufacturer { get; set; }
        public string? productCode { get; set; }
        public string? deviceId { get; set; }
        public string? serial { get; set; }
    }

    // 좌석 PC가 보내는 실시간 사용량(JSON)
    public class ClientHardwareLive
    {
        public List<ClientHardwareLiveChip>? cpus { get; set; }
        public List<ClientHardwareLiveChip>? gpus { get; set; }
        public long memoryUsedBytes { get; set; }
        public long memoryTotalBytes { get; set; }
        public List<ClientHardwareLiveDrive>? drives { get; set; }
        public List<ClientHardwareLiveDisk>? disks { get; set; }
        public List<ClientHardwareLiveNic>? nics { get; set; }
    }

    // CPU·GPU 하나의 사용률(%)과 온도(°C)
    public class ClientHardwareLiveChip
    {
        public string? name { get; set; }
        public int load { get; set; }
        public int temperature { get; set; }
        public int maxTemperature { get; set; }
        public long memoryUsedBytes { get; set; }
        public long memoryTotalBytes { get; set; }
    }

    // 드라이브(볼륨) 하나의 사용량
    public class ClientHardwareLiveDrive
    {
        public string? name { get; set; }
        public long usedBytes { get; set; }
        public long totalBytes { get; set; }
    }

    // 물리 디스크 하나의 온도와 읽기/쓰기 속도
    public class ClientHardwareLiveDisk
    {
        public string? name { get; set; }
        public int temperature { get; set; }
        public long readBytesPerSec { get; set; }
        public long writeBytesPerSec { get; set; }
    }

    // 네트워크 카드 하나의 받기/보내기 속도
    public class ClientHardwareLiveNic
    {
        public string? name { get; set; }
        public long recvBytesPerSec { get; set; }
        public long sendBytesPerSec { get; set; }
    }
}
