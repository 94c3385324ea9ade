/*
 * Serializes state into an in-memory byte buffer and reads it back. When writing, the first Write
 * call lazily creates a MemoryStream and BinaryWriter, and Close copies the written bytes into
 * data and disposes both. When reading, a Snapshot built from a BinaryReader takes one
 * length-prefixed block as data, and the first Read call wraps data in a new stream. No type tags
 * are stored, so values must be read in exactly the order and types they were written, and arrays
 * carry no length, so the reader supplies arrays of the right size.
 */
using System.IO;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace Pantheon.Emulators
{
    public class Snapshot
    {
        public BinaryWriter writer;
        public BinaryReader reader;
        public MemoryStream stream;
        /// <summary>
        /// The finished bytes: filled by Close after writing, or by the BinaryReader constructor
        /// before reading.
        /// </summary>
        public byte[] data;

        public Snapshot()
        {
        }

        /// <summary>
        /// Reads a 32-bit length and then that many bytes; if the source ends early, data is
        /// shorter than the stated length.
        /// </summary>
        public Snapshot(BinaryReader reader)
        {
            int len = reader.ReadInt32();
            data = reader.ReadBytes(len);
        }

        /// <summary>
        /// Writer and reader share the stream field, so a snapshot is handled either as one being
        /// written or as one being read; after a write, Close leaves only data behind.
        /// </summary>
        public void Close()
        {
            if (writer != null)
            {
                data = stream.ToArray();
                writer.Close();
                writer = null;
                stream.Close();
                stream = null;
            }
            if (reader != null)
            {
                reader.Close();
                reader = null;
                stream.Close();
                stream = null;
            }
        }

        /// <summary>
        /// Keeps the existing writer, so successive Write calls append to the same stream until
        /// Close.
        /// </summary>
        private void CreateWriter()
        {
            if (writer != null)
                return;
            stream = new MemoryStream();
            writer = new BinaryWriter(stream);
        }

        /// <summary>
        /// Stores one byte per flag, 1 for true and 0 for false, with no length prefix.
        /// </summary>
        public void Write(bool[] data)
        {
            CreateWriter();
            byte[] buf = new byte[data.Length];
            for (int i = 0; i < data.Length; i++)
                buf[i] = (byte)(data[i] ? 1 : 0);
            writer.Write(buf);
        }

        public void Write(byte[] data)
        {
            CreateWriter();
            writer.Write(data);
        }

        /// <summary>
        /// Stores each value low byte first: 0x1234 becomes 0x34, 0x12.
        /// </summary>
        public void Write(ushort[] data)
        {
            CreateWriter();
            byte[] buf = new byte[data.Length * 2];
            for (int i = 0; i < data.Length; i++)
            {
                buf[i * 2] = (byte)(data[i] & 0xff);
                buf[i * 2 + 1] = (byte)(data[i] >> 8);
            }
            writer.Write(buf);
        }

        /// <summary>
        /// Four bytes per pixel in R, G, B, A order, matching ReadColors.
        /// </summary>
        public void Write(Color[] data)
        {
            CreateWriter();
            byte[] buf = new byte[data.Length * 4];
            for (int i = 0; i < data.Length; i++)
            {
                buf[i * 4] = data[i].R;
                buf[i * 4 + 1] = data[i].G;
                buf[i * 4 + 2] = data[i].B;
                buf[i * 4 + 3] = data[i].A;
            }
            writer.Write(buf);
        }

        public void Write(bool data)
        {
            CreateWriter();
            writer.Write(data);
        }

        public void Write(byte data)
        {
            CreateWriter();
            writer.Write(data);
        }

        public void Write(ushort data)
        {
            CreateWriter();
            writer.Write(data);
        }

        public void Write(int data)
        {
            CreateWriter();
            writer.Write(data);
        }

        public void Write(uint data)
        {
            CreateWriter();
            writer.Write(data);
        }

        public void Write(long data)
        {
            CreateWriter();
            writer.Write(data);
        }

        public void Write(ulong data)
        {
            CreateWriter();
            writer.Write(data);
        }

        public void Write(float data)
        {
            CreateWriter();
            writer.Write(data);
        }

        /// <summary>
        /// BinaryWriter stores a string with a length prefix, so ReadString recovers it without a
        /// size from the caller.
        /// </summary>
        public void Write(string data)
        {
            CreateWriter();
            writer.Write(data);
        }

        /// <summary>
        /// Wraps data in a fresh stream the first time a value is read, with the position at the
        /// start of data.
        /// </summary>
        private void CreateReader()
        {
            if (reader != null)
                return;
            stream = new MemoryStream(data);
            reader = new BinaryReader(stream);
            stream.Position = 0;
        }

        /// <summary>
        /// Any byte other than 1 reads as false; if fewer bytes remain than requested, the missing
        /// entries stay 0 and also read as false.
        /// </summary>
        public void ReadBools(bool[] data)
        {
            CreateReader();
            byte[] buf = new byte[data.Length];
            reader.Read(buf, 0, buf.Length);
            for (int i = 0; i < data.Length; i++)
                data[i] = buf[i] == 1;
        }

        public void ReadBytes(byte[] data)
        {
            CreateReader();
            reader.Read(data, 0, data.Length);
        }

        /// <summary>
        /// Rebuilds each value as low byte plus high byte times 256, reversing Write(ushort[]).
        /// </summary>
        public void ReadUShorts(ushort[] data)
        {
            CreateReader();
            byte[] buf = new byte[data.Length * 2];
            reader.Read(buf, 0, buf.Length);
            for (int i = 0; i < data.Length; i++)
                data[i] = (ushort)(buf[i * 2] + buf[i * 2 + 1] * 256);
        }

        /// <summary>
        /// Color is a struct, so each channel is assigned directly into the caller's array
        /// elements.
        /// </summary>
        public void ReadColors(Color[] data)
        {
            CreateReader();
            byte[] buf = new byte[data.Length * 4];
            reader.Read(buf, 0, buf.Length);
            for (int i = 0; i < data.Length; i++)
            {
                data[i].R = buf[i * 4];
                data[i].G = buf[i * 4 + 1];
                data[i].B = buf[i * 4 + 2];
                data[i].A = buf[i * 4 + 3];
            }
        }

        /// <summary>
        /// The scalar reads below mirror the scalar Write overloads one for one.
        /// </summary>
        public bool ReadBoolean()
        {
            CreateReader();
            return reader.ReadBoolean();
        }

        public byte ReadByte()
        {
            CreateReader();
            return reader.ReadByte();
        }

        public ushort ReadUShort()
        {
            CreateReader();
            return reader.ReadUInt16();
        }

        public int ReadInt()
        {
            CreateReader();
            return reader.ReadInt32();
        }

        public uint ReadUInt()
        {
            CreateReader();
            return reader.ReadUInt32();
        }

        public long ReadLong()
        {
            CreateReader();
            return reader.ReadInt64();
        }

        public ulong ReadULong()
        {
            CreateReader();
            return reader.ReadUInt64();
        }

        public float ReadFloat()
        {
            CreateReader();
            return reader.ReadSingle();
        }

        public string ReadString()
        {
            CreateReader();
            return reader.ReadString();
        }
    }
}
