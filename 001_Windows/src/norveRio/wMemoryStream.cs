using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace norveRio
{
    /// <summary>
    /// 바이트 버퍼 읽기/쓰기.
    /// 배치: 값은 리틀 엔디언 원형 그대로(bool 은 1바이트),
    /// 문자열은 UTF-8 바이트 수(uint) + UTF-8 바이트, 바이트 배열은 길이(uint) + 바이트.
    /// 길이 0xFFFFFFFF 는 null.
    /// </summary>
    public class wMemoryStream : IDisposable
    {
        public const uint nullLength = uint.MaxValue;

        protected byte[] _buffer;
        protected int _size;
        protected int _position;

        public wMemoryStream(int capacity = 256)
        {
            _buffer = new byte[Math.Max(capacity, 16)];
        }

        /// <summary>
        /// 받은 바이트를 읽기 위해 연다. (복사하지 않는다)
        /// </summary>
        public wMemoryStream(byte[] bytes)
        {
            _buffer = bytes ?? Array.Empty<byte>();
            _size = _buffer.Length;
        }

        public void Dispose()
        {
            _buffer = Array.Empty<byte>();
            _size = 0;
            _position = 0;
        }

        public byte[] data() => _buffer;
        public long size() => _size;

        /// <summary>
        /// 최소 capacity 바이트를 담을 수 있게 미리 늘린다.
        /// </summary>
        public void reserve(int capacity)
        {
            if (capacity <= _buffer.Length)
                return;

            Array.Resize(ref _buffer, capacity);
        }

        Span<byte> grow(int length)
        {
            int need = _size + length;

            if (need > _buffer.Length)
                reserve(Math.Max(need, _buffer.Length * 2));

            Span<byte> span = _buffer.AsSpan(_size, length);
            _size = need;
            return span;
        }

        public void write<T>(T value) where T : unmanaged
        {
            MemoryMarshal.Write(grow(Unsafe.SizeOf<T>()), in value);
        }

        public void writeBytes(ReadOnlySpan<byte> bytes)
        {
            write((uint)bytes.Length);
            bytes.CopyTo(grow(bytes.Length));
        }

        public void writeBytes(byte[] bytes)
        {
            if (bytes == null)
            {
                write(nullLength);
                return;
            }

            writeBytes(new ReadOnlySpan<byte>(bytes));
        }

        public void writeString(string value)
        {
            if (value == null)
            {
                write(nullLength);
                return;
            }

            int length = Encoding.UTF8.GetByteCount(value);
            write((uint)length);
            Encoding.UTF8.GetBytes(value, grow(length));
        }

        public bool read<T>(out T value) where T : unmanaged
        {
            int length = Unsafe.SizeOf<T>();

            if (_size - _position < length)
            {
                value = default;
                return false;
            }

            value = MemoryMarshal.Read<T>(_buffer.AsSpan(_position, length));
            _position += length;
            return true;
        }

        /// <summary>
        /// 길이(uint)를 읽는다. null 이면 length = -1.
        /// 길이가 maxLength 를 넘거나 남은 바이트가 모자라면 false (위치는 그대로)
        /// </summary>
        bool readLength(out int length, uint maxLength)
        {
            length = -1;
            int start = _position;

            if (!read(out uint value))
                return false;

            if (value == nullLength)
                return true;

            if (value > maxLength || value > _size - _position)
            {
                _position = start;
                return false;
            }

            length = (int)value;
            return true;
        }

        public bool readBytes(out byte[] bytes, uint maxLength = uint.MaxValue)
        {
            bytes = null;

            if (!readLength(out int length, maxLength))
                return false;

            if (length >= 0)
            {
                bytes = _buffer.AsSpan(_position, length).ToArray();
                _position += length;
            }
            return true;
        }

        /// <summary>
        /// maxLength 는 UTF-8 바이트 수
        /// </summary>
        public bool readString(out string value, uint maxLength = uint.MaxValue)
        {
            value = null;

            if (!readLength(out int length, maxLength))
                return false;

            if (length >= 0)
            {
                value = Encoding.UTF8.GetString(_buffer, _position, length);
                _position += length;
            }
            return true;
        }
    }
}
