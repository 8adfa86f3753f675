// Stand-in for Microsoft SQL Server, for development and tests only: one client connection. Its TDS
// messages (PRELOGIN, LOGIN7, SQLBatch, RPC sp_executesql) are read, their statements run on SQLite
// and the results answered as TDS tokens. Sign-in is not rebuilt: user and password are not checked.
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServerStub;

sealed class TdsSession(TcpClient client, string folder)
{
    const byte PreLogin = 0x12, Login7 = 0x10, SqlBatch = 0x01, Rpc = 0x03, TabularResult = 0x04;
    const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
    const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10;

    readonly NetworkStream stream = client.GetStream();
    int packetSize = 4096;
    SqliteConnection database;

    public void Run()
    {
        try
        {
            for (byte[] message = Receive(out byte type); message != null; message = Receive(out type))
            {
                // Message types other than these, such as an attention, get no answer here,
                // whereas SQL Server acknowledges an attention with a DONE token.
                if (type == PreLogin)
                    Send(PreLoginAnswer());
                else if (type == Login7)
                    Login(message);
                else if (type == SqlBatch || type == Rpc)
                    Execute(message, type == Rpc);
            }
        }
        catch (IOException)
        {
            // The client went away.
        }
        finally
        {
            database?.Dispose();
            client.Dispose();
        }
    }

    /// <summary>One whole message: packets are joined until the one marked end of message.</summary>
    byte[] Receive(out byte type)
    {
        var message = new MemoryStream();
        var header = new byte[8];
        type = 0;
        do
        {
            if (stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false) < header.Length)
                return null;
            type = header[0];
            var payload = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - header.Length];
            stream.ReadExactly(payload);
            message.Write(payload);
        } while ((header[1] & 0x01) == 0);
        return message.ToArray();
    }

    /// <summary>Sends a tabular result, split into packets of the negotiated size.</summary>
    void Send(byte[] data)
    {
        int offset = 0;
        byte packetId = 1;
        do
        {
            int length = Math.Min(packetSize - 8, data.Length - offset);
            var packet = new byte[length + 8];
            packet[0] = TabularResult;
            packet[1] = (byte)(offset + length == data.Length ? 0x01 : 0x00);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
            packet[6] = packetId++;
            Array.Copy(data, offset, packet, 8, length);
            stream.Write(packet);
            offset += length;
        } while (offset < data.Length);
    }

    static byte[] PreLoginAnswer()
    {
        // VERSION, ENCRYPTION = NOT_SUP (so the login comes in the clear), INSTOPT, MARS off.
        (byte Option, byte[] Data)[] options = [(0, [11, 0, 0, 0, 0, 0]), (1, [2]), (2, [0]), (4, [0])];
        var answer = new List<byte>();
        int offset = options.Length * 5 + 1;
        foreach (var (option, data) in options)
        {
            answer.AddRange([option, (byte)(offset >> 8), (byte)offset, 0, (byte)data.Length]);
            offset += data.Length;
        }
        answer.Add(0xFF);
        foreach (var (_, data) in options)
            answer.AddRange(data);
        return answer.ToArray();
    }

    void Login(byte[] login)
    {
        int requestedPacketSize = BinaryPrimitives.ReadInt32LittleEndian(login.AsSpan(8));
        int databaseOffset = BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(68));
        int databaseLength = BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(70));
        string name = Encoding.Unicode.GetString(login, databaseOffset, databaseLength * 2);
        string file = Path.Combine(folder, name + ".db");
        var tokens = new TokenWriter();
        if (!File.Exists(file))
        {
            tokens.Error(4060, 11, $"Cannot open database \"{name}\" requested by the login. The login failed.");
            tokens.Done(Done, DoneError, 0, 0);
            Send(tokens.ToArray());
            return;
        }
        database = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Mode = SqliteOpenMode.ReadWrite }.ToString());
        database.Open();
        tokens.EnvChange(1, name, "master");
        tokens.CollationChange();
        tokens.LoginAck();
        tokens.EnvChange(4, requestedPacketSize.ToString(), packetSize.ToString());
        tokens.Done(Done, 0, 0, 0);
        Send(tokens.ToArray());
        // Whatever packet size the client asks for is taken and echoed without bounds, unlike SQL
        // Server, which keeps the negotiated size within its allowed range.
        packetSize = requestedPacketSize;
    }

    /// <summary>
    /// Runs a SQLBatch, or an RPC that is sp_executesql: its first parameter is the statement, the
    /// second declares the parameters, and the others are bound to SQLite by their own names.
    /// </summary>
    void Execute(byte[] message, bool rpc)
    {
        var tokens = new TokenWriter();
        byte done = rpc ? DoneInProc : Done;
        ushort status = 0;
        try
        {
            var request = new RequestReader(message);
            using SqliteCommand command = database.CreateCommand();
            if (rpc)
            {
                request.SkipProcedure();
                command.CommandText = (string)request.Parameter().Value;
                request.Parameter();
                while (request.More)
                {
                    var (name, value) = request.Parameter();
                    command.Parameters.AddWithValue(name, value ?? DBNull.Value);
                }
            }
            else
            {
                command.CommandText = request.Text();
            }
            using SqliteDataReader reader = command.ExecuteReader();
            do
            {
                if (reader.FieldCount > 0)
                    tokens.Done(done, DoneMore | DoneCount, 0xC1, tokens.Rows(reader));
            } while (reader.NextResult());
            if (reader.RecordsAffected >= 0)
                tokens.Done(done, DoneMore | DoneCount, 0, reader.RecordsAffected);
        }
        catch (Exception e)
        {
            // Every failure is reported as error 50000, severity 16, with the SQLite message text,
            // unlike SQL Server, which gives each kind of error its own number and message.
            tokens.Error(50000, 16, e.Message);
            status = DoneError;
        }
        if (rpc)
        {
            tokens.Write((byte)0x79); // RETURNSTATUS
            tokens.Write(0);
            tokens.Done(DoneProc, status, 0xE0, 0);
        }
        else
        {
            tokens.Done(Done, status, 0, 0);
        }
        Send(tokens.ToArray());
    }
}
