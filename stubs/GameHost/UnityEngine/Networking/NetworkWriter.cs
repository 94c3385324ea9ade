// Stand-in for UnityEngine.Networking's NetworkWriter and NetworkReader: little-endian binary serialization of the values the plug-ins send.
using System;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public partial class NetworkWriter
    {
        readonly MemoryStream stream = new MemoryStream();
        readonly BinaryWriter writer;

        public NetworkWriter() => writer = new BinaryWriter(stream, Encoding.UTF8, true);

        public byte[] ToArray() => stream.ToArray();

        public void Write(byte value) => writer.Write(value);
        public void Write(sbyte value) => writer.Write(value);
        public void Write(ushort value) => writer.Write(value);
        public void Write(int value) => writer.Write(value);
        public void Write(uint value) => writer.Write(value);
        public void Write(ulong value) => writer.Write(value);
        public void Write(float value) => writer.Write(value);
        public void Write(bool value) => writer.Write((byte)(value ? 1 : 0));

        // A string is its UTF-8 byte count as an unsigned 16-bit value, then the bytes; null is written as empty.
        public void Write(string value)
        {
            var bytes = Encoding.UTF8.GetBytes(value ?? "");
            // Strings are refused here only past 65535 UTF-8 bytes; Unity's NetworkWriter already
            // throws at 32768 bytes (32 KB).
            if (bytes.Length > ushort.MaxValue) throw new IndexOutOfRangeException("NetworkWriter: string too long: " + bytes.Length);
            writer.Write((ushort)bytes.Length);
            writer.Write(bytes);
        }

        public void Write(Vector3 value)
        {
            Write(value.x);
            Write(value.y);
            Write(value.z);
        }

        public void Write(NetworkInstanceId value) => WritePackedUInt32(value.Value);

        // Seven bits per byte, low bits first; the high bit says more bytes follow.
        internal void WritePackedUInt32(uint value)
        {
            // Unity packs differently: values up to 240 take one byte, and larger ones start with
            // a byte from 241 up that marks the length. So from 128 up this stub's bytes differ
            // from Unity's, though the stub's own reader reads them back.
            do
            {
                byte b = (byte)(value & 0x7F);
                value >>= 7;
                if (value != 0) b |= 0x80;
                writer.Write(b);
            }
            while (value != 0);
        }
    }

    public partial class NetworkReader
    {
        readonly BinaryReader reader;

        public NetworkReader(byte[] buffer) => reader = new BinaryReader(new MemoryStream(buffer ?? new byte[0], false), Encoding.UTF8);

        public byte ReadByte() => reader.ReadByte();
        public sbyte ReadSByte() => reader.ReadSByte();
        public ushort ReadUInt16() => reader.ReadUInt16();
        public int ReadInt32() => reader.ReadInt32();
        public uint ReadUInt32() => reader.ReadUInt32();
        public ulong ReadUInt64() => reader.ReadUInt64();
        public float ReadSingle() => reader.ReadSingle();
        public bool ReadBoolean() => reader.ReadByte() != 0;

        public string ReadString()
        {
            int count = reader.ReadUInt16();
            var bytes = reader.ReadBytes(count);
            if (bytes.Length < count) throw new EndOfStreamException("NetworkReader: wanted " + count + " bytes, " + bytes.Length + " left");
            return Encoding.UTF8.GetString(bytes);
        }

        public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());

        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(ReadPackedUInt32());

        uint ReadPackedUInt32()
        {
            uint value = 0;
            for (int shift = 0; ; shift += 7)
            {
                if (shift > 28) throw new IndexOutOfRangeException("NetworkReader: packed value too long");
                byte b = reader.ReadByte();
                value |= (uint)(b & 0x7F) << shift;
                if ((b & 0x80) == 0) return value;
            }
        }
    }
}
