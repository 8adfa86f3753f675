// Stand-in for Microsoft SQL Server, for development and tests only: reads a SQLBatch or RPC request
// after its ALL_HEADERS, with the parameter types that the programs send.
using System.Buffers.Binary;
using System.Text;

namespace SqlServerStub;

sealed class RequestReader(byte[] data)
{
    int position = BinaryPrimitives.ReadInt32LittleEndian(data); // ALL_HEADERS, skipped

    public bool More => position < data.Length;

    byte Byte() => data[position++];

    byte[] Bytes(int count)
    {
        byte[] bytes = data.AsSpan(position, count).ToArray();
        position += count;
        return bytes;
    }

    ushort UInt16() => BinaryPrimitives.ReadUInt16LittleEndian(Bytes(2));

    int Int32() => BinaryPrimitives.ReadInt32LittleEndian(Bytes(4));

    /// <summary>The SQL text of a batch.</summary>
    public string Text() => Encoding.Unicode.GetString(Bytes(data.Length - position));

    /// <summary>Skips the procedure (an id such as 10 for sp_executesql, or a name) and its option flags.</summary>
    public void SkipProcedure()
    {
        ushort nameLength = UInt16();
        Bytes(nameLength == 0xFFFF ? 2 : nameLength * 2);
        UInt16();
    }

    /// <summary>
    /// One RPC parameter: NVARCHAR, NCHAR and NTEXT as string, VARBINARY, BINARY and IMAGE as
    /// byte[], INT as integer, NULL as null.
    /// </summary>
    public (string Name, object Value) Parameter()
    {
        string name = Encoding.Unicode.GetString(Bytes(Byte() * 2));
        Byte(); // status flags
        byte type = Byte();
        byte[] value;
        switch (type)
        {
            case 0x26: // INTN
                Byte();
                object number = Byte() switch
                {
                    0 => null,
                    1 => Byte(),
                    2 => BinaryPrimitives.ReadInt16LittleEndian(Bytes(2)),
                    4 => Int32(),
                    _ => BinaryPrimitives.ReadInt64LittleEndian(Bytes(8)),
                };
                return (name, number);
            case 0xE7: case 0xEF: case 0xA5: case 0xAD: // NVARCHAR, NCHAR, VARBINARY, BINARY
                bool max = UInt16() == 0xFFFF;
                if (type >= 0xE7)
                    Bytes(5); // collation
                if (max)
                {
                    value = Plp();
                }
                else
                {
                    ushort length = UInt16();
                    value = length == 0xFFFF ? null : Bytes(length);
                }
                break;
            case 0x63: case 0x22: // NTEXT, IMAGE
                Int32();
                if (type == 0x63)
                    Bytes(5);
                int size = Int32();
                value = size < 0 ? null : Bytes(size);
                break;
            default:
                throw new NotSupportedException($"parameter type 0x{type:X2} of {name}");
        }
        bool binary = type == 0xA5 || type == 0xAD || type == 0x22;
        return (name, value == null || binary ? value : Encoding.Unicode.GetString(value));
    }

    /// <summary>A value of a (max) type: its length, then chunks up to an empty one.</summary>
    byte[] Plp()
    {
        if (BinaryPrimitives.ReadUInt64LittleEndian(Bytes(8)) == ulong.MaxValue)
            return null;
        var value = new MemoryStream();
        for (int chunk = Int32(); chunk > 0; chunk = Int32())
            value.Write(Bytes(chunk));
        return value.ToArray();
    }
}
