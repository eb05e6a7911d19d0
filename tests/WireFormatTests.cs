/*
 * Round-trip tests of NetworkWriter and NetworkReader. Values written in sequence must read back
 * equal, and in the same order, from the writer's bytes. The reader is called in exactly the order
 * of the writes, so a write that uses a different number of bytes than its read would shift every
 * later value.
 */
using UnityEngine;
using WelbeVel.Networking;
using Xunit;

public class WireFormatTests
{
    [Fact]
    public void EachWriteIsReadBack()
    {
        var writer = new NetworkWriter();
        writer.Write((byte)9);
        writer.Write(true);
        writer.Write('x');
        writer.Write("text");
        // Non-ASCII characters check that strings read back intact.
        writer.Write("héllo wörld");
        // A 200-character string sits beside the short ones to check that a longer length is
        // handled as well.
        writer.Write(new string('a', 200));
        writer.Write((short)-2);
        writer.Write((ushort)3);
        writer.Write(-4);
        writer.Write(5.5f);
        writer.Write(6u);
        writer.Write(7.25);
        writer.Write(-8L);
        writer.Write(9UL);
        writer.Write(new Vector3(1, 2, 3));
        // This char after the Vector3 shows that reading the vector used up exactly the vector's
        // own bytes.
        writer.Write('y');
        var reader = new NetworkReader(writer.ToArray());
        Assert.Equal(9, reader.ReadByte());
        Assert.True(reader.ReadBoolean());
        Assert.Equal('x', reader.ReadChar());
        Assert.Equal("text", reader.ReadString());
        Assert.Equal("héllo wörld", reader.ReadString());
        Assert.Equal(new string('a', 200), reader.ReadString());
        Assert.Equal(-2, reader.ReadShort());
        Assert.Equal(3, reader.ReadUShort());
        Assert.Equal(-4, reader.ReadInt());
        Assert.Equal(5.5f, reader.ReadFloat());
        Assert.Equal(6u, reader.ReadUInt());
        Assert.Equal(7.25, reader.ReadDouble());
        Assert.Equal(-8L, reader.ReadLong());
        Assert.Equal(9UL, reader.ReadULong());
        Assert.Equal(new Vector3(1, 2, 3), reader.ReadVector3());
        Assert.Equal('y', reader.ReadChar());
    }

    [Fact]
    public void ArraysKeepEachElementType()
    {
        var writer = new NetworkWriter();
        // Assert.Equal on object arrays compares elements with Equals, so each element must come
        // back with its original type (String, Int32, Single, Int64), not just an equal number.
        writer.WriteArray(new object[] { "a", 1, 2.5f, 3L });
        writer.WriteArray(new object[0]);
        // The string after the empty array shows that reading an empty array leaves the reader at
        // the next value.
        writer.Write("after");
        var reader = new NetworkReader(writer.ToArray());
        Assert.Equal(new object[] { "a", 1, 2.5f, 3L }, reader.ReadArray());
        Assert.Empty(reader.ReadArray());
        Assert.Equal("after", reader.ReadString());
    }
}
