// Stand-in for the ERP's SQL Server, for running the stock sync where no SQL Server can be had.
// It speaks just enough TDS for System.Data.SqlClient: PRELOGIN (no encryption), LOGIN7 (the
// catalog, user and password are accepted as given) and SQL batches, which run on an in-memory
// SQLite database filled from a seed script, with T-SQL's isnull and len.
// Usage: SqlServer <port> <seed.sql>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

// Serves each TCP client on its own task, with all clients sharing one in-memory SQLite database
// under a lock, and answers prelogin, login and SQL batch messages with hand-built TDS tokens.
var db = new SqliteConnection("Data Source=:memory:");
db.Open();
db.CreateFunction("len", (string s) => s?.TrimEnd().Length);
using (var seed = new SqliteCommand(File.ReadAllText(args[1]), db)) seed.ExecuteNonQuery();
var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
Console.WriteLine("listening on 127.0.0.1," + args[0]);
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => Serve(client));
}

void Serve(TcpClient client)
{
    using var stream = client.GetStream();
    try
    {
        while (true)
        {
            // Only prelogin, login and SQL batch messages get a reply; any other message type,
            // such as an RPC call, is dropped with no answer, where SQL Server would respond.
            var (type, message) = Receive(stream);
            var reply = new MemoryStream();
            if (type == 0x12)
                // VERSION, then ENCRYPTION = 0x02 (not supported)
                reply.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 0, 0, 0, 0, 2 });
            else if (type == 0x10)
            {
                var ack = new MemoryStream();
                ack.Write(new byte[] { 1, 0x74, 0, 0, 4, 6 });
                ack.Write(Encoding.Unicode.GetBytes("ERPSQL"));
                ack.Write(new byte[] { 15, 0, 0, 0 });
                reply.WriteByte(0xAD);
                Token(reply, ack);
                Done(reply, 0, 0);
            }
            else if (type == 0x01)
                Batch(reply, Encoding.Unicode.GetString(message.AsSpan(BitConverter.ToInt32(message, 0))));
            else
                continue;
            Send(stream, reply.ToArray());
        }
    }
    catch (IOException) { }
}

(byte, byte[]) Receive(Stream stream)
{
    var message = new MemoryStream();
    var header = new byte[8];
    while (true)
    {
        stream.ReadExactly(header);
        var body = new byte[(header[2] << 8 | header[3]) - 8];
        stream.ReadExactly(body);
        message.Write(body);
        if ((header[1] & 1) == 1) return (header[0], message.ToArray());
    }
}

void Send(Stream stream, byte[] data)
{
    for (int at = 0, id = 1; at < data.Length; at += 4088, id++)
    {
        int size = Math.Min(4088, data.Length - at);
        bool last = at + size >= data.Length;
        stream.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, (byte)id, 0 });
        stream.Write(data, at, size);
    }
}

void Batch(MemoryStream reply, string sql)
{
    var rows = new List<object[]>();
    string[] names;
    try
    {
        lock (db)
        {
            using var command = new SqliteCommand(Regex.Replace(sql, @"\bisnull\s*\(", "ifnull(", RegexOptions.IgnoreCase), db);
            using var reader = command.ExecuteReader();
            names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
        }
    }
    catch (SqliteException e)
    {
        var error = new MemoryStream();
        // Every SQLite failure is reported with one fixed error number, state and class, whatever
        // the cause, where SQL Server sends the real error number.
        error.Write(BitConverter.GetBytes(50000));
        error.Write(new byte[] { 1, 16 });
        error.Write(BitConverter.GetBytes((ushort)e.Message.Length));
        error.Write(Encoding.Unicode.GetBytes(e.Message));
        error.Write(new byte[] { 0, 0, 1, 0, 0, 0 });
        reply.WriteByte(0xAA);
        Token(reply, error);
        Done(reply, 2, 0);
        return;
    }
    if (names.Length > 0)
    {
        // Each column takes the type of its values: text if any is text, else real if any is real.
        var types = names.Select((_, i) =>
            rows.Any(r => r[i] is string || r[i] is byte[]) ? 0xE7 : rows.Any(r => r[i] is double) ? 0x6D : rows.Any(r => r[i] is long) ? 0x26 : 0xE7).ToArray();
        reply.WriteByte(0x81);
        reply.Write(BitConverter.GetBytes((ushort)names.Length));
        for (int i = 0; i < names.Length; i++)
        {
            reply.Write(new byte[] { 0, 0, 0, 0, 1, 0, (byte)types[i] });
            reply.Write(types[i] == 0xE7 ? new byte[] { 0x40, 0x1F, 9, 4, 0xD0, 0, 0x34 } : new byte[] { 8 });
            reply.WriteByte((byte)names[i].Length);
            reply.Write(Encoding.Unicode.GetBytes(names[i]));
        }
        foreach (var row in rows)
        {
            reply.WriteByte(0xD1);
            for (int i = 0; i < names.Length; i++)
            {
                if (row[i] is DBNull)
                    reply.Write(types[i] == 0xE7 ? new byte[] { 0xFF, 0xFF } : new byte[] { 0 });
                else if (types[i] == 0xE7)
                {
                    var text = Encoding.Unicode.GetBytes(Convert.ToString(row[i], System.Globalization.CultureInfo.InvariantCulture));
                    reply.Write(BitConverter.GetBytes((ushort)text.Length));
                    reply.Write(text);
                }
                else
                {
                    reply.WriteByte(8);
                    reply.Write(types[i] == 0x6D ? BitConverter.GetBytes(Convert.ToDouble(row[i])) : BitConverter.GetBytes((long)row[i]));
                }
            }
        }
    }
    // The count is the number of rows read, so an INSERT or UPDATE reports 0 rows affected here,
    // where SQL Server reports the changed rows.
    Done(reply, 0x10, rows.Count);
}

void Token(MemoryStream reply, MemoryStream body)
{
    reply.Write(BitConverter.GetBytes((ushort)body.Length));
    body.WriteTo(reply);
}

void Done(MemoryStream reply, ushort status, long count)
{
    reply.WriteByte(0xFD);
    reply.Write(BitConverter.GetBytes(status));
    reply.Write(new byte[] { 0xC1, 0 });
    reply.Write(BitConverter.GetBytes(count));
}
