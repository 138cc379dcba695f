// Stand-in for SQL Server: a loopback TCP server that speaks just enough TDS for
// Microsoft.Data.SqlClient to log in, run plain batches and sp_executesql calls and read their
// results. SQLite (Microsoft.Data.Sqlite) runs every statement on the database file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace Soneta.Stubs
{
    internal static class SqlServer
    {
        // Payload bytes in one packet of 4096.
        private const int Room = 4088;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        /// <summary>
        /// Listens on a free loopback port, one thread per connection; returns the connection string.
        /// </summary>
        public static string Start(string databaseFile)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client, databaseFile)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            return $"Server=127.0.0.1,{((IPEndPoint)listener.LocalEndpoint).Port};Database=x;User ID=u;Password=p;Encrypt=false;Pooling=false";
        }

        private static void Serve(TcpClient client, string databaseFile)
        {
            try
            {
                using (client)
                using (var db = new SqliteConnection("Data Source=" + databaseFile))
                {
                    db.Open();
                    var stream = client.GetStream();
                    while (true)
                    {
                        var (type, request) = Receive(stream);
                        var response = new MemoryStream();
                        var w = new BinaryWriter(response);
                        if (type == 0x12)
                            // PRELOGIN: version 16.0, no encryption, no MARS.
                            w.Write(Convert.FromHexString("000010000601001600010400170001FF1000000000000200"));
                        else if (type == 0x10)
                            // LOGIN7 is not read: LOGINACK (TDS 7.4), the collation, DONE.
                            w.Write(Convert.FromHexString("AD0A0001740000040010000000E3080007050904D0003400FD000000000000000000000000"));
                        else if (type == 0x01)
                            Execute(db, Encoding.Unicode.GetString(request, BitConverter.ToInt32(request), request.Length - BitConverter.ToInt32(request)), new List<(string, object)>(), w);
                        else if (type == 0x03)
                            Call(db, request, w);
                        else
                            Done(w, 0x20, 0, 0);
                        Send(stream, response.ToArray());
                    }
                }
            }
            catch
            {
                // A closed or broken connection ends its own session only.
            }
        }

        private static (byte, byte[]) Receive(Stream stream)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                var payload = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(payload);
                message.Write(payload);
            } while ((header[1] & 1) == 0);
            return (header[0], message.ToArray());
        }

        // The whole response goes in one write: a packet header that arrives apart from its payload
        // made the client misread long values (seen here).
        private static void Send(Stream stream, byte[] message)
        {
            var packets = new MemoryStream();
            byte id = 1;
            for (int at = 0; ; at += Room)
            {
                int length = Math.Min(Room, message.Length - at);
                bool last = at + length == message.Length;
                packets.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, id++, 0 });
                packets.Write(message, at, length);
                if (last)
                    break;
            }
            stream.Write(packets.ToArray());
        }

        /// <summary>
        /// sp_executesql: the statement, the declarations (ignored), then @0, @1, ... as values.
        /// </summary>
        private static void Call(SqliteConnection db, byte[] request, BinaryWriter w)
        {
            var r = new BinaryReader(new MemoryStream(request));
            // Every RPC is taken to be sp_executesql, because the procedure name or ID is skipped
            // unread. A call to any other procedure therefore runs its first parameter as SQL,
            // unlike SQL Server.
            r.ReadBytes(r.ReadInt32() - 4);
            r.ReadBytes(6);
            string sql = null;
            var values = new List<(string, object)>();
            while (r.BaseStream.Position < request.Length)
            {
                var name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                r.ReadByte();
                var value = ReadValue(r);
                if (sql == null)
                    sql = (string)value;
                else if (name.Length > 0)
                    values.Add((name, value));
            }
            Execute(db, sql, values, w);
        }

        private static object ReadValue(BinaryReader r)
        {
            // Only intn parameters and nvarchar ones are decoded here, while SQL Server accepts
            // every TDS parameter type.
            if (r.ReadByte() == 0x26)
            {
                r.ReadByte();
                int size = r.ReadByte();
                return size == 0 ? null : size == 4 ? r.ReadInt32() : r.ReadInt64();
            }
            int max = r.ReadUInt16();
            r.ReadBytes(Collation.Length);
            if (max != 0xFFFF)
            {
                int length = r.ReadUInt16();
                return length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length));
            }
            if (r.ReadUInt64() == ulong.MaxValue)
                return null;
            var text = new MemoryStream();
            for (int chunk; (chunk = r.ReadInt32()) > 0;)
                text.Write(r.ReadBytes(chunk));
            return Encoding.Unicode.GetString(text.ToArray());
        }

        private static void Execute(SqliteConnection db, string sql, List<(string, object)> values, BinaryWriter w)
        {
            try
            {
                using var command = db.CreateCommand();
                // Statements run in SQLite's dialect, and only TRUNCATE TABLE is rewritten. T-SQL
                // that SQLite cannot parse therefore fails here, where SQL Server would run it.
                command.CommandText = Regex.Replace(sql, @"\bTRUNCATE\s+TABLE\b", "DELETE FROM", RegexOptions.IgnoreCase);
                foreach (var (name, value) in values)
                    command.Parameters.AddWithValue(name, value ?? DBNull.Value);
                using var reader = command.ExecuteReader();
                do
                {
                    if (reader.FieldCount == 0)
                        continue;
                    // Integer columns go as bigint, all others as nvarchar(max).
                    var integer = new bool[reader.FieldCount];
                    w.Write((byte)0x81);
                    w.Write((ushort)reader.FieldCount);
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        integer[i] = reader.GetDataTypeName(i).Contains("INT", StringComparison.OrdinalIgnoreCase);
                        w.Write(0);
                        w.Write((ushort)1);
                        w.Write(integer[i] ? new byte[] { 0x26, 8 } : new byte[] { 0xE7, 0xFF, 0xFF });
                        if (!integer[i])
                            w.Write(Collation);
                        Text(w, reader.GetName(i), 1);
                    }
                    long rows = 0;
                    for (; reader.Read(); rows++)
                    {
                        w.Write((byte)0xD1);
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            if (integer[i])
                            {
                                w.Write((byte)(reader.IsDBNull(i) ? 0 : 8));
                                if (!reader.IsDBNull(i))
                                    w.Write(reader.GetInt64(i));
                            }
                            else if (reader.IsDBNull(i))
                                w.Write(ulong.MaxValue);
                            else
                                Plp(w, Encoding.Unicode.GetBytes(reader.GetString(i)));
                        }
                    }
                    Done(w, 0x11, 0xC1, rows);
                } while (reader.NextResult());
                int affected = reader.RecordsAffected;
                Done(w, affected < 0 ? 0 : 0x10, 0, Math.Max(affected, 0));
            }
            catch (Exception e)
            {
                // Only the error goes back, then a DONE with the error bit, or the client waits.
                w.BaseStream.SetLength(0);
                w.Write((byte)0xAA);
                w.Write((ushort)(14 + 2 * e.Message.Length));
                w.Write(50000);
                w.Write(new byte[] { 1, 16 });
                Text(w, e.Message, 2);
                w.Write(new byte[] { 0, 0 });
                w.Write(1);
                Done(w, 0x02, 0, 0);
            }
        }

        // A chunk that runs across a packet boundary makes the client throw, so each chunk ends
        // where its packet ends.
        private static void Plp(BinaryWriter w, byte[] data)
        {
            w.Write((ulong)data.Length);
            for (int at = 0; at < data.Length;)
            {
                int length = Math.Min(data.Length - at, Room - (int)((w.BaseStream.Position + 4) % Room));
                w.Write(length);
                w.Write(data, at, length);
                at += length;
            }
            w.Write(0);
        }

        private static void Text(BinaryWriter w, string text, int lengthSize)
        {
            if (lengthSize == 1)
                w.Write((byte)text.Length);
            else
                w.Write((ushort)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }

        private static void Done(BinaryWriter w, int status, int command, long count)
        {
            w.Write((byte)0xFD);
            w.Write((ushort)status);
            w.Write((ushort)command);
            w.Write(count);
        }
    }
}
