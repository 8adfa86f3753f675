// Stand-in for Microsoft SQL Server, for development and tests only: writes the TDS tokens of an
// answer (ENVCHANGE, LOGINACK, ERROR, COLMETADATA, ROW, DONE) in little-endian order.
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServerStub;

sealed class TokenWriter() : BinaryWriter(new MemoryStream())
{
    const byte IntN = 0x26, VarBinary = 0xA5, NVarChar = 0xE7;
    // SQL_Latin1_General_CP1_CI_AS
    static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];

    public byte[] ToArray() => ((MemoryStream)OutStream).ToArray();

    void BVarChar(string text)
    {
        Write((byte)text.Length);
        Write(Encoding.Unicode.GetBytes(text));
    }

    /// <summary>A token whose body is preceded by its length in two bytes.</summary>
    void Token(byte token, Action<TokenWriter> body)
    {
        using var inner = new TokenWriter();
        body(inner);
        byte[] bytes = inner.ToArray();
        Write(token);
        Write((ushort)bytes.Length);
        Write(bytes);
    }

    public void EnvChange(byte type, string now, string before) => Token(0xE3, t =>
    {
        t.Write(type);
        t.BVarChar(now);
        t.BVarChar(before);
    });

    public void CollationChange() => Token(0xE3, t =>
    {
        t.Write((byte)7);
        t.Write((byte)Collation.Length);
        t.Write(Collation);
        t.Write((byte)0);
    });

    /// <summary>LOGINACK for TDS 7.4.</summary>
    public void LoginAck() => Token(0xAD, t =>
    {
        t.Write((byte)1);
        t.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        t.BVarChar("SqlServerStub");
        t.Write(new byte[] { 11, 0, 0, 0 });
    });

    public void Error(int number, byte severity, string message) => Token(0xAA, t =>
    {
        t.Write(number);
        t.Write((byte)1);
        t.Write(severity);
        t.Write((ushort)message.Length);
        t.Write(Encoding.Unicode.GetBytes(message));
        t.BVarChar("SqlServerStub");
        t.BVarChar("");
        t.Write(1);
    });

    public void Done(byte token, ushort status, ushort command, long rowCount)
    {
        Write(token);
        Write(status);
        Write(command);
        Write(rowCount);
    }

    /// <summary>
    /// COLMETADATA and one ROW per row. The declared SQLite type picks the column type: INT as a
    /// 4-byte int, BLOB, IMAGE or BINARY as varbinary(max), anything else as nvarchar(max).
    /// </summary>
    public long Rows(SqliteDataReader reader)
    {
        var types = new byte[reader.FieldCount];
        Write((byte)0x81);
        Write((ushort)types.Length);
        for (int i = 0; i < types.Length; i++)
        {
            string declared = reader.GetDataTypeName(i).ToUpperInvariant();
            types[i] = declared.Contains("INT") ? IntN
                : declared.Contains("BLOB") || declared.Contains("IMAGE") || declared.Contains("BINARY") ? VarBinary
                : NVarChar;
            Write(0);            // user type
            Write((ushort)1);    // flags: nullable
            Write(types[i]);
            if (types[i] == IntN)
            {
                Write((byte)4);
            }
            else
            {
                Write(ushort.MaxValue);
                if (types[i] == NVarChar)
                    Write(Collation);
            }
            BVarChar(reader.GetName(i));
        }
        long rows = 0;
        for (; reader.Read(); rows++)
        {
            Write((byte)0xD1);
            for (int i = 0; i < types.Length; i++)
            {
                if (reader.IsDBNull(i))
                {
                    if (types[i] == IntN)
                        Write((byte)0);
                    else
                        Write(ulong.MaxValue);
                }
                else if (types[i] == IntN)
                {
                    Write((byte)4);
                    Write(reader.GetInt32(i));
                }
                else
                {
                    Plp(types[i] == VarBinary ? reader.GetFieldValue<byte[]>(i) : Encoding.Unicode.GetBytes(reader.GetString(i)));
                }
            }
        }
        return rows;
    }

    /// <summary>A value of a (max) type: its length, one chunk, and the terminator.</summary>
    void Plp(byte[] data)
    {
        Write((ulong)data.Length);
        if (data.Length > 0)
        {
            Write(data.Length);
            Write(data);
        }
        Write(0);
    }
}
