// Stand-in for FishNet: Writer/Reader (plain little-endian bytes) and the GenericWriter/GenericReader registries.
using System;
using System.IO;
using System.Text;
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;

namespace FishNet.Serializing
{
    public static class GenericWriter<T>
    {
        public static Action<Writer, T> Write { get; private set; }
        public static void SetWrite(Action<Writer, T> value) => Write = value;
    }

    public static class GenericReader<T>
    {
        public static Func<Reader, T> Read { get; private set; }
        public static void SetRead(Func<Reader, T> value) => Read = value;
    }

    public class Writer
    {
        private readonly MemoryStream _stream = new MemoryStream();
        private readonly BinaryWriter _w;
        public Writer() { _w = new BinaryWriter(_stream, Encoding.UTF8); }
        public int Length => (int)_stream.Length;
        public byte[] GetBuffer() => _stream.ToArray();

        public void WriteBoolean(bool value) => _w.Write(value);
        public void WriteUInt8Unpacked(byte value) => _w.Write(value);
        public void WriteInt16(short value) => _w.Write(value);
        public void WriteUInt16(ushort value) => _w.Write(value);
        public void WriteInt32(int value) => _w.Write(value);
        public void WriteUInt32(uint value) => _w.Write(value);
        public void WriteInt64(long value) => _w.Write(value);
        public void WriteUInt64(ulong value) => _w.Write(value);
        public void WriteSingle(float value) => _w.Write(value);
        public void WriteDouble(double value) => _w.Write(value);
        public void WriteGuidAllocated(Guid value) => _w.Write(value.ToByteArray());
        public void WriteVector2(Vector2 v) { _w.Write(v.x); _w.Write(v.y); }
        public void WriteVector3(Vector3 v) { _w.Write(v.x); _w.Write(v.y); _w.Write(v.z); }
        public void WriteQuaternionUnpacked(Quaternion q) { _w.Write(q.x); _w.Write(q.y); _w.Write(q.z); _w.Write(q.w); }

        /// <summary>Null is written as length -1.</summary>
        public void WriteString(string value)
        {
            if (value == null) { _w.Write(-1); return; }
            byte[] b = Encoding.UTF8.GetBytes(value);
            _w.Write(b.Length); _w.Write(b);
        }

        public void WriteBytesAndSize(byte[] value)
        {
            if (value == null) { _w.Write(-1); return; }
            _w.Write(value.Length); _w.Write(value);
        }

        /// <summary>A registered GenericWriter first, then the built-in types.</summary>
        public void Write<T>(T value)
        {
            // With no GenericWriter set for T, only the built-in types below can be written and
            // anything else throws, since this stub has none of FishNet's generated serializers
            // for custom types. Such a type needs an explicit GenericWriter<T>.SetWrite.
            if (GenericWriter<T>.Write != null) { GenericWriter<T>.Write(this, value); return; }
            Type t = typeof(T);
            object o = value;
            if (t.IsEnum) WriteInt64(Convert.ToInt64(o));
            else if (t == typeof(bool)) WriteBoolean((bool)o);
            else if (t == typeof(byte)) WriteUInt8Unpacked((byte)o);
            else if (t == typeof(short)) WriteInt16((short)o);
            else if (t == typeof(ushort)) WriteUInt16((ushort)o);
            else if (t == typeof(int)) WriteInt32((int)o);
            else if (t == typeof(uint)) WriteUInt32((uint)o);
            else if (t == typeof(long)) WriteInt64((long)o);
            else if (t == typeof(ulong)) WriteUInt64((ulong)o);
            else if (t == typeof(float)) WriteSingle((float)o);
            else if (t == typeof(double)) WriteDouble((double)o);
            else if (t == typeof(string)) WriteString((string)o);
            else if (t == typeof(Guid)) WriteGuidAllocated((Guid)o);
            else if (t == typeof(Vector2)) WriteVector2((Vector2)o);
            else if (t == typeof(Vector3)) WriteVector3((Vector3)o);
            else if (t == typeof(Quaternion)) WriteQuaternionUnpacked((Quaternion)o);
            else if (t == typeof(NetworkConnection)) WriteInt32(o is NetworkConnection c ? c.ClientId : -1);
            else if (typeof(NetworkObject).IsAssignableFrom(t)) { NetworkObject n = o as NetworkObject; WriteInt32(n != null && n.IsSpawned ? n.ObjectId : -1); }
            else if (typeof(NetworkBehaviour).IsAssignableFrom(t))
            {
                NetworkBehaviour b = o as NetworkBehaviour;
                bool ok = b != null && b.IsSpawned;
                WriteInt32(ok ? b.ObjectId : -1);
                if (ok) WriteInt32(Array.IndexOf(b.NetworkObject.NetworkBehaviours, b));
            }
            else throw new InvalidOperationException($"[FishNet] No writer for {t.FullName}: register GenericWriter<{t.Name}>.SetWrite.");
        }
    }

    public class Reader
    {
        private readonly BinaryReader _r;
        private readonly MemoryStream _stream;
        /// <summary>Resolves object references (NetworkObject/NetworkBehaviour) read by Read&lt;T&gt;.</summary>
        internal Managing.NetworkManager NetworkManager;
        public Reader(byte[] data) { _stream = new MemoryStream(data ?? new byte[0], false); _r = new BinaryReader(_stream, Encoding.UTF8); }
        public int Position => (int)_stream.Position;
        public int Length => (int)_stream.Length;
        public int Remaining => Length - Position;

        public bool ReadBoolean() => _r.ReadBoolean();
        public byte ReadUInt8Unpacked() => _r.ReadByte();
        public short ReadInt16() => _r.ReadInt16();
        public ushort ReadUInt16() => _r.ReadUInt16();
        public int ReadInt32() => _r.ReadInt32();
        public uint ReadUInt32() => _r.ReadUInt32();
        public long ReadInt64() => _r.ReadInt64();
        public ulong ReadUInt64() => _r.ReadUInt64();
        public float ReadSingle() => _r.ReadSingle();
        public double ReadDouble() => _r.ReadDouble();
        public Guid ReadGuid() => new Guid(Exactly(16));
        public Vector2 ReadVector2() => new Vector2(_r.ReadSingle(), _r.ReadSingle());
        public Vector3 ReadVector3() => new Vector3(_r.ReadSingle(), _r.ReadSingle(), _r.ReadSingle());
        public Quaternion ReadQuaternionUnpacked() => new Quaternion(_r.ReadSingle(), _r.ReadSingle(), _r.ReadSingle(), _r.ReadSingle());

        public string ReadStringAllocated()
        {
            int n = _r.ReadInt32();
            return n < 0 ? null : Encoding.UTF8.GetString(Exactly(n));
        }
        public string ReadString() => ReadStringAllocated();

        public byte[] ReadBytesAndSizeAllocated()
        {
            int n = _r.ReadInt32();
            return n < 0 ? null : Exactly(n);
        }

        private byte[] Exactly(int n)
        {
            if (n > Remaining) throw new EndOfStreamException($"[FishNet] Read past the end: {n} bytes wanted, {Remaining} left.");
            return _r.ReadBytes(n);
        }

        /// <summary>A registered GenericReader first, then the built-in types.</summary>
        public T Read<T>()
        {
            // With no GenericReader set for T, only the built-in types below can be read and
            // anything else throws, since this stub has none of FishNet's generated serializers
            // for custom types. Such a type needs an explicit GenericReader<T>.SetRead.
            if (GenericReader<T>.Read != null) return GenericReader<T>.Read(this);
            Type t = typeof(T);
            object o;
            if (t.IsEnum) o = Enum.ToObject(t, ReadInt64());
            else if (t == typeof(bool)) o = ReadBoolean();
            else if (t == typeof(byte)) o = ReadUInt8Unpacked();
            else if (t == typeof(short)) o = ReadInt16();
            else if (t == typeof(ushort)) o = ReadUInt16();
            else if (t == typeof(int)) o = ReadInt32();
            else if (t == typeof(uint)) o = ReadUInt32();
            else if (t == typeof(long)) o = ReadInt64();
            else if (t == typeof(ulong)) o = ReadUInt64();
            else if (t == typeof(float)) o = ReadSingle();
            else if (t == typeof(double)) o = ReadDouble();
            else if (t == typeof(string)) o = ReadStringAllocated();
            else if (t == typeof(Guid)) o = ReadGuid();
            else if (t == typeof(Vector2)) o = ReadVector2();
            else if (t == typeof(Vector3)) o = ReadVector3();
            else if (t == typeof(Quaternion)) o = ReadQuaternionUnpacked();
            else if (t == typeof(NetworkConnection)) o = NetworkManager?.ClientManager.ConnectionOf(ReadInt32());
            else if (typeof(NetworkObject).IsAssignableFrom(t)) o = Spawned(ReadInt32());
            else if (typeof(NetworkBehaviour).IsAssignableFrom(t))
            {
                int id = ReadInt32(), i = id >= 0 ? ReadInt32() : -1;
                NetworkObject n = Spawned(id);
                o = n != null && i >= 0 && i < n.NetworkBehaviours.Length ? n.NetworkBehaviours[i] : null;
            }
            else throw new InvalidOperationException($"[FishNet] No reader for {t.FullName}: register GenericReader<{t.Name}>.SetRead.");
            return o is T v ? v : default;
        }

        private NetworkObject Spawned(int id) =>
            id >= 0 && NetworkManager != null && NetworkManager.ClientManager.Objects.Spawned.TryGetValue(id, out NetworkObject n) ? n : null;
    }
}
