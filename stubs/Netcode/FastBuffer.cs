// Stand-in for the networking library (Unity.Netcode): FastBufferWriter and FastBufferReader.
// Values are stored as the raw bytes of the unmanaged value, i.e. little-endian on the x86/ARM
// machines the stand-in runs on;
// strings as a uint32 char count followed by UTF-16 code units (2 bytes each), or by the low
// byte of each char when oneByteChars is set. Both are classes here, so copies passed to
// helpers share one position, as the library's handle-based structs do.
using System;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace Unity.Netcode
{
    public sealed class FastBufferWriter : IDisposable
    {
        private byte[] _buffer;
        private int _length;
        private readonly int _maxSize;

        /// <summary>Starts at <paramref name="size"/> bytes and may grow to <paramref name="maxSize"/>;
        /// when maxSize is smaller than size (the default -1), the buffer cannot grow at all.</summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            if (size < 0) throw new ArgumentOutOfRangeException(nameof(size));
            _buffer = new byte[size];
            _maxSize = Math.Max(size, maxSize);
        }

        public byte[] ToArray()
        {
            var copy = new byte[_length];
            Buffer.BlockCopy(Live, 0, copy, 0, _length);
            return copy;
        }

        public void Dispose() => _buffer = null;

        public void WriteValueSafe<T>(ref T value) where T : unmanaged
        {
            ReadOnlySpan<byte> bytes = MemoryMarshal.AsBytes(MemoryMarshal.CreateReadOnlySpan(ref value, 1));
            bytes.CopyTo(Reserve(bytes.Length));
        }

        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            if (s == null) throw new ArgumentNullException(nameof(s));
            int charSize = oneByteChars ? 1 : 2;
            Span<byte> dst = Reserve(4 + s.Length * charSize);
            uint count = (uint)s.Length;
            MemoryMarshal.Write(dst, ref count);
            for (int i = 0; i < s.Length; i++)
            {
                if (oneByteChars) dst[4 + i] = (byte)s[i];
                else { dst[4 + 2 * i] = (byte)s[i]; dst[5 + 2 * i] = (byte)(s[i] >> 8); }
            }
        }

        private byte[] Live => _buffer ?? throw new ObjectDisposedException(nameof(FastBufferWriter));

        /// <summary>Makes room for <paramref name="count"/> bytes or throws, writing nothing.</summary>
        private Span<byte> Reserve(int count)
        {
            byte[] buffer = Live;
            int needed = _length + count;
            if (needed > _maxSize)
                throw new OverflowException($"Writing {count} bytes at {_length} exceeds the buffer's maximum size of {_maxSize} bytes.");
            if (needed > buffer.Length)
            {
                var grown = new byte[Math.Min(_maxSize, Math.Max(needed, buffer.Length * 2))];
                Buffer.BlockCopy(buffer, 0, grown, 0, _length);
                _buffer = buffer = grown;
            }
            Span<byte> span = buffer.AsSpan(_length, count);
            _length = needed;
            return span;
        }
    }

    public sealed class FastBufferReader : IDisposable
    {
        private readonly byte[] _data;
        private int _position;

        /// <summary>Reads over its own copy of the bytes.</summary>
        internal FastBufferReader(byte[] data) { _data = (byte[])data.Clone(); }

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            value = default;
            Span<byte> dst = MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref value, 1));
            Take(dst.Length).CopyTo(dst);
        }

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            int charSize = oneByteChars ? 1 : 2;
            uint count = MemoryMarshal.Read<uint>(Peek(4));
            if (count > (uint)(_data.Length - _position - 4) / (uint)charSize)
                throw new OverflowException($"A string of {count} chars does not fit in the {_data.Length - _position - 4} bytes left.");
            _position += 4;
            ReadOnlySpan<byte> src = Take((int)count * charSize);
            var chars = new char[count];
            for (int i = 0; i < chars.Length; i++)
                chars[i] = oneByteChars ? (char)src[i] : (char)(src[2 * i] | src[2 * i + 1] << 8);
            s = new string(chars);
        }

        public void Dispose() { }

        private ReadOnlySpan<byte> Peek(int count)
        {
            if (count > _data.Length - _position)
                throw new OverflowException($"Reading {count} bytes at {_position} goes past the end of the {_data.Length}-byte buffer.");
            return _data.AsSpan(_position, count);
        }

        private ReadOnlySpan<byte> Take(int count)
        {
            ReadOnlySpan<byte> span = Peek(count);
            _position += count;
            return span;
        }
    }
}
