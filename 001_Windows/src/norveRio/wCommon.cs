using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace norveRio
{
    public static class wCommon
    {
        /// <summary>
        /// 실행 파일이 있는 폴더
        /// </summary>
        public static string baseDirectory = AppContext.BaseDirectory;

        /// <summary>
        /// 파일·문자열 기본 인코딩 (BOM 없는 UTF-8)
        /// </summary>
        public static readonly Encoding defaultEncoding = new UTF8Encoding(false);

        /// <summary>
        /// 부팅 후 경과 시간(ms). 시계 변경에 영향받지 않는다.
        /// </summary>
        public static long getTimerMsLong()
        {
            return Environment.TickCount64;
        }

        static readonly ConcurrentDictionary<string, long> _timeoutMap = new ConcurrentDictionary<string, long>();

        /// <summary>
        /// key 로 마지막 통과한 뒤 timeoutMs 가 지났으면 통과 시각을 기록하고 true.
        /// 처음 보는 key 도 true. 아직 지나지 않았으면 false.
        /// </summary>
        public static bool isTimedout(string key, long timeoutMs)
        {
            long now = getTimerMsLong();

            while (true)
            {
                if (!_timeoutMap.TryGetValue(key, out long last))
                {
                    if (_timeoutMap.TryAdd(key, now))
                        return true;
                    continue;
                }

                if (now - last < timeoutMs)
                    return false;

                if (_timeoutMap.TryUpdate(key, now, last))
                    return true;
            }
        }

        /// <summary>
        /// 바이트 수를 읽기 쉬운 단위로 (예: 1.5 MB)
        /// </summary>
        public static string byteSizeToString(long bytes)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB", "PB" };
            double size = bytes;
            int unit = 0;

            while (Math.Abs(size) >= 1024 && unit < units.Length - 1)
            {
                size /= 1024;
                unit++;
            }

            return unit == 0 ? $"{bytes} {units[0]}" : $"{size:0.##} {units[unit]}";
        }

        /// <summary>
        /// 상위 바이트가 첫 자리인 IPv4 값을 a.b.c.d 로
        /// </summary>
        public static string ipUIntToString(uint ip)
        {
            return $"{(ip >> 24) & 0xFF}.{(ip >> 16) & 0xFF}.{(ip >> 8) & 0xFF}.{ip & 0xFF}";
        }

        public static byte[] compressGZip(ReadOnlySpan<byte> bytes)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                using (GZipStream gZipStream = new GZipStream(stream, CompressionLevel.Optimal, true))
                {
                    gZipStream.Write(bytes);
                }

                return stream.ToArray();
            }
        }

        /// <summary>
        /// 16진 문자열을 바이트 배열로. 형식이 틀리면 null.
        /// </summary>
        public static byte[] hexStringToBytes(string hex)
        {
            if (hex == null)
                return null;

            try
            {
                return Convert.FromHexString(hex);
            }
            catch (FormatException)
            {
                return null;
            }
        }
    }
}
