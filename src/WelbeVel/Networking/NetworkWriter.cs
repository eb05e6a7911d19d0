using System.IO;
using System.Text;
using UnityEngine;

namespace WelbeVel.Networking
{
    /// <summary>
    /// Writes little-endian through BinaryWriter; NetworkReader reads the same layout.
    /// </summary>
    public class NetworkWriter
    {
        private MemoryStream stream;
        private BinaryWriter writer;

        public NetworkWriter(int expectedSize = 32)
        {
            this.stream = new MemoryStream(expectedSize);
            this.writer = new BinaryWriter(stream);
        }
        /// <summary>
        ///     Resets the stored data
        /// </summary>
        public void Reset()
        {
            // Rewinds and truncates so that the next writes start at byte 0.
            writer.Flush();
            this.stream.Position = 0;
            this.stream.SetLength(0);
        }

        /// <summary>
        ///     Serialize 3 floating point numbers
        /// </summary>
        public void Write(Vector3 value)
        {
            writer.Write(value.x);
            writer.Write(value.y);
            writer.Write(value.z);
        }

        /// <summary>
        ///     Write a byte
        /// </summary>
        public void Write(byte value)
        {
            writer.Write(value);
        }

        /// <summary>
        ///     Write a boolean
        /// </summary>
        public void Write(bool value)
        {
            writer.Write(value);
        }

        /// <summary>
        ///     Write a character
        /// </summary>
        public void Write(char value)
        {
            // BinaryWriter encodes the char as UTF-8, which can take more than one byte.
            writer.Write(value);
        }

        /// <summary>
        ///     Write a UTF8-encoded string
        /// </summary>
        public void Write(string value)
        {
            // An int byte count comes first for NetworkReader.ReadString, then BinaryWriter's own
            // length prefix and the UTF-8 bytes. value must not be null, because GetByteCount
            // throws on null.
            writer.Write(Encoding.UTF8.GetByteCount(value));
            writer.Write(value);
        }

        /// <summary>
        ///     Write a 16-bit integer
        /// </summary>
        public void Write(short value)
        {
                writer.Write(value);
        }

        /// <summary>
        ///     Write a 16-bit unsigned integer
        /// </summary>
        public void Write(ushort value)
        {
                writer.Write(value);
        }

        /// <summary>
        ///     Write a 32-bit signed integer
        /// </summary>
        public void Write(int value)
        {
                writer.Write(value);
        }

        /// <summary>
        ///     Write a 32-bit floating point number
        /// </summary>
        public void Write(float value)
        {
                writer.Write(value);
        }

        /// <summary>
        ///     Write a 32-bit unsigned integer
        /// </summary>
        public void Write(uint value)
        {
                writer.Write(value);
        }

        /// <summary>
        ///     Write a 64-bit floating point number
        /// </summary>
        public void Write(double value)
        {
                writer.Write(value);
        }

        /// <summary>
        ///     Write a 64-bit signed integer
        /// </summary>
        public void Write(long value)
        {
                writer.Write(value);
        }

        /// <summary>
        ///     Write a 64-bit unsigned integer
        /// </summary>
        public void Write(ulong value)
        {
                writer.Write(value);
        }

        /// <summary>
        /// Each element gets a one-byte type tag. Only exact string, int, float and long keep their
        /// value; any other type is sent as int 0, so a bool or double arrives as 0. Elements must
        /// be non-null, since GetType is called on each.
        /// </summary>
        public void WriteArray(object[] array)
        {
            writer.Write(array.Length);
            foreach (var arg in array)
            {
                var argType = arg.GetType();
                if (argType == typeof (string))
                {
                    writer.Write(NetworkReader.StringType);
                    Write((string) arg);
                }
                else if (argType == typeof(int))
                {
                    writer.Write(NetworkReader.IntType);
                    writer.Write((int)arg);
                }
                else if (argType == typeof(float))
                {
                    writer.Write(NetworkReader.FloatType);
                    writer.Write((float)arg);
                }
                else if (argType == typeof(long))
                {
                    writer.Write(NetworkReader.LongType);
                    writer.Write((long)arg);
                }
                else
                {
                    writer.Write(NetworkReader.IntType);
                    writer.Write(0);
                }
            }
        }

        /// <summary>
        ///     Convert the stored data to a byte array
        /// </summary>
        public byte[] ToArray()
        {
            return this.stream.ToArray();
        }
    }
}
