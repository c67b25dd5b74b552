// MongoStandIn: a small stand-in for a MongoDB server, for the sample app's MongoDB pages
// (001_dotnetCoreAppControllers, "mongodb pages" in HomeController). No MongoDB server can be
// installed here, so this program speaks just enough of the MongoDB wire protocol for the messages
// the app's driver (MongoDB.Driver 3.14) sends: the OP_QUERY handshake, then OP_MSG commands
// hello/isMaster, ping, endSessions, insert, find, update (replacement) and delete. Any other
// command gets an error reply (CommandNotFound). Documents are kept in memory per database and
// collection while it runs; nothing is written to disk.
//
// Start it from the repository root:   dotnet run --project stubs/MongoStandIn [port]
// (default port 27017, on 127.0.0.1 only).

using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

const int opReply = 1, opQuery = 2004, opMsg = 2013;

int port = args.Length > 0 ? int.Parse(args[0]) : 27017;
var collections = new Dictionary<string, List<BsonDocument>>();   // "db.collection" -> documents
int nextConnectionId = 0, nextRequestId = 0;

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"MongoDB stand-in listening on 127.0.0.1:{port}");
while (true)
{
    TcpClient client = await listener.AcceptTcpClientAsync();
    int connectionId = Interlocked.Increment(ref nextConnectionId);
    _ = Task.Run(() => serveConnection(client, connectionId));
}

// Reads messages from one connection and answers each until the client hangs up.
async Task serveConnection(TcpClient client, int connectionId)
{
    using (client)
    {
        NetworkStream stream = client.GetStream();
        try
        {
            var header = new byte[16];
            while (true)
            {
                await stream.ReadExactlyAsync(header);
                int length = BinaryPrimitives.ReadInt32LittleEndian(header);
                int requestId = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
                int opCode = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(12));
                var body = new byte[length - 16];
                await stream.ReadExactlyAsync(body);

                byte[] reply;
                if (opCode == opQuery)
                {
                    reply = answerQuery(body, connectionId);
                }
                else if (opCode == opMsg)
                {
                    uint flags = BinaryPrimitives.ReadUInt32LittleEndian(body);
                    reply = answerMsg(body, flags, connectionId);
                    if ((flags & 2) != 0) continue;   // moreToCome: the client expects no reply
                }
                else
                {
                    Console.Error.WriteLine($"unsupported opCode {opCode}; closing connection {connectionId}");
                    return;
                }
                await stream.WriteAsync(frame(reply, requestId, opCode == opQuery ? opReply : opMsg));
            }
        }
        catch (IOException)
        {
            // the client closed the connection (EndOfStreamException) or reset it
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"connection {connectionId}: {e.Message}");
        }
    }
}

// OP_QUERY, which the driver uses only for the handshake on "admin.$cmd": flags, collection name,
// skip, return count, query document. The answer is an OP_REPLY with one document.
byte[] answerQuery(byte[] body, int connectionId)
{
    int pos = 4;
    string fullName = readCString(body, ref pos);
    pos += 8;
    BsonDocument query = readDocument(body, ref pos);
    if (query.Contains("$query")) query = query["$query"].AsBsonDocument;
    query["$db"] = fullName.Substring(0, fullName.IndexOf('.'));
    BsonDocument result = runCommand(query, connectionId);
    // OP_REPLY: responseFlags, cursorID, startingFrom, numberReturned, documents.
    var reply = new MemoryStream();
    reply.Write(new byte[16]);
    reply.Write(BitConverter.GetBytes(1));
    reply.Write(result.ToBson());
    return reply.ToArray();
}

// OP_MSG: flagBits, then sections up to the end (or up to the CRC-32C checksum if flagged).
byte[] answerMsg(byte[] body, uint flags, int connectionId)
{
    int end = (flags & 1) != 0 ? body.Length - 4 : body.Length;
    int pos = 4;
    BsonDocument command = null;
    var sequences = new List<(string name, BsonArray docs)>();
    while (pos < end)
    {
        byte kind = body[pos++];
        if (kind == 0)
        {
            command = readDocument(body, ref pos);
        }
        else
        {
            int sectionEnd = pos + BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(pos));
            pos += 4;
            string name = readCString(body, ref pos);
            var docs = new BsonArray();
            while (pos < sectionEnd) docs.Add(readDocument(body, ref pos));
            sequences.Add((name, docs));
        }
    }
    foreach (var (name, docs) in sequences) command[name] = docs;

    var reply = new MemoryStream();
    reply.Write(new byte[5]);   // flagBits 0, then a kind 0 section
    reply.Write(runCommand(command, connectionId).ToBson());
    return reply.ToArray();
}

BsonDocument runCommand(BsonDocument command, int connectionId)
{
    string name = command.GetElement(0).Name;
    string db = command.GetValue("$db", "admin").AsString;
    string ns = db + "." + (command[0].IsString ? command[0].AsString : "");
    try
    {
        switch (name)
        {
            case "hello":
            case "isMaster":
            case "ismaster":
                return new BsonDocument
                {
                    { "helloOk", true },
                    { name == "hello" ? "isWritablePrimary" : "ismaster", true },
                    { "maxBsonObjectSize", 16 * 1024 * 1024 },
                    { "maxMessageSizeBytes", 48000000 },
                    { "maxWriteBatchSize", 100000 },
                    { "localTime", DateTime.UtcNow },
                    { "logicalSessionTimeoutMinutes", 30 },
                    { "connectionId", connectionId },
                    { "minWireVersion", 0 },
                    { "maxWireVersion", 21 },   // MongoDB 7.0; MongoDB.Driver 3.14 needs at least 9 (4.4)
                    { "ok", 1.0 },
                };
            case "ping":
            case "endSessions":
                return new BsonDocument("ok", 1.0);
            case "insert":
                return insert(ns, command);
            case "find":
                return find(ns, command);
            case "update":
                return update(ns, command);
            case "delete":
                return delete(ns, command);
            default:
                return error(59, "CommandNotFound", $"no such command: '{name}'");
        }
    }
    catch (NotSupportedException e)
    {
        return error(2, "BadValue", e.Message);
    }
}

BsonDocument insert(string ns, BsonDocument command)
{
    int n = 0;
    var writeErrors = new BsonArray();
    lock (collections)
    {
        List<BsonDocument> docs = collection(ns);
        BsonArray toInsert = command["documents"].AsBsonArray;
        for (int i = 0; i < toInsert.Count; i++)
        {
            BsonDocument doc = toInsert[i].AsBsonDocument;
            if (!doc.Contains("_id")) doc.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
            if (docs.Any(d => valuesEqual(d["_id"], doc["_id"])))
            {
                writeErrors.Add(new BsonDocument { { "index", i }, { "code", 11000 }, { "errmsg", $"E11000 duplicate key error collection: {ns} dup key: {{ _id: {doc["_id"]} }}" } });
                if (command.GetValue("ordered", true).ToBoolean()) break;
                continue;
            }
            docs.Add(doc);
            n++;
        }
    }
    return writeResult(new BsonDocument("n", n), writeErrors);
}

BsonDocument find(string ns, BsonDocument command)
{
    BsonDocument filter = command.GetValue("filter", new BsonDocument()).AsBsonDocument;
    int limit = Math.Abs(command.GetValue("limit", 0).ToInt32());   // 0 = no limit; the whole result goes in firstBatch
    var batch = new BsonArray();
    lock (collections)
    {
        foreach (BsonDocument doc in collection(ns).Where(d => matches(d, filter)))
        {
            if (limit > 0 && batch.Count == limit) break;
            batch.Add(doc.DeepClone());
        }
    }
    var cursor = new BsonDocument { { "firstBatch", batch }, { "id", 0L }, { "ns", ns } };
    return new BsonDocument { { "cursor", cursor }, { "ok", 1.0 } };
}

// Replacement updates only (no upsert): the first matched document is replaced, keeping its _id.
BsonDocument update(string ns, BsonDocument command)
{
    int n = 0, nModified = 0;
    lock (collections)
    {
        List<BsonDocument> docs = collection(ns);
        foreach (BsonDocument spec in command["updates"].AsBsonArray.Select(u => u.AsBsonDocument))
        {
            if (!spec["u"].IsBsonDocument || spec["u"].AsBsonDocument.Names.Any(k => k.StartsWith('$')) || spec.GetValue("upsert", false).ToBoolean())
                throw new NotSupportedException("only replacement updates without upsert are supported");
            int index = docs.FindIndex(d => matches(d, spec["q"].AsBsonDocument));
            if (index < 0) continue;
            BsonDocument replacement = withId(spec["u"].AsBsonDocument, docs[index]["_id"]);
            if (!replacement.Equals(docs[index])) nModified++;
            docs[index] = replacement;
            n++;
        }
    }
    return writeResult(new BsonDocument { { "n", n }, { "nModified", nModified } }, new BsonArray());
}

BsonDocument delete(string ns, BsonDocument command)
{
    int n = 0;
    lock (collections)
    {
        List<BsonDocument> docs = collection(ns);
        foreach (BsonDocument spec in command["deletes"].AsBsonArray.Select(d => d.AsBsonDocument))
        {
            BsonDocument filter = spec["q"].AsBsonDocument;
            if (spec.GetValue("limit", 0).ToInt32() != 1)
            {
                n += docs.RemoveAll(d => matches(d, filter));
                continue;
            }
            int index = docs.FindIndex(d => matches(d, filter));
            if (index < 0) continue;
            docs.RemoveAt(index);
            n++;
        }
    }
    return writeResult(new BsonDocument("n", n), new BsonArray());
}

// Filters: equality on top-level fields only, { field: value, ... }; a missing field equals null.
bool matches(BsonDocument doc, BsonDocument filter)
{
    foreach (BsonElement condition in filter)
    {
        if (condition.Name.StartsWith('$') || (condition.Value is BsonDocument d && d.Names.Any(k => k.StartsWith('$'))))
            throw new NotSupportedException($"unsupported filter: {filter}");
        if (!valuesEqual(doc.GetValue(condition.Name, BsonNull.Value), condition.Value)) return false;
    }
    return true;
}

bool valuesEqual(BsonValue a, BsonValue b)
{
    return a.IsNumeric && b.IsNumeric ? a.ToDouble() == b.ToDouble() : a.Equals(b);
}

BsonDocument withId(BsonDocument doc, BsonValue id)
{
    var copy = new BsonDocument("_id", id);
    foreach (BsonElement element in doc)
    {
        if (element.Name != "_id") copy.Add(element.Name, element.Value);
    }
    return copy;
}

List<BsonDocument> collection(string ns)
{
    if (!collections.TryGetValue(ns, out List<BsonDocument> docs)) collections[ns] = docs = new List<BsonDocument>();
    return docs;
}

BsonDocument writeResult(BsonDocument result, BsonArray writeErrors)
{
    if (writeErrors.Count > 0) result["writeErrors"] = writeErrors;
    result["ok"] = 1.0;
    return result;
}

BsonDocument error(int code, string codeName, string message)
{
    return new BsonDocument { { "ok", 0.0 }, { "errmsg", message }, { "code", code }, { "codeName", codeName } };
}

// Prepends the standard message header (length, requestID, responseTo, opCode).
byte[] frame(byte[] payload, int responseTo, int opCode)
{
    var message = new byte[16 + payload.Length];
    BinaryPrimitives.WriteInt32LittleEndian(message, message.Length);
    BinaryPrimitives.WriteInt32LittleEndian(message.AsSpan(4), Interlocked.Increment(ref nextRequestId));
    BinaryPrimitives.WriteInt32LittleEndian(message.AsSpan(8), responseTo);
    BinaryPrimitives.WriteInt32LittleEndian(message.AsSpan(12), opCode);
    payload.CopyTo(message, 16);
    return message;
}

BsonDocument readDocument(byte[] buffer, ref int pos)
{
    int size = BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(pos));
    BsonDocument doc = BsonSerializer.Deserialize<BsonDocument>(buffer.AsSpan(pos, size).ToArray());
    pos += size;
    return doc;
}

string readCString(byte[] buffer, ref int pos)
{
    int zero = Array.IndexOf(buffer, (byte)0, pos);
    string text = Encoding.UTF8.GetString(buffer, pos, zero - pos);
    pos = zero + 1;
    return text;
}
