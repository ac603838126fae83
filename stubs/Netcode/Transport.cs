// Stand-in for the networking library (Unity.Netcode): its transport, reduced to TCP on
// 127.0.0.1. A frame is an int32 little-endian length, then the payload: a uint16 name length,
// the UTF-8 message name, and the message bytes. Each connection has a background thread that
// only reads frames into the manager's queue; nothing is dispatched off the main thread.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Unity.Netcode
{
    internal sealed class Incoming
    {
        public enum Kind { Message, Connected, Disconnected }
        public Kind What;
        public ulong Sender;
        public string Name;
        public byte[] Data;
        public Connection Conn;
    }

    internal sealed class Connection
    {
        private const int MaxFrame = 64 << 20;
        private readonly TcpClient _tcp;
        private readonly NetworkStream _stream;
        private readonly object _writeLock = new object();
        public readonly ulong Id;

        public Connection(TcpClient tcp, ulong id)
        {
            _tcp = tcp;
            _tcp.NoDelay = true;
            _stream = tcp.GetStream();
            Id = id;
        }

        public static byte[] Frame(string name, byte[] data)
        {
            byte[] nameBytes = Encoding.UTF8.GetBytes(name);
            if (nameBytes.Length > ushort.MaxValue) throw new ArgumentException("Message name too long.", nameof(name));
            int length = 2 + nameBytes.Length + data.Length;
            var frame = new byte[4 + length];
            BinaryPrimitives.WriteInt32LittleEndian(frame, length);
            BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(4), (ushort)nameBytes.Length);
            nameBytes.CopyTo(frame, 6);
            data.CopyTo(frame, 6 + nameBytes.Length);
            return frame;
        }

        /// <summary>Writes one frame; a failed write closes the connection, and its reader then reports the loss.</summary>
        public void Send(byte[] frame)
        {
            try { lock (_writeLock) _stream.Write(frame, 0, frame.Length); }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is SocketException) { Close(); }
        }

        /// <summary>Blocks for one frame. False when the peer closed the connection.</summary>
        public bool Receive(out string name, out byte[] data)
        {
            name = null;
            data = null;
            var header = new byte[4];
            if (!ReadExactly(header)) return false;
            int length = BinaryPrimitives.ReadInt32LittleEndian(header);
            if (length < 2 || length > MaxFrame) throw new IOException("Bad frame length " + length);
            var payload = new byte[length];
            if (!ReadExactly(payload)) return false;
            int nameLength = BinaryPrimitives.ReadUInt16LittleEndian(payload);
            if (2 + nameLength > length) throw new IOException("Bad frame name length " + nameLength);
            name = Encoding.UTF8.GetString(payload, 2, nameLength);
            data = payload.AsSpan(2 + nameLength).ToArray();
            return true;
        }

        private bool ReadExactly(byte[] buffer)
        {
            for (int read = 0; read < buffer.Length;)
            {
                int n = _stream.Read(buffer, read, buffer.Length - read);
                if (n <= 0) return false;
                read += n;
            }
            return true;
        }

        public int ReceiveTimeout { set => _stream.ReadTimeout = value; }

        /// <summary>Reads frames into <paramref name="inbox"/> until the connection ends, then queues a Disconnected.</summary>
        public void StartReader(ConcurrentQueue<Incoming> inbox)
        {
            var thread = new Thread(() =>
            {
                try
                {
                    while (Receive(out string name, out byte[] data))
                        inbox.Enqueue(new Incoming { What = Incoming.Kind.Message, Sender = Id, Name = name, Data = data, Conn = this });
                }
                catch (Exception) { }
                Close();
                inbox.Enqueue(new Incoming { What = Incoming.Kind.Disconnected, Sender = Id, Conn = this });
            }) { IsBackground = true, Name = "netcode-reader-" + Id };
            thread.Start();
        }

        public void Close()
        {
            try { _tcp.Close(); } catch (Exception) { }
        }
    }
}
