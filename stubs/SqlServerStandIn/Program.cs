// Stand-in for a SQL Server, which cannot be had on these machines, for the sample app's SQL Server
// product pages. It speaks only the TDS messages that the app's driver (Microsoft.Data.SqlClient)
// sends, worked out from the open TDS specification: PRELOGIN (answered with encryption not
// supported), LOGIN7, SQL batches and RPC calls of sp_executesql. Each statement runs with its
// parameters on SQLite, in an in-memory database that holds the app's products table; rows, counts
// of changed rows and SQLite's errors go back as TDS tokens.
// Start: dotnet run --project stubs/SqlServerStandIn [port]    (listens on 127.0.0.1:1433)
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

const int packetSize = 4096;
// Latin1_General_CI_AS, the collation of every nvarchar that goes out.
byte[] collation = [0x09, 0x04, 0xD0, 0x00, 0x34];

int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
SqliteConnection database = new SqliteConnection("Data Source=:memory:");
database.Open();
using (SqliteCommand create = database.CreateCommand())
{
    create.CommandText = "CREATE TABLE products (id INTEGER PRIMARY KEY AUTOINCREMENT, title TEXT, name TEXT, description TEXT, price REAL, imgpath TEXT)";
    create.ExecuteNonQuery();
}

TcpListener listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{port}");
while (true)
{
    TcpClient client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => serve(client));
}

void serve(TcpClient client)
{
    using TcpClient connection = client;
    NetworkStream stream = client.GetStream();
    try
    {
        while (true)
        {
            (byte type, byte[] message) = readMessage(stream);
            byte[] reply;
            try
            {
                reply = type switch
                {
                    0x12 => preloginReply(),
                    0x10 => loginReply(message),
                    0x01 => execute(Encoding.Unicode.GetString(message.AsSpan(BitConverter.ToInt32(message))), [], false),
                    0x03 => rpc(message),
                    _ => throw new NotSupportedException($"TDS message type 0x{type:X2} is not served"),
                };
            }
            catch (Exception e) when (e is NotSupportedException || e is ArgumentException)
            {
                reply = failure(0xFD, 50000, e.Message);
            }
            writeMessage(stream, reply);
        }
    }
    catch (Exception e) when (e is IOException || e is EndOfStreamException)
    {
    }
}

// A message is one or more packets; the last has the end-of-message bit in its status.
(byte, byte[]) readMessage(Stream stream)
{
    MemoryStream message = new MemoryStream();
    byte[] header = new byte[8];
    while (true)
    {
        stream.ReadExactly(header);
        byte[] payload = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - header.Length];
        stream.ReadExactly(payload);
        message.Write(payload);
        if ((header[1] & 0x01) != 0) return (header[0], message.ToArray());
    }
}

// Replies are tabular results (type 4), cut into packets.
void writeMessage(Stream stream, byte[] reply)
{
    int count = Math.Max(1, (reply.Length + packetSize - 9) / (packetSize - 8));
    for (int i = 0; i < count; i++)
    {
        int offset = i * (packetSize - 8), length = Math.Min(packetSize - 8, reply.Length - offset);
        byte[] packet = new byte[length + 8];
        packet[0] = 0x04;
        packet[1] = (byte)(i == count - 1 ? 0x01 : 0x00);
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
        packet[6] = (byte)(i + 1);
        reply.AsSpan(offset, length).CopyTo(packet.AsSpan(8));
        stream.Write(packet);
    }
}

// Options VERSION (16.0) and ENCRYPTION (2: not supported), then the terminator.
byte[] preloginReply() => [0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 0x02];

// Any user and password are taken; the database the login names becomes the current one.
byte[] loginReply(byte[] login)
{
    string databaseName = Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, 68), BitConverter.ToUInt16(login, 70) * 2);
    using MemoryStream tokens = new MemoryStream();
    BinaryWriter w = new BinaryWriter(tokens);
    token(w, 0xE3, [0x01, .. bVarChar(databaseName), .. bVarChar("")]);
    token(w, 0xE3, [0x07, (byte)collation.Length, .. collation, 0]);
    // LOGINACK: SQL interface, TDS 7.4, program name and version 16.0.
    token(w, 0xAD, [0x01, 0x74, 0x00, 0x00, 0x04, .. bVarChar("SQLite stand-in"), 16, 0, 0, 0]);
    done(w, 0xFD, 0, 0);
    return tokens.ToArray();
}

// sp_executesql: the statement, the declarations of its parameters, then their values by name.
byte[] rpc(byte[] message)
{
    int at = BitConverter.ToInt32(message);
    if (BitConverter.ToUInt16(message, at) != 0xFFFF || BitConverter.ToUInt16(message, at + 2) != 10)
    {
        throw new NotSupportedException("Only sp_executesql is served");
    }
    at += 6;
    List<(string, object)> parameters = new List<(string, object)>();
    while (at < message.Length)
    {
        string name = Encoding.Unicode.GetString(message, at + 1, message[at] * 2);
        at += 1 + message[at] * 2 + 1;
        parameters.Add((name, readValue(message, ref at)));
    }
    return execute((string)parameters[0].Item2, parameters.Skip(2).ToList(), true);
}

// A parameter's TYPE_INFO and value: INTN, FLTN or NVARCHAR (up to 4000 characters, or max in chunks).
object readValue(byte[] m, ref int at)
{
    byte type = m[at++];
    if (type == 0x26 || type == 0x6D)
    {
        int length = m[at + 1];
        at += 2 + length;
        if (length == 0) return null;
        if (type == 0x6D) return length == 4 ? BitConverter.ToSingle(m, at - length) : BitConverter.ToDouble(m, at - length);
        return length == 4 ? BitConverter.ToInt32(m, at - length) : BitConverter.ToInt64(m, at - length);
    }
    if (type != 0xE7) throw new NotSupportedException($"TDS parameter type 0x{type:X2} is not served");
    ushort maxLength = BitConverter.ToUInt16(m, at);
    at += 2 + collation.Length;
    if (maxLength != 0xFFFF)
    {
        ushort length = BitConverter.ToUInt16(m, at);
        at += 2;
        if (length == 0xFFFF) return null;
        at += length;
        return Encoding.Unicode.GetString(m, at - length, length);
    }
    ulong total = BitConverter.ToUInt64(m, at);
    at += 8;
    if (total == ulong.MaxValue) return null;
    MemoryStream text = new MemoryStream();
    for (int chunk = BitConverter.ToInt32(m, at); chunk != 0; chunk = BitConverter.ToInt32(m, at))
    {
        text.Write(m, at + 4, chunk);
        at += 4 + chunk;
    }
    at += 4;
    return Encoding.Unicode.GetString(text.ToArray());
}

// Runs one statement on SQLite: its rows, or the count of rows it changed, or its error.
byte[] execute(string sql, List<(string, object)> parameters, bool procedure)
{
    using MemoryStream tokens = new MemoryStream();
    BinaryWriter w = new BinaryWriter(tokens);
    byte doneToken = procedure ? (byte)0xFF : (byte)0xFD;
    lock (database)
    {
        try
        {
            using SqliteCommand command = database.CreateCommand();
            command.CommandText = sql;
            foreach ((string name, object value) in parameters) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
            using SqliteDataReader reader = command.ExecuteReader();
            List<object[]> rows = new List<object[]>();
            while (reader.Read())
            {
                object[] row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            if (reader.FieldCount > 0) writeRows(w, reader, rows);
            done(w, doneToken, 0x10, reader.FieldCount > 0 ? rows.Count : reader.RecordsAffected);
        }
        catch (SqliteException e)
        {
            return failure(doneToken, e.SqliteErrorCode, e.Message, procedure);
        }
    }
    if (procedure) returnStatus(w);
    return tokens.ToArray();
}

// COLMETADATA and ROWs; a column's type is that of its first value that is not null: bigint, float, else nvarchar(max).
void writeRows(BinaryWriter w, SqliteDataReader reader, List<object[]> rows)
{
    byte[] types = new byte[reader.FieldCount];
    w.Write((byte)0x81);
    w.Write((ushort)types.Length);
    for (int i = 0; i < types.Length; i++)
    {
        object sample = rows.Select(row => row[i]).FirstOrDefault(value => value is not DBNull);
        types[i] = sample is long ? (byte)0x26 : sample is double ? (byte)0x6D : (byte)0xE7;
        w.Write(0u);
        w.Write((ushort)0x0001);
        w.Write(types[i]);
        if (types[i] == 0xE7)
        {
            w.Write((ushort)0xFFFF);
            w.Write(collation);
        }
        else w.Write((byte)8);
        w.Write(bVarChar(reader.GetName(i)));
    }
    foreach (object[] row in rows)
    {
        w.Write((byte)0xD1);
        for (int i = 0; i < types.Length; i++)
        {
            if (types[i] != 0xE7)
            {
                w.Write((byte)(row[i] is DBNull ? 0 : 8));
                if (row[i] is DBNull) continue;
                if (types[i] == 0x26) w.Write(Convert.ToInt64(row[i], CultureInfo.InvariantCulture));
                else w.Write(Convert.ToDouble(row[i], CultureInfo.InvariantCulture));
                continue;
            }
            if (row[i] is DBNull)
            {
                w.Write(ulong.MaxValue);
                continue;
            }
            byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(row[i], CultureInfo.InvariantCulture));
            w.Write((ulong)text.Length);
            if (text.Length > 0)
            {
                w.Write(text.Length);
                w.Write(text);
            }
            w.Write(0);
        }
    }
}

// An ERROR token of severity 16, so that the driver raises a SqlException, and a DONE that says so.
byte[] failure(byte doneToken, int number, string text, bool procedure = false)
{
    using MemoryStream tokens = new MemoryStream();
    BinaryWriter w = new BinaryWriter(tokens);
    token(w, 0xAA, [.. BitConverter.GetBytes(number), 1, 16, .. BitConverter.GetBytes((ushort)text.Length), .. Encoding.Unicode.GetBytes(text), .. bVarChar("stand-in"), .. bVarChar(""), .. BitConverter.GetBytes(1)]);
    done(w, doneToken, 0x02, 0);
    if (procedure) returnStatus(w);
    return tokens.ToArray();
}

void returnStatus(BinaryWriter w)
{
    w.Write((byte)0x79);
    w.Write(0);
    done(w, 0xFE, 0, 0);
}

void done(BinaryWriter w, byte doneToken, ushort status, long count)
{
    w.Write(doneToken);
    w.Write(status);
    w.Write((ushort)0);
    w.Write(count);
}

void token(BinaryWriter w, byte type, byte[] body)
{
    w.Write(type);
    w.Write((ushort)body.Length);
    w.Write(body);
}

byte[] bVarChar(string text) => [(byte)text.Length, .. Encoding.Unicode.GetBytes(text)];
