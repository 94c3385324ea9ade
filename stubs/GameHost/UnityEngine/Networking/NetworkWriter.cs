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

        public short Position => (short)stream.Position;

        public byte[] ToArray() => stream.ToArray();

        public void Write(byte value) => writer.Write(value);
        public void Write(sbyte value) => writer.Write(value);
        public void Write(short value) => writer.Write(value);
        public void Write(ushort value) => writer.Write(value);
        public void Write(int value) => writer.Write(value);
        public void Write(uint value) => writer.Write(value);
        public void Write(long value) => writer.Write(value);
        public void Write(ulong value) => writer.Write(value);
        public void Write(float value) => writer.Write(value);
        public void Write(double value) => writer.Write(value);
        public void Write(bool value) => writer.Write((byte)(value ? 1 : 0));
        public void Write(char value) => writer.Write((ushort)value);

        // A string is its UTF-8 byte count as an unsigned 16-bit value, then the bytes; null is written as empty.
        public void Write(string value)
        {
            var bytes = Encoding.UTF8.GetBytes(value ?? "");
            if (bytes.Length > ushort.MaxValue) throw new IndexOutOfRangeException("NetworkWriter: string too long: " + bytes.Length);
            writer.Write((ushort)bytes.Length);
            writer.Write(bytes);
        }

        public void Write(byte[] buffer, int count) => writer.Write(buffer, 0, count);

        public void Write(byte[] buffer, int offset, int count) => writer.Write(buffer, offset, count);

        public void Write(Vector2 value)
        {
            Write(value.x);
            Write(value.y);
        }

        public void Write(Vector3 value)
        {
            Write(value.x);
            Write(value.y);
            Write(value.z);
        }

        public void Write(Vector4 value)
        {
            Write(value.x);
            Write(value.y);
            Write(value.z);
            Write(value.w);
        }

        public void Write(Quaternion value)
        {
            Write(value.x);
            Write(value.y);
            Write(value.z);
            Write(value.w);
        }

        public void Write(Color value)
        {
            Write(value.r);
            Write(value.g);
            Write(value.b);
            Write(value.a);
        }

        public void Write(Color32 value)
        {
            Write(value.r);
            Write(value.g);
            Write(value.b);
            Write(value.a);
        }

        public void Write(NetworkInstanceId value) => WritePackedUInt32(value.Value);

        // A GameObject or NetworkIdentity travels as its network id (0 for none).
        public void Write(GameObject value)
        {
            var identity = value ? value.GetComponent<NetworkIdentity>() : null;
            Write(identity ? identity.netId : NetworkInstanceId.Invalid);
        }

        public void Write(NetworkIdentity value) => Write(value ? value.netId : NetworkInstanceId.Invalid);

        public void Write(MessageBase msg) => msg.Serialize(this);

        // Seven bits per byte, low bits first; the high bit says more bytes follow.
        public void WritePackedUInt32(uint value) => WritePackedUInt64(value);

        public void WritePackedUInt64(ulong value)
        {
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
        readonly int length;

        public NetworkReader(byte[] buffer)
        {
            reader = new BinaryReader(new MemoryStream(buffer ?? new byte[0], false), Encoding.UTF8);
            length = buffer?.Length ?? 0;
        }

        public NetworkReader(NetworkWriter writer) : this(writer.ToArray()) { }

        public uint Position => (uint)reader.BaseStream.Position;

        public int Length => length;

        public byte ReadByte() => reader.ReadByte();
        public sbyte ReadSByte() => reader.ReadSByte();
        public short ReadInt16() => reader.ReadInt16();
        public ushort ReadUInt16() => reader.ReadUInt16();
        public int ReadInt32() => reader.ReadInt32();
        public uint ReadUInt32() => reader.ReadUInt32();
        public long ReadInt64() => reader.ReadInt64();
        public ulong ReadUInt64() => reader.ReadUInt64();
        public float ReadSingle() => reader.ReadSingle();
        public double ReadDouble() => reader.ReadDouble();
        public bool ReadBoolean() => reader.ReadByte() != 0;
        public char ReadChar() => (char)reader.ReadUInt16();

        public string ReadString()
        {
            int count = reader.ReadUInt16();
            return Encoding.UTF8.GetString(ReadBytes(count));
        }

        public byte[] ReadBytes(int count)
        {
            var bytes = reader.ReadBytes(count);
            if (bytes.Length < count) throw new EndOfStreamException("NetworkReader: wanted " + count + " bytes, " + bytes.Length + " left");
            return bytes;
        }

        public Vector2 ReadVector2() => new Vector2(ReadSingle(), ReadSingle());

        public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());

        public Vector4 ReadVector4() => new Vector4(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());

        public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());

        public Color ReadColor() => new Color(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());

        public Color32 ReadColor32() => new Color32(ReadByte(), ReadByte(), ReadByte(), ReadByte());

        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(ReadPackedUInt32());

        // The object with that network id on this peer, or null.
        public GameObject ReadGameObject() => ClientScene.FindLocalObject(ReadNetworkId());

        public NetworkIdentity ReadNetworkIdentity()
        {
            var go = ReadGameObject();
            return go ? go.GetComponent<NetworkIdentity>() : null;
        }

        public TMsg ReadMessage<TMsg>() where TMsg : MessageBase, new()
        {
            var msg = new TMsg();
            msg.Deserialize(this);
            return msg;
        }

        public uint ReadPackedUInt32()
        {
            ulong value = ReadPackedUInt64();
            if (value > uint.MaxValue) throw new IndexOutOfRangeException("NetworkReader: packed value does not fit 32 bits");
            return (uint)value;
        }

        public ulong ReadPackedUInt64()
        {
            ulong value = 0;
            for (int shift = 0; ; shift += 7)
            {
                if (shift > 63) throw new IndexOutOfRangeException("NetworkReader: packed value too long");
                byte b = reader.ReadByte();
                value |= (ulong)(b & 0x7F) << shift;
                if ((b & 0x80) == 0) return value;
            }
        }
    }
}
