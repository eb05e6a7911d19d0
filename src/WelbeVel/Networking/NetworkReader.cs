/*
 * Reads values from a received message by moving an offset cursor forward through the byte array,
 * following the layout NetworkWriter produces. Each Read call decodes at the current offset with
 * BitConverter and advances by the value's size, so values must be read in the order they were
 * written. The type tags StringType through LongType are shared with NetworkWriter.WriteArray.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace WelbeVel.Networking
{
    public class NetworkReader
    {
        public const byte StringType = 1;
        public const byte FloatType = 2;
        public const byte IntType = 3;
        public const byte LongType = 4;
        private int offset;
        private MemoryStream stream;
        private BinaryReader reader;
        private byte[] data;

        /// <summary>
        /// Starts reading at the given offset; the other constructor starts at 0.
        /// </summary>
        public NetworkReader(int offset, byte[] aData)
        {
            this.offset = offset;
            this.data = aData;
        }

        public NetworkReader(byte[] aData)
        {
            this.data = aData;
        }

        public byte[] Data
        {
            get
            {
                return this.data;
            }
            set
            {
                // Replacing the array leaves offset where it was.
                this.data = value;
            }
        }

        public bool ReadBoolean()
        {
            bool result = BitConverter.ToBoolean(this.data, this.offset);
            this.offset++;
            return result;
        }

        public byte ReadByte()
        {
            byte result = this.data[this.offset];
            this.offset++;
            return result;
        }

        public char ReadChar()
        {
            char result = (char)this.data[this.offset];
            this.offset++;
            return result;
        }

        public string ReadString()
        {
            // Strings arrive as NetworkWriter writes them: an int UTF-8 byte count, then the
            // prefix BinaryWriter adds, then the bytes. For example, "abc" takes 4 + 1 + 3 = 8
            // bytes.
            int length = this.ReadInt();
            // Skips the writer's own length prefix: seven bits a byte, the high bit set on all but the last.
            while ((this.ReadByte() & 0x80) != 0) { }
            string result = Encoding.UTF8.GetString(this.data, this.offset, length);
            this.offset += length;
            return result;
        }

        public short ReadShort()
        {
            short result = BitConverter.ToInt16(this.data, this.offset);
            this.offset += 2;
            return result;
        }

        public ushort ReadUShort()
        {
            ushort result = BitConverter.ToUInt16(this.data, this.offset);
            this.offset += 2;
            return result;
        }

        public int ReadInt()
        {
            int result = BitConverter.ToInt32(this.data, this.offset);
            this.offset += 4;
            return result;
        }

        public float ReadFloat()
        {
            float result = BitConverter.ToSingle(this.data, this.offset);
            this.offset += 4;
            return result;
        }

        public uint ReadUInt()
        {
            uint result = BitConverter.ToUInt32(this.data, this.offset);
            this.offset += 4;
            return result;
        }

        public double ReadDouble()
        {
            double result = BitConverter.ToDouble(this.data, this.offset);
            this.offset += 8;
            return result;
        }

        public long ReadLong()
        {
            long result = BitConverter.ToInt64(this.data, this.offset);
            this.offset += 8;
            return result;
        }

        public ulong ReadULong()
        {
            ulong result = BitConverter.ToUInt64(this.data, this.offset);
            this.offset += 8;
            return result;
        }

        public object[] ReadArray()
        {
            int count = this.ReadInt();
            // A count outside 1 to 256 yields an empty array without reading any elements, which
            // leaves the cursor just after the count.
            if (count > 256 || count < 1)
            {
                return new object[0];
            }
            object[] result = new object[count];
            for (int i = 0; i < count; i++)
            {
                byte type = this.ReadByte();
                // Each element is a type tag byte followed by its value.
                result[i] = ReadType(type);
            }
            return result;
        }

        private object ReadType(byte type)
        {
            switch (type)
            {
                case StringType:
                    return ReadString();
                case FloatType:
                    return ReadFloat();
                case IntType:
                    return ReadInt();
                case LongType:
                    return ReadLong();
            }
            // An unknown tag yields null and reads nothing further, so the bytes that follow are
            // read as the next tag.
            return null;
        }

        public Vector3 ReadVector3()
        {
            // C# evaluates arguments left to right, so x, y and z are read in the order
            // NetworkWriter wrote them.
            return new Vector3(this.ReadFloat(), this.ReadFloat(), this.ReadFloat());
        }
    }
}
