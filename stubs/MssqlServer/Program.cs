// Stand-in for SQL Server, which does not run here. Usage: MssqlServer <ip> <port> <data folder>.
// It speaks as much TDS 7.4 as System.Data.SqlClient needs for MssqlDB and ConvertMssql (no TLS:
// it answers that encryption is not supported) and runs each SQL text as it comes on SQLite, one
// file a database: <data folder>/<database>.sqlite, made on first use.
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Threading;

namespace MssqlServer
{
    class Program
    {
        static void Main(string[] args)
        {
            var listener = new TcpListener(IPAddress.Parse(args[0]), int.Parse(args[1]));
            Directory.CreateDirectory(args[2]);
            listener.Start();
            Console.WriteLine("SQL Server stand-in on " + args[0] + ":" + args[1] + ", data in " + args[2]);
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => new Session(client, args[2]).Run()) { IsBackground = true }.Start();
            }
        }
    }

    /// <summary>One client connection: its TDS messages, its SQLite database, its transaction.</summary>
    class Session
    {
        private const int PacketSize = 4096;
        private const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
        private const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10;
        // Latin1_General_CI_AS, the collation that string columns and parameters carry.
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly TcpClient client;
        private readonly NetworkStream stream;
        private readonly string folder;
        private SQLiteConnection db;
        private long transaction;

        public Session(TcpClient client, string folder)
        {
            this.client = client;
            this.folder = folder;
            stream = client.GetStream();
        }

        public void Run()
        {
            try
            {
                while (true)
                {
                    var (type, data) = Receive();
                    var reply = new BinaryWriter(new MemoryStream());
                    try
                    {
                        switch (type)
                        {
                            case 0x12: PreLogin(reply); break;
                            case 0x10: Login(data, reply); break;
                            case 0x01: Execute(Encoding.Unicode.GetString(Body(data).ReadBytes(data.Length)), new List<SQLiteParameter>(), reply, false); break;
                            case 0x03: Rpc(Body(data), reply); break;
                            case 0x0E: TransactionRequest(Body(data), reply); break;
                            default: throw new NotSupportedException("message type " + type);
                        }
                    }
                    catch (NotSupportedException e)
                    {
                        reply = new BinaryWriter(new MemoryStream());
                        Error(reply, "not supported by the SQL Server stand-in: " + e.Message);
                        DoneToken(reply, Done, DoneError, 0);
                    }
                    Send(((MemoryStream)reply.BaseStream).ToArray());
                }
            }
            catch (IOException)
            {
                // The client has gone.
            }
            finally
            {
                db?.Dispose();
                client.Dispose();
            }
        }

        /// <summary>One message, put together from its packets.</summary>
        private (byte type, byte[] data) Receive()
        {
            var message = new MemoryStream();
            var header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                var body = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(body);
                message.Write(body);
            } while ((header[1] & 0x01) == 0);
            return (header[0], message.ToArray());
        }

        private void Send(byte[] message)
        {
            byte id = 1;
            var at = 0;
            do
            {
                var size = Math.Min(PacketSize - 8, message.Length - at);
                var last = at + size == message.Length;
                var length = size + 8;
                stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)(length >> 8), (byte)length, 0, 0, id++, 0 });
                stream.Write(message, at, size);
                at += size;
            } while (at < message.Length);
        }

        /// <summary>A request after its ALL_HEADERS.</summary>
        private static BinaryReader Body(byte[] data)
        {
            var r = new BinaryReader(new MemoryStream(data));
            r.ReadBytes(r.ReadInt32() - 4);
            return r;
        }

        private static void PreLogin(BinaryWriter w)
        {
            // VERSION, ENCRYPTION (2: not supported), INSTOPT, THREADID, MARS.
            var options = new (byte token, byte[] data)[]
            {
                (0, new byte[] { 16, 0, 0, 0, 0, 0 }), (1, new byte[] { 2 }), (2, new byte[] { 0 }),
                (3, new byte[] { 0, 0, 0, 0 }), (4, new byte[] { 0 }),
            };
            var offset = options.Length * 5 + 1;
            foreach (var (token, data) in options)
            {
                w.Write(new[] { token, (byte)(offset >> 8), (byte)offset, (byte)(data.Length >> 8), (byte)data.Length });
                offset += data.Length;
            }
            w.Write((byte)0xFF);
            foreach (var (_, data) in options)
            {
                w.Write(data);
            }
        }

        /// <summary>Any user logs in; the database named in LOGIN7 is opened as a SQLite file.</summary>
        private void Login(byte[] data, BinaryWriter w)
        {
            var database = Encoding.Unicode.GetString(data, BitConverter.ToUInt16(data, 68), BitConverter.ToUInt16(data, 70) * 2);
            if (database == "")
            {
                database = "master";
            }
            // SQL Server refuses a login that names a database it does not have; here any name
            // opens its SQLite file or makes it, so a misspelt name gives an empty database, not
            // an error.
            db = new SQLiteConnection("data source=" + Path.Combine(folder, database + ".sqlite") + ";version=3;");
            db.Open();

            var name = Encoding.Unicode.GetBytes("SQLite");
            w.Write((byte)0xAD);
            w.Write((ushort)(1 + 4 + 1 + name.Length + 4));
            w.Write(new byte[] { 1, 0x74, 0x00, 0x00, 0x04, (byte)(name.Length / 2) });
            w.Write(name);
            w.Write(new byte[] { 16, 0, 0, 0 });
            EnvChange(w, 1, BVarchar(database), BVarchar("master"));
            EnvChange(w, 7, BVarbyte(Collation), BVarbyte(new byte[0]));
            EnvChange(w, 4, BVarchar(PacketSize.ToString()), BVarchar(PacketSize.ToString()));
            DoneToken(w, Done, 0, 0);
        }

        /// <summary>sp_executesql: the statement, its declarations, then the values by name.</summary>
        private void Rpc(BinaryReader r, BinaryWriter w)
        {
            var nameLength = r.ReadUInt16();
            var procedure = nameLength == 0xFFFF ? r.ReadUInt16().ToString() : Encoding.Unicode.GetString(r.ReadBytes(nameLength * 2));
            // Only sp_executesql, by name or by id 10, is run; SQL Server runs any stored
            // procedure, and here every other one is answered with an error.
            if (procedure != "10" && !procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException("procedure " + procedure);
            }
            r.ReadUInt16();
            var values = new List<(string name, object value)>();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                var name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                r.ReadByte();
                values.Add((name, Value(r)));
            }
            var parameters = new List<SQLiteParameter>();
            for (var i = 2; i < values.Count; i++)
            {
                parameters.Add(new SQLiteParameter(values[i].name, values[i].value));
            }
            Execute(values[0].value.ToString(), parameters, w, true);
        }

        /// <summary>A parameter's TYPE_INFO and value, as the .NET value it stands for.</summary>
        private static object Value(BinaryReader r)
        {
            var type = r.ReadByte();
            switch (type)
            {
                // Only these parameter types are read; others that SQL Server takes, such as
                // datetime2, date, uniqueidentifier and varchar, end in a not-supported error
                // here.
                case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F:
                {
                    // INTN, BITN, FLTN, MONEYN, DATETIMN: max length, then length and bytes.
                    r.ReadByte();
                    var b = r.ReadBytes(r.ReadByte());
                    if (b.Length == 0)
                    {
                        return DBNull.Value;
                    }
                    switch (type)
                    {
                        case 0x26: return b.Length == 1 ? b[0] : b.Length == 2 ? BitConverter.ToInt16(b) : b.Length == 4 ? BitConverter.ToInt32(b) : (object)BitConverter.ToInt64(b);
                        case 0x68: return b[0] != 0;
                        case 0x6D: return b.Length == 4 ? BitConverter.ToSingle(b) : BitConverter.ToDouble(b);
                        case 0x6E: return (b.Length == 4 ? BitConverter.ToInt32(b) : (long)BitConverter.ToInt32(b) << 32 | BitConverter.ToUInt32(b, 4)) / 10000m;
                        default:
                            var day = new DateTime(1900, 1, 1);
                            return b.Length == 4
                                ? day.AddDays(BitConverter.ToUInt16(b)).AddMinutes(BitConverter.ToUInt16(b, 2))
                                : day.AddDays(BitConverter.ToInt32(b)).AddTicks(BitConverter.ToUInt32(b, 4) * TimeSpan.TicksPerSecond / 300);
                    }
                }
                case 0x6A: case 0x6C:
                {
                    // DECIMALN, NUMERICN: max length, precision, scale; length, sign, magnitude.
                    r.ReadBytes(2);
                    var scale = r.ReadByte();
                    var length = r.ReadByte();
                    if (length == 0)
                    {
                        return DBNull.Value;
                    }
                    var positive = r.ReadByte() == 1;
                    var value = (decimal)new BigInteger(r.ReadBytes(length - 1), isUnsigned: true) / (decimal)BigInteger.Pow(10, scale);
                    return positive ? value : -value;
                }
                case 0xE7: case 0xA5:
                {
                    // NVARCHAR, VARBINARY: max length (0xFFFF: max, sent in chunks), collation for text.
                    var max = r.ReadUInt16();
                    if (type == 0xE7)
                    {
                        r.ReadBytes(5);
                    }
                    byte[] b;
                    if (max == 0xFFFF)
                    {
                        var total = r.ReadUInt64();
                        var chunks = new MemoryStream();
                        for (uint chunk; total != ulong.MaxValue && (chunk = r.ReadUInt32()) != 0;)
                        {
                            chunks.Write(r.ReadBytes((int)chunk));
                        }
                        b = total == ulong.MaxValue ? null : chunks.ToArray();
                    }
                    else
                    {
                        var length = r.ReadUInt16();
                        b = length == 0xFFFF ? null : r.ReadBytes(length);
                    }
                    return b == null ? DBNull.Value : type == 0xA5 ? b : Encoding.Unicode.GetString(b);
                }
                case 0x63:
                {
                    // NTEXT, which SqlClient sends for a long statement: max length, collation, length, text.
                    r.ReadBytes(4 + 5);
                    var length = r.ReadInt32();
                    return length < 0 ? DBNull.Value : Encoding.Unicode.GetString(r.ReadBytes(length));
                }
                default:
                    throw new NotSupportedException("parameter type 0x" + type.ToString("x2"));
            }
        }

        /// <summary>
        /// Runs the SQL on SQLite as it comes; each result is sent as nvarchar(max) columns, a
        /// failure as an ERROR token.
        /// </summary>
        private void Execute(string sql, List<SQLiteParameter> parameters, BinaryWriter w, bool rpc)
        {
            var done = rpc ? DoneInProc : Done;
            try
            {
                using (var cmd = db.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Parameters.AddRange(parameters.ToArray());
                    using (var reader = cmd.ExecuteReader())
                    {
                        do
                        {
                            if (reader.FieldCount > 0)
                            {
                                var rows = Rows(reader, w);
                                DoneToken(w, done, DoneMore | DoneCount, rows);
                            }
                        } while (reader.NextResult());
                        var count = reader.RecordsAffected;
                        DoneToken(w, done, (ushort)((rpc ? DoneMore : 0) | (count >= 0 ? DoneCount : 0)), Math.Max(count, 0));
                    }
                }
            }
            catch (Exception e) when (e is SQLiteException || e is FormatException || e is InvalidCastException)
            {
                Error(w, e.Message);
                DoneToken(w, done, (ushort)((rpc ? DoneMore : 0) | DoneError), 0);
            }
            if (rpc)
            {
                DoneToken(w, DoneProc, 0, 0);
            }
        }

        private static int Rows(SQLiteDataReader reader, BinaryWriter w)
        {
            w.Write((byte)0x81);
            w.Write((ushort)reader.FieldCount);
            for (var i = 0; i < reader.FieldCount; i++)
            {
                // user type, flags (nullable), nvarchar(max) with its collation, name.
                w.Write(0);
                w.Write((ushort)1);
                w.Write((byte)0xE7);
                w.Write((ushort)0xFFFF);
                w.Write(Collation);
                w.Write(BVarchar(reader.GetName(i)));
            }
            var rows = 0;
            while (reader.Read())
            {
                w.Write((byte)0xD1);
                for (var i = 0; i < reader.FieldCount; i++)
                {
                    if (reader.IsDBNull(i))
                    {
                        w.Write(ulong.MaxValue);
                        continue;
                    }
                    var value = reader.GetValue(i);
                    // SQL Server sends each column in its own type, but here every value goes out
                    // as text: a blob as 0x and hex digits, a number or date in invariant culture.
                    // A client therefore reads strings, not typed values.
                    var text = value is byte[] b ? "0x" + Convert.ToHexString(b) : Convert.ToString(value, CultureInfo.InvariantCulture);
                    var bytes = Encoding.Unicode.GetBytes(text);
                    w.Write((ulong)bytes.Length);
                    if (bytes.Length > 0)
                    {
                        w.Write(bytes.Length);
                        w.Write(bytes);
                    }
                    w.Write(0);
                }
                rows++;
            }
            return rows;
        }

        /// <summary>Begin, commit and rollback, each answered with its ENVCHANGE.</summary>
        private void TransactionRequest(BinaryReader r, BinaryWriter w)
        {
            var request = r.ReadUInt16();
            // Only begin, commit and rollback are taken; a save request, which SQL Server serves,
            // gives an error. The isolation level and name sent with a begin are ignored.
            var sql = request == 5 ? "BEGIN" : request == 7 ? "COMMIT" : request == 8 ? "ROLLBACK" : null;
            if (sql == null)
            {
                throw new NotSupportedException("transaction request " + request);
            }
            try
            {
                using (var cmd = db.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.ExecuteNonQuery();
                }
                var descriptor = BVarbyte(BitConverter.GetBytes(request == 5 ? ++transaction : transaction));
                var none = BVarbyte(new byte[0]);
                EnvChange(w, (byte)(request == 5 ? 8 : request == 7 ? 9 : 10), request == 5 ? descriptor : none, request == 5 ? none : descriptor);
                DoneToken(w, Done, 0, 0);
            }
            catch (SQLiteException e)
            {
                Error(w, e.Message);
                DoneToken(w, Done, DoneError, 0);
            }
        }

        private static byte[] BVarchar(string s)
        {
            var b = new byte[1 + s.Length * 2];
            b[0] = (byte)s.Length;
            Encoding.Unicode.GetBytes(s, 0, s.Length, b, 1);
            return b;
        }

        private static byte[] BVarbyte(byte[] data)
        {
            var b = new byte[1 + data.Length];
            b[0] = (byte)data.Length;
            data.CopyTo(b, 1);
            return b;
        }

        private static void EnvChange(BinaryWriter w, byte type, byte[] newValue, byte[] oldValue)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(1 + newValue.Length + oldValue.Length));
            w.Write(type);
            w.Write(newValue);
            w.Write(oldValue);
        }

        private static void DoneToken(BinaryWriter w, byte token, ushort status, long count)
        {
            w.Write(token);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(count);
        }

        private static void Error(BinaryWriter w, string message)
        {
            var text = Encoding.Unicode.GetBytes(message);
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + text.Length + 1 + 1 + 4));
            w.Write(50000);
            w.Write((byte)1);
            w.Write((byte)16);
            w.Write((ushort)message.Length);
            w.Write(text);
            w.Write((byte)0);
            w.Write((byte)0);
            w.Write(1);
        }
    }
}
