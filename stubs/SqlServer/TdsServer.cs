// Stand-in for Microsoft SQL Server, which can't be had here: it speaks just the TDS that
// System.Data.SqlClient uses and hands every statement to SQLite, one file FOLDER/NAME.db per database.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public static class TdsServer
    {
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        public static void Main(string[] args)
        {
            Start(int.Parse(args[0]), args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        // listens on 127.0.0.1:port (0 picks a free one) and returns the port
        public static int Start(int port, string folder)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client, folder)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        static void Serve(TcpClient client, string folder)
        {
            SqliteConnection db = null;
            try
            {
                var stream = client.GetStream();
                while (true)
                {
                    var (type, msg) = Receive(stream);
                    var reply = new BinaryWriter(new MemoryStream());
                    if (type == 0x12) // PRELOGIN: VERSION, ENCRYPTION = not supported
                        reply.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 });
                    else if (type == 0x10) // LOGIN7
                    {
                        // No login check: user and password are ignored, and an unknown database
                        // name gets a new empty SQLite file. SQL Server rejects a bad login or an
                        // unknown database.
                        var name = Encoding.Unicode.GetString(msg, BitConverter.ToUInt16(msg, 68), BitConverter.ToUInt16(msg, 70) * 2);
                        db = new SqliteConnection("Data Source=" + Path.Combine(folder, name + ".db"));
                        db.Open();
                        Token(reply, 0xE3, w => { w.Write((byte)1); Text(w, name); Text(w, ""); });
                        Token(reply, 0xE3, w => { w.Write((byte)7); w.Write((byte)5); w.Write(Collation); w.Write((byte)0); });
                        Token(reply, 0xAD, w => { w.Write((byte)1); w.Write(new byte[] { 0x74, 0, 0, 4 }); Text(w, "SqlServerStandIn"); w.Write(1); });
                        Done(reply, 0xFD, 0, 0);
                    }
                    else if (type == 0x01) // SQL batch: ALL_HEADERS, text
                        Execute(reply, db, Encoding.Unicode.GetString(msg[BitConverter.ToInt32(msg)..]), new List<SqliteParameter>(), false);
                    else if (type == 0x03) // RPC: sp_executesql @stmt, @params, parameters
                    {
                        var r = new BinaryReader(new MemoryStream(msg));
                        r.ReadBytes(r.ReadInt32() - 4 + 6);
                        var parameters = new List<SqliteParameter>();
                        while (r.BaseStream.Position < msg.Length)
                            parameters.Add(new SqliteParameter(Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2)), ReadValue(r)));
                        Execute(reply, db, (string)parameters[0].Value, parameters.GetRange(2, parameters.Count - 2), true);
                    }
                    Send(stream, ((MemoryStream)reply.BaseStream).ToArray());
                }
            }
            catch (IOException) { } // the client went away
            finally
            {
                db?.Dispose();
                client.Dispose();
            }
        }

        // TYPE_INFO and value of an RPC parameter: char, nvarchar, INTN, DATETIMN, NUMERICN
        static object ReadValue(BinaryReader r)
        {
            r.ReadByte(); // status
            int type = r.ReadByte();
            if (type == 0xE7 || type == 0xAF)
            {
                r.ReadBytes(7);
                int length = r.ReadUInt16();
                if (length == 0xFFFF) return DBNull.Value;
                var text = r.ReadBytes(length);
                return type == 0xE7 ? Encoding.Unicode.GetString(text) : Encoding.Latin1.GetString(text);
            }
            var info = r.ReadBytes(type == 0x6C ? 3 : 1); // length [, precision, scale]
            var value = r.ReadBytes(r.ReadByte());
            if (value.Length == 0) return DBNull.Value;
            if (type == 0x6F) return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(value)).AddMilliseconds(BitConverter.ToUInt32(value, 4) * 10 / 3.0);
            if (type == 0x6C) return (decimal)new BigInteger(value.AsSpan(1), true) * (value[0] == 1 ? 1 : -1) / (decimal)Math.Pow(10, info[^1]);
            return (long)new BigInteger(value);
        }

        static void Execute(BinaryWriter reply, SqliteConnection db, string sql, List<SqliteParameter> parameters, bool rpc)
        {
            long rows = 0;
            var results = new BinaryWriter(new MemoryStream());
            try
            {
                using var cmd = db.CreateCommand();
                // Only NOLOCK hints and ISNULL calls are rewritten. Any other T-SQL goes to SQLite
                // as written and fails here where SQL Server would run it.
                sql = Regex.Replace(sql, @"with\s*\(\s*nolock\s*\)", "", RegexOptions.IgnoreCase);
                cmd.CommandText = Regex.Replace(sql, @"\bisnull\s*\(", "IFNULL(", RegexOptions.IgnoreCase);
                cmd.Parameters.AddRange(parameters);
                using (var r = cmd.ExecuteReader())
                {
                    do if (r.FieldCount > 0) rows += ResultSet(results, r); while (r.NextResult());
                    rows = Math.Max(rows, r.RecordsAffected);
                }
            }
            catch (Exception x)
            {
                Token(reply, 0xAA, w =>
                {
                    // Every failure goes out with this one error number and SQLite's message,
                    // where SQL Server reports the number of the actual error.
                    w.Write(50000); w.Write((byte)1); w.Write((byte)16);
                    w.Write((ushort)x.Message.Length); w.Write(Encoding.Unicode.GetBytes(x.Message));
                    Text(w, "SqlServerStandIn"); Text(w, ""); w.Write(1);
                });
                Done(reply, 0xFD, 2, 0);
                return;
            }
            reply.Write(((MemoryStream)results.BaseStream).ToArray());
            Done(reply, rpc ? 0xFF : 0xFD, 0x10, rows);
            if (!rpc) return;
            reply.Write((byte)0x79);
            reply.Write(0);
            Done(reply, 0xFE, 0, 0);
        }

        // COLMETADATA and ROWs; each column's type from SQLite's declared type, else from its values
        static int ResultSet(BinaryWriter w, SqliteDataReader r)
        {
            int n = r.FieldCount;
            var declared = Enumerable.Range(0, n).Select(i => r.GetDataTypeName(i).ToLowerInvariant()).ToArray();
            var rows = new List<object[]>();
            for (object[] row; r.Read(); rows.Add(row)) r.GetValues(row = new object[n]);
            var types = new (int Type, int Size)[n];
            w.Write((byte)0x81);
            w.Write((ushort)n);
            for (int i = 0; i < n; i++)
            {
                var d = declared[i];
                if (d is "integer" or "real" or "text" or "blob") // no declared type
                    d = rows.Select(row => row[i]).FirstOrDefault(v => v != DBNull.Value) switch { long => "bigint", double => "float", _ => "" };
                // Each column becomes an integer, bit, float or nvarchar. A decimal column
                // therefore reaches the client as double and a datetime as text, where SQL Server
                // keeps their types.
                types[i] = d.Contains("smallint") ? (0x26, 2) : d.Contains("bigint") ? (0x26, 8) : d.Contains("int") ? (0x26, 4)
                    : d.Contains("bit") ? (0x68, 1) : Regex.IsMatch(d, "decimal|numeric|real|float") ? (0x6D, 8) : (0xE7, 8000);
                w.Write(0); // user type
                w.Write((ushort)1); // nullable
                w.Write((byte)types[i].Type);
                if (types[i].Type == 0xE7) { w.Write((ushort)8000); w.Write(Collation); }
                else w.Write((byte)types[i].Size);
                Text(w, r.GetName(i));
            }
            foreach (var row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < n; i++)
                {
                    var (type, size) = types[i];
                    var bytes = row[i] == DBNull.Value ? null : type == 0xE7 ? Encoding.Unicode.GetBytes(Convert.ToString(row[i]))
                        : type == 0x6D ? BitConverter.GetBytes(Convert.ToDouble(row[i])) : BitConverter.GetBytes(Convert.ToInt64(row[i]))[..size];
                    if (type == 0xE7) w.Write((ushort)(bytes?.Length ?? 0xFFFF));
                    else w.Write((byte)(bytes?.Length ?? 0));
                    if (bytes != null) w.Write(bytes);
                }
            }
            return rows.Count;
        }

        static void Token(BinaryWriter reply, byte token, Action<BinaryWriter> body)
        {
            var m = new MemoryStream();
            body(new BinaryWriter(m));
            reply.Write(token);
            reply.Write((ushort)m.Length);
            reply.Write(m.ToArray());
        }

        static void Text(BinaryWriter w, string s)
        {
            w.Write((byte)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }

        static void Done(BinaryWriter w, int token, int status, long rows)
        {
            w.Write((byte)token);
            w.Write((ushort)status);
            w.Write((ushort)0);
            w.Write(rows);
        }

        static (int, byte[]) Receive(Stream s)
        {
            var m = new MemoryStream();
            var header = new byte[8];
            do
            {
                s.ReadExactly(header);
                var body = new byte[(header[2] << 8 | header[3]) - 8];
                s.ReadExactly(body);
                m.Write(body);
            } while ((header[1] & 1) == 0);
            return (header[0], m.ToArray());
        }

        static void Send(Stream s, byte[] data)
        {
            for (int offset = 0, last = 0; last == 0; offset += 4088)
            {
                int n = Math.Min(4088, data.Length - offset);
                last = offset + n == data.Length ? 1 : 0;
                s.Write(new byte[] { 4, (byte)last, (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, 1, 0 });
                s.Write(data, offset, n);
            }
        }
    }
}
