// A plain stand-in for a MongoDB server (none can be had here): a small program on a loopback port that
// speaks enough of MongoDB's wire protocol for the official driver. It answers the connection handshake
// (hello/isMaster over OP_QUERY or OP_MSG), ping, insert (documents kept in memory per database and
// collection), find with an empty or equality filter (one batch) and endSessions. BSON is read and written
// with MongoDB.Bson.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace MongoDbStandIn;

public sealed class MongoDbStandInServer : IDisposable
{
    private const int OpReply = 1;
    private const int OpQuery = 2004;
    private const int OpMsg = 2013;

    private readonly TcpListener _listener;
    private readonly ConcurrentDictionary<string, List<BsonDocument>> _collections = new();
    private int _requestId;
    private int _connectionId;

    /// <summary>
    /// The name of every command received, in order.
    /// </summary>
    public ConcurrentQueue<string> Commands { get; } = new();

    public int Port { get; }

    /// <summary>
    /// Listens on 127.0.0.1 at the port given, or at a free one for 0.
    /// </summary>
    public MongoDbStandInServer(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptAsync();
    }

    public void Dispose() => _listener.Stop();

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch (Exception e) when (e is ObjectDisposedException or SocketException) { return; }
            _ = ServeAsync(client, Interlocked.Increment(ref _connectionId));
        }
    }

    private async Task ServeAsync(TcpClient client, int connectionId)
    {
        using var _ = client;
        var stream = client.GetStream();
        var header = new byte[16];
        try
        {
            while (true)
            {
                await stream.ReadExactlyAsync(header);
                var length = BinaryPrimitives.ReadInt32LittleEndian(header);
                var requestId = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
                var opCode = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(12));
                var body = new byte[length - 16];
                await stream.ReadExactlyAsync(body);

                var (command, isQuery) = opCode switch
                {
                    OpQuery => (ReadQuery(body), true),
                    OpMsg => (ReadMessage(body), false),
                    _ => throw new NotSupportedException($"Operation code {opCode} is not supported.")
                };
                var reply = Execute(command, connectionId);
                await stream.WriteAsync(isQuery ? Frame(OpReply, requestId, Reply(reply)) : Frame(OpMsg, requestId, Message(reply)));
            }
        }
        catch (Exception e) when (e is EndOfStreamException or IOException or NotSupportedException) { }
    }

    /// <summary>
    /// OP_QUERY: flags, full collection name, skip, limit, then the command document.
    /// </summary>
    private static BsonDocument ReadQuery(byte[] body)
    {
        var offset = Array.IndexOf(body, (byte)0, 4) + 1 + 8;
        return ReadDocument(body, ref offset);
    }

    /// <summary>
    /// OP_MSG: flags, then sections; a kind 1 section (a document sequence) joins the body as an array.
    /// </summary>
    private static BsonDocument ReadMessage(byte[] body)
    {
        var flags = BinaryPrimitives.ReadInt32LittleEndian(body);
        var end = body.Length - ((flags & 1) != 0 ? 4 : 0);
        var offset = 4;
        BsonDocument? command = null;
        var sequences = new List<(string, BsonArray)>();
        while (offset < end)
        {
            if (body[offset++] == 0)
            {
                command = ReadDocument(body, ref offset);
                continue;
            }
            var sectionEnd = offset + BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(offset));
            var nameEnd = Array.IndexOf(body, (byte)0, offset + 4);
            var name = Encoding.UTF8.GetString(body, offset + 4, nameEnd - offset - 4);
            var documents = new BsonArray();
            for (offset = nameEnd + 1; offset < sectionEnd;)
                documents.Add(ReadDocument(body, ref offset));
            sequences.Add((name, documents));
        }
        foreach (var (name, documents) in sequences)
            command![name] = documents;
        return command!;
    }

    private static BsonDocument ReadDocument(byte[] buffer, ref int offset)
    {
        var size = BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(offset));
        var document = BsonSerializer.Deserialize<BsonDocument>(buffer.AsSpan(offset, size).ToArray());
        offset += size;
        return document;
    }

    private BsonDocument Execute(BsonDocument command, int connectionId)
    {
        var name = command.GetElement(0).Name;
        Commands.Enqueue(name);
        var database = command.GetValue("$db", "admin").AsString;
        switch (name.ToLowerInvariant())
        {
            case "hello":
            case "ismaster":
                // This reply is fixed: the server is always a writable primary with set limits and
                // maxWireVersion 21, unlike MongoDB, which reports its own state and version.
                return new BsonDocument
                {
                    { "helloOk", true }, { "isWritablePrimary", true }, { "ismaster", true },
                    { "maxBsonObjectSize", 16 * 1024 * 1024 }, { "maxMessageSizeBytes", 48_000_000 },
                    { "maxWriteBatchSize", 100_000 }, { "localTime", DateTime.UtcNow },
                    { "logicalSessionTimeoutMinutes", 30 }, { "connectionId", connectionId },
                    { "minWireVersion", 0 }, { "maxWireVersion", 21 }, { "readOnly", false }, { "ok", 1.0 }
                };
            case "ping":
            case "endsessions":
                return new BsonDocument("ok", 1.0);
            case "insert":
            {
                // Documents are kept exactly as sent, with no _id added and a repeated _id not
                // refused, unlike MongoDB, which adds an ObjectId _id and rejects a duplicate key.
                var documents = command["documents"].AsBsonArray.Select(d => d.AsBsonDocument).ToList();
                var collection = _collections.GetOrAdd($"{database}.{command[0].AsString}", _ => []);
                lock (collection)
                    collection.AddRange(documents);
                return new BsonDocument { { "n", documents.Count }, { "ok", 1.0 } };
            }
            case "find":
            {
                var ns = $"{database}.{command[0].AsString}";
                var filter = command.GetValue("filter", new BsonDocument()).AsBsonDocument;
                var collection = _collections.GetOrAdd(ns, _ => []);
                BsonArray batch;
                lock (collection)
                    batch = new BsonArray(collection.Where(d => filter.All(f => d.TryGetValue(f.Name, out var v) && v.Equals(f.Value))));
                // The whole result goes back in firstBatch with cursor id 0, so the driver never
                // sends getMore, unlike MongoDB, which splits large results into batches.
                return new BsonDocument
                {
                    { "cursor", new BsonDocument { { "firstBatch", batch }, { "id", 0L }, { "ns", ns } } },
                    { "ok", 1.0 }
                };
            }
            default:
                return new BsonDocument
                {
                    { "ok", 0.0 }, { "errmsg", $"no such command: '{name}'" }, { "code", 59 }, { "codeName", "CommandNotFound" }
                };
        }
    }

    private byte[] Frame(int opCode, int responseTo, byte[] payload)
    {
        var frame = new byte[16 + payload.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, frame.Length);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(4), Interlocked.Increment(ref _requestId));
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(8), responseTo);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(12), opCode);
        payload.CopyTo(frame, 16);
        return frame;
    }

    /// <summary>
    /// OP_REPLY: flags, cursor id, starting from, number returned, then the document.
    /// </summary>
    private static byte[] Reply(BsonDocument document)
    {
        var bytes = document.ToBson();
        var payload = new byte[20 + bytes.Length];
        BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(16), 1);
        bytes.CopyTo(payload, 20);
        return payload;
    }

    /// <summary>
    /// OP_MSG: no flags, one kind 0 section.
    /// </summary>
    private static byte[] Message(BsonDocument document) => [0, 0, 0, 0, 0, .. document.ToBson()];
}
