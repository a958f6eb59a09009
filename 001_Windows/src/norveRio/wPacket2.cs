using System;

namespace norveRio
{
    /// <summary>
    /// 좌석 PC 통신 패킷.
    /// 배치: [sign][version: byte][id: byte][본문 — wMemoryStream 배치]
    /// </summary>
    public class wPacket2 : wMemoryStream
    {
        public readonly byte id;

        /// <summary>
        /// 보낼 패킷. 헤더를 먼저 쓴다.
        /// </summary>
        public wPacket2(byte[] sign, byte version, byte id)
            : base(sign.Length + 2 + 256)
        {
            this.id = id;

            sign.CopyTo(_buffer, 0);
            _buffer[sign.Length] = version;
            _buffer[sign.Length + 1] = id;
            _size = sign.Length + 2;
        }

        wPacket2(int signLength, byte[] bytes)
            : base(bytes)
        {
            id = bytes[signLength + 1];
            _position = signLength + 2;
        }

        /// <summary>
        /// 받은 바이트에서 패킷을 만든다. 서명이 다르거나 헤더가 모자라면 false.
        /// </summary>
        public static bool createFromBytes(out wPacket2 packet, byte[] sign, byte[] bytes, int offset, int count)
        {
            packet = null;

            if (bytes == null || offset < 0 || count < sign.Length + 2 || offset + count > bytes.Length)
                return false;

            if (!bytes.AsSpan(offset, sign.Length).SequenceEqual(sign))
                return false;

            packet = new wPacket2(sign.Length, bytes.AsSpan(offset, count).ToArray());
            return true;
        }

        /// <summary>
        /// 보낼 바이트 (헤더 포함)
        /// </summary>
        public ArraySegment<byte> getSpan()
        {
            return new ArraySegment<byte>(_buffer, 0, _size);
        }
    }
}
