/*
 * Stand-in for Microsoft SQL Server, for machines that have none. It is not SQL Server: it speaks
 * enough TDS 7.4 for System.Data.SqlClient (no encryption, any login accepted) and runs every
 * statement in SQLite (Mono.Data.Sqlite) on the database file named on the command line.
 *
 *   mono SqlServer.exe PORT DATABASE-FILE      listens on 127.0.0.1:PORT
 *
 * SQL batches, sp_executesql and stored procedures called by name are served. @name parameters
 * bind as they stand. "CREATE PROCEDURE name [@p TYPE [= default], ...] AS statement" (the list
 * may stand in parentheses; a default is a number, a quoted string or NULL) is kept by the
 * stand-in (in memory, for as long as it runs), and calling that procedure runs its statement
 * with the call's parameters. A declared parameter that the call leaves out takes its default;
 * one without a default gives SQL Server's "expects parameter" error. Results go back as
 * nvarchar(max), int, bigint, bit, float, datetime, uniqueidentifier or varbinary(max) columns,
 * by the values SQLite returns; a failing statement comes back as a TDS error, which SqlClient
 * throws as SqlException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: mono SqlServer.exe PORT DATABASE-FILE");
                Environment.Exit(2);
            }
            var database = new SqliteConnection("Data Source=" + args[1]);
            // One SQLite connection serves every client. Execute locks it, so statements from
            // different connections run one at a time. SQL Server, by contrast, gives each
            // connection its own session and runs them side by side.
            database.Open();
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("listening on 127.0.0.1:" + args[0]);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                var session = new Session(client, database);
                new Thread(session.Run) { IsBackground = true }.Start();
            }
        }
    }

    /// <summary>
    /// One client connection: reads TDS messages and answers each of them.
    /// </summary>
    internal class Session
    {
        private const int PacketSize = 4096;
        private const int MaxLength = 0xFFFF;
        // SQL_Latin1_General_CP1_CI_AS: LCID 0x409, case-insensitive, sort id 52 (code page 1252).
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly Encoding CodePage = Encoding.GetEncoding(1252);
        private static readonly DateTime BaseDate = new DateTime(1900, 1, 1);
        /// <summary>
        /// Shared by all sessions and matched without regard to case. A second CREATE PROCEDURE
        /// with a known name replaces the first (see Execute), where SQL Server reports that the
        /// object already exists.
        /// </summary>
        private static readonly Dictionary<string, Procedure> Procedures =
            new Dictionary<string, Procedure>(StringComparer.OrdinalIgnoreCase);
        // One declared parameter: @name TYPE [= default], the default a number, a quoted string or NULL.
        private const string Declaration =
            @"(?<variable>@\w+)\s+\w+(?:\s*\([^)]*\))?(?:\s*=\s*(?<default>'(?:[^']|'')*'|[-+]?\d+(?:\.\d+)?|NULL))?";
        private const string DeclarationList = Declaration + @"(?:\s*,\s*" + Declaration + ")*";
        private static readonly Regex CreateProcedure = new Regex(
            @"^\s*CREATE\s+PROC(?:EDURE)?\s+(?<name>[^\s(]+)(?:\s+(?<list>" + DeclarationList
            + @")|\s*\(\s*(?<list>" + DeclarationList + @")\s*\))?\s+AS\s+(?<body>.+)$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex DeclaredParameter = new Regex(Declaration, RegexOptions.IgnoreCase);

        private readonly TcpClient client;
        private readonly Stream stream;
        private readonly SqliteConnection database;

        public Session(TcpClient client, SqliteConnection database)
        {
            this.client = client;
            this.stream = client.GetStream();
            this.database = database;
        }

        public void Run()
        {
            try
            {
                byte type;
                byte[] message;
                while ((message = ReadMessage(out type)) != null)
                {
                    var reply = new TokenWriter();
                    switch (type)
                    {
                        case 0x12: // PRELOGIN
                            WritePreLogin(reply);
                            break;
                        case 0x10: // LOGIN7
                            WriteLoginAck(reply);
                            break;
                        case 0x01: // SQL batch
                            int start = BitConverter.ToInt32(message, 0);
                            Execute(Encoding.Unicode.GetString(message, start, message.Length - start),
                                new List<SqliteParameter>(), reply, false);
                            break;
                        case 0x03: // RPC
                            ExecuteRpc(new TdsReader(message), reply);
                            break;
                        // Attention only gets its acknowledgement. Each request is answered in
                        // full before the next message is read, so nothing is cancelled, unlike
                        // SQL Server, which stops the running request.
                        case 0x06: // attention
                            reply.Done(0xFD, 0x0020, 0, 0);
                            break;
                        default:
                            // Other message types get an error here, where SQL Server would serve
                            // them. These include transaction manager requests (0x0E), which
                            // SqlClient sends for BeginTransaction.
                            WriteError(reply, "Unsupported TDS message type " + type);
                            reply.Done(0xFD, 0x0002, 0, 0);
                            break;
                    }
                    WriteMessage(reply.ToArray());
                }
            }
            catch (IOException)
            {
                // the client went away
            }
            finally
            {
                client.Close();
            }
        }

        private byte[] ReadMessage(out byte type)
        {
            type = 0;
            var message = new MemoryStream();
            var header = new byte[8];
            do
            {
                if (!ReadFully(header, header.Length))
                {
                    return null;
                }
                type = header[0];
                var data = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadFully(data, data.Length))
                {
                    return null;
                }
                message.Write(data, 0, data.Length);
            }
            while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private bool ReadFully(byte[] buffer, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0)
                {
                    return false;
                }
                read += n;
            }
            return true;
        }

        /// <summary>
        /// Sends a tabular result (packet type 4), split into packets of PacketSize.
        /// </summary>
        private void WriteMessage(byte[] payload)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int length = Math.Min(PacketSize - 8, payload.Length - offset);
                bool last = offset + length == payload.Length;
                var packet = new byte[length + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                packet[6] = packetId++;
                Buffer.BlockCopy(payload, offset, packet, 8, length);
                stream.Write(packet, 0, packet.Length);
                offset += length;
            }
            while (offset < payload.Length);
        }

        private static void WritePreLogin(TokenWriter reply)
        {
            // Options VERSION, ENCRYPTION (2: not supported, so no TLS follows), INSTOPT,
            // THREADID and MARS, each as token, offset and length, then their data.
            byte[][] data =
            {
                new byte[] { 11, 0, 0x0B, 0xB8, 0, 0 },
                new byte[] { 0x02 },
                new byte[] { 0x00 },
                new byte[0],
                new byte[] { 0x00 },
            };
            int offset = data.Length * 5 + 1;
            for (int i = 0; i < data.Length; i++)
            {
                reply.Byte((byte)i);
                reply.Byte((byte)(offset >> 8));
                reply.Byte((byte)offset);
                reply.Byte(0);
                reply.Byte((byte)data[i].Length);
                offset += data[i].Length;
            }
            reply.Byte(0xFF);
            foreach (byte[] option in data)
            {
                reply.Bytes(option);
            }
        }

        private static void WriteLoginAck(TokenWriter reply)
        {
            // The login packet is never read. The database is always reported as master, whatever
            // Initial Catalog the connection string names, where SQL Server switches to the
            // requested database.
            reply.EnvChange(1, Encoding.Unicode.GetBytes("master"), Encoding.Unicode.GetBytes("master"), true);
            reply.EnvChange(7, Collation, new byte[0], false);
            // The packet size is always 4096, whatever Packet Size the connection string asks for.
            // SQL Server agrees to the client's size within its limits.
            reply.EnvChange(4, Encoding.Unicode.GetBytes(PacketSize.ToString()), Encoding.Unicode.GetBytes(PacketSize.ToString()), true);

            var ack = new TokenWriter();
            ack.Byte(1);
            ack.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            ack.BVarChar("SqlServer stand-in");
            ack.Bytes(new byte[] { 11, 0, 0x0B, 0xB8 });
            reply.Byte(0xAD);
            reply.UShort(ack.Length);
            reply.Bytes(ack.ToArray());
            reply.Done(0xFD, 0, 0, 0);
        }

        private void ExecuteRpc(TdsReader request, TokenWriter reply)
        {
            request.Skip(request.Int() - 4);
            string procedure = null;
            string sql = null;
            int nameLength = request.UShort();
            if (nameLength == 0xFFFF)
            {
                // ProcID: SqlClient sends sp_executesql (10) for SQL text with parameters.
                request.UShort();
            }
            else
            {
                procedure = request.Unicode(nameLength);
            }
            request.UShort();
            var parameters = new List<SqliteParameter>();
            try
            {
                // sp_executesql takes the statement, then the declaration of the parameters that
                // follow it.
                for (int index = 0; !request.AtEnd && request.Peek() != 0xFF && request.Peek() != 0x80; index++)
                {
                    string name = request.Unicode(request.Byte());
                    // The status flags are skipped, so an output parameter is bound as input and
                    // its value is never sent back. SQL Server returns output values after the
                    // procedure runs.
                    request.Byte();
                    object value = request.Value();
                    if (procedure == null && index == 0)
                    {
                        // Index 1, the @params declaration, is dropped. The values bind by name
                        // with whatever type the client sent, while SQL Server converts each one
                        // to its declared type.
                        sql = (string)value;
                    }
                    else if (procedure != null || index > 1)
                    {
                        parameters.Add(new SqliteParameter(name, value));
                    }
                }
                if (procedure != null)
                {
                    Procedure called;
                    lock (Procedures)
                    {
                        if (!Procedures.TryGetValue(procedure, out called))
                        {
                            throw new KeyNotFoundException("Could not find stored procedure '" + procedure + "'.");
                        }
                    }
                    foreach (KeyValuePair<string, object> declared in called.Parameters)
                    {
                        // Parameters the call supplies beyond the declared ones are still passed
                        // through to SQLite. SQL Server rejects a parameter name that the
                        // procedure does not declare.
                        if (parameters.Exists(p => string.Equals(p.ParameterName, declared.Key, StringComparison.OrdinalIgnoreCase)))
                        {
                            continue;
                        }
                        if (declared.Value == null)
                        {
                            throw new KeyNotFoundException("Procedure or function '" + called.Name + "' expects parameter '"
                                + declared.Key + "', which was not supplied.");
                        }
                        parameters.Add(new SqliteParameter(declared.Key, declared.Value));
                    }
                    sql = called.Body;
                }
                Execute(sql, parameters, reply, true);
            }
            catch (Exception e) when (e is NotSupportedException || e is KeyNotFoundException)
            {
                WriteError(reply, e.Message);
                reply.Done(0xFF, 0x0002, 0, 0);
            }
            reply.Byte(0x79);
            // The return status is always 0 here; SQL Server sends the value of the procedure's
            // RETURN statement.
            reply.Int(0);
            reply.Done(0xFE, 0, 0, 0);
        }

        private void Execute(string sql, List<SqliteParameter> parameters, TokenWriter reply, bool inProc)
        {
            byte done = (byte)(inProc ? 0xFF : 0xFD);
            Match create = CreateProcedure.Match(sql);
            if (create.Success)
            {
                var created = new Procedure { Name = create.Groups["name"].Value, Body = create.Groups["body"].Value };
                foreach (Match declared in DeclaredParameter.Matches(create.Groups["list"].Value))
                {
                    created.Parameters.Add(new KeyValuePair<string, object>(declared.Groups["variable"].Value,
                        declared.Groups["default"].Success ? DefaultValue(declared.Groups["default"].Value) : null));
                }
                lock (Procedures)
                {
                    Procedures[created.Name] = created;
                }
                reply.Done(done, 0, 0, 0);
                return;
            }
            lock (database)
            {
                try
                {
                    using (var cmd = new SqliteCommand(sql, database))
                    {
                        cmd.Parameters.AddRange(parameters.ToArray());
                        using (SqliteDataReader reader = cmd.ExecuteReader())
                        {
                            do
                            {
                                if (reader.FieldCount > 0)
                                {
                                    WriteResult(reader, reply, done);
                                }
                            }
                            while (reader.NextResult());
                            int affected = reader.RecordsAffected;
                            reply.Done(done, (ushort)(affected >= 0 ? 0x0010 : 0), 0, Math.Max(affected, 0));
                        }
                    }
                }
                catch (Exception e)
                {
                    WriteError(reply, e.Message);
                    reply.Done(done, 0x0002, 0, 0);
                }
            }
        }

        /// <summary>
        /// A declared default as a value: a quoted string, NULL (DBNull) or a number.
        /// </summary>
        private static object DefaultValue(string text)
        {
            if (text.StartsWith("'"))
            {
                return text.Substring(1, text.Length - 2).Replace("''", "'");
            }
            if (text.Equals("NULL", StringComparison.OrdinalIgnoreCase))
            {
                return DBNull.Value;
            }
            if (text.Contains("."))
            {
                return double.Parse(text, CultureInfo.InvariantCulture);
            }
            return long.Parse(text, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// COLMETADATA, a ROW for each row and a DONE. A column's type is that of its non-null
        /// values; a column whose values differ in type is sent as text.
        /// </summary>
        private static void WriteResult(SqliteDataReader reader, TokenWriter reply, byte done)
        {
            var rows = new List<object[]>();
            var types = new Type[reader.FieldCount];
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                for (int i = 0; i < row.Length; i++)
                {
                    if (row[i] is DBNull)
                    {
                        continue;
                    }
                    Type type = row[i].GetType();
                    types[i] = types[i] == null || types[i] == type ? type : typeof(string);
                }
                rows.Add(row);
            }

            reply.Byte(0x81);
            reply.UShort(types.Length);
            for (int i = 0; i < types.Length; i++)
            {
                types[i] = types[i] ?? typeof(string);
                reply.Int(0);
                reply.UShort(0x0009);
                WriteTypeInfo(reply, types[i]);
                string name = reader.GetName(i);
                reply.BVarChar(name.Length > 255 ? name.Substring(0, 255) : name);
            }
            foreach (object[] row in rows)
            {
                reply.Byte(0xD1);
                for (int i = 0; i < row.Length; i++)
                {
                    WriteValue(reply, types[i], row[i]);
                }
            }
            reply.Done(done, 0x0011, 0xC1, rows.Count);
        }

        private static void WriteTypeInfo(TokenWriter reply, Type type)
        {
            if (type == typeof(long) || type == typeof(int) || type == typeof(short) || type == typeof(byte))
            {
                reply.Byte(0x26);
                reply.Byte((byte)(type == typeof(long) ? 8 : type == typeof(int) ? 4 : type == typeof(short) ? 2 : 1));
            }
            else if (type == typeof(bool))
            {
                reply.Byte(0x68);
                reply.Byte(1);
            }
            else if (type == typeof(double) || type == typeof(float) || type == typeof(decimal))
            {
                reply.Byte(0x6D);
                reply.Byte(8);
            }
            else if (type == typeof(DateTime))
            {
                reply.Byte(0x6F);
                reply.Byte(8);
            }
            else if (type == typeof(Guid))
            {
                reply.Byte(0x24);
                reply.Byte(16);
            }
            else if (type == typeof(byte[]))
            {
                reply.Byte(0xA5);
                reply.UShort(MaxLength);
            }
            else
            {
                reply.Byte(0xE7);
                reply.UShort(MaxLength);
                reply.Bytes(Collation);
            }
        }

        private static void WriteValue(TokenWriter reply, Type type, object value)
        {
            bool isNull = value is DBNull;
            if (type == typeof(string) || type == typeof(byte[]))
            {
                byte[] data = isNull ? null : value as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(value));
                reply.Plp(data);
            }
            else if (isNull)
            {
                reply.Byte(0);
            }
            else if (type == typeof(long) || type == typeof(int) || type == typeof(short) || type == typeof(byte))
            {
                byte[] data = BitConverter.GetBytes(Convert.ToInt64(value));
                int size = type == typeof(long) ? 8 : type == typeof(int) ? 4 : type == typeof(short) ? 2 : 1;
                reply.Byte((byte)size);
                reply.Bytes(data, size);
            }
            else if (type == typeof(bool))
            {
                reply.Byte(1);
                reply.Byte((byte)((bool)value ? 1 : 0));
            }
            else if (type == typeof(double) || type == typeof(float) || type == typeof(decimal))
            {
                reply.Byte(8);
                reply.Bytes(BitConverter.GetBytes(Convert.ToDouble(value)));
            }
            else if (type == typeof(DateTime))
            {
                var date = (DateTime)value;
                reply.Byte(8);
                reply.Int((date.Date - BaseDate).Days);
                reply.Int((int)Math.Round(date.TimeOfDay.TotalMilliseconds * 0.3));
            }
            else
            {
                reply.Byte(16);
                reply.Bytes(((Guid)value).ToByteArray());
            }
        }

        private static void WriteError(TokenWriter reply, string message)
        {
            var error = new TokenWriter();
            error.Int(50000);
            error.Byte(1);
            error.Byte(16);
            error.UShort(message.Length);
            error.Bytes(Encoding.Unicode.GetBytes(message));
            error.BVarChar("SqlServer stand-in");
            error.BVarChar(string.Empty);
            error.Int(1);
            reply.Byte(0xAA);
            reply.UShort(error.Length);
            reply.Bytes(error.ToArray());
        }

        /// <summary>
        /// A procedure kept by CREATE PROCEDURE: its statement and its declared parameters, each
        /// with its default, or null where it has none.
        /// </summary>
        private class Procedure
        {
            public string Name;
            public string Body;
            public readonly List<KeyValuePair<string, object>> Parameters = new List<KeyValuePair<string, object>>();
        }

        /// <summary>
        /// Reads the fields of a client message, little-endian.
        /// </summary>
        private class TdsReader
        {
            private readonly byte[] data;
            private int position;

            public TdsReader(byte[] data)
            {
                this.data = data;
            }

            public bool AtEnd
            {
                get { return position >= data.Length; }
            }

            public int Peek()
            {
                return data[position];
            }

            public byte Byte()
            {
                return data[position++];
            }

            public int UShort()
            {
                position += 2;
                return BitConverter.ToUInt16(data, position - 2);
            }

            public int Int()
            {
                position += 4;
                return BitConverter.ToInt32(data, position - 4);
            }

            public void Skip(int count)
            {
                position += count;
            }

            public byte[] Bytes(int count)
            {
                var result = new byte[count];
                Buffer.BlockCopy(data, position, result, 0, count);
                position += count;
                return result;
            }

            public string Unicode(int chars)
            {
                return Encoding.Unicode.GetString(Bytes(chars * 2));
            }

            /// <summary>
            /// An RPC parameter's TYPE_INFO and value, as a .NET value or DBNull.
            /// </summary>
            public object Value()
            {
                byte type = Byte();
                switch (type)
                {
                    case 0x26: // INTN
                    case 0x68: // BITN
                    case 0x6D: // FLTN
                    case 0x6F: // DATETIMN
                    case 0x24: // GUID
                        Byte();
                        int size = Byte();
                        if (size == 0)
                        {
                            return DBNull.Value;
                        }
                        byte[] value = Bytes(size);
                        switch (type)
                        {
                            case 0x26:
                                return size == 8 ? BitConverter.ToInt64(value, 0)
                                    : size == 4 ? BitConverter.ToInt32(value, 0)
                                    : size == 2 ? (object)BitConverter.ToInt16(value, 0) : value[0];
                            case 0x68:
                                return value[0] != 0;
                            case 0x6D:
                                return size == 8 ? BitConverter.ToDouble(value, 0) : BitConverter.ToSingle(value, 0);
                            case 0x6F:
                                return size == 8
                                    ? BaseDate.AddDays(BitConverter.ToInt32(value, 0)).AddMilliseconds(BitConverter.ToUInt32(value, 4) / 0.3)
                                    : BaseDate.AddDays(BitConverter.ToUInt16(value, 0)).AddMinutes(BitConverter.ToUInt16(value, 2));
                            default:
                                return new Guid(value);
                        }
                    case 0xE7: // NVARCHAR
                    case 0xEF: // NCHAR
                    case 0xA7: // BIGVARCHAR
                    case 0xAF: // BIGCHAR
                    case 0xA5: // BIGVARBINARY
                    case 0xAD: // BIGBINARY
                        int maxLength = UShort();
                        if (type != 0xA5 && type != 0xAD)
                        {
                            Skip(5);
                        }
                        byte[] bytes = maxLength == MaxLength ? Plp() : VarBytes(UShort(), MaxLength);
                        return Decode(type, bytes);
                    case 0x63: // NTEXT
                    case 0x23: // TEXT
                        Int();
                        Skip(5);
                        return Decode(type, VarBytes(Int(), -1));
                    default:
                        // Parameter types outside this list are refused with an error. Among them
                        // are decimal, which SqlClient sends as numeric, and date, time, datetime2
                        // and datetimeoffset, all of which SQL Server accepts.
                        throw new NotSupportedException("Unsupported parameter type 0x" + type.ToString("X2"));
                }
            }

            private byte[] VarBytes(int length, int nullLength)
            {
                return length == nullLength ? null : Bytes(length);
            }

            private byte[] Plp()
            {
                long total = BitConverter.ToInt64(Bytes(8), 0);
                if (total == -1)
                {
                    return null;
                }
                var result = new MemoryStream();
                int chunk;
                while ((chunk = Int()) > 0)
                {
                    result.Write(Bytes(chunk), 0, chunk);
                }
                return result.ToArray();
            }

            private static object Decode(byte type, byte[] bytes)
            {
                if (bytes == null)
                {
                    return DBNull.Value;
                }
                switch (type)
                {
                    case 0xE7:
                    case 0xEF:
                    case 0x63:
                        return Encoding.Unicode.GetString(bytes);
                    case 0xA7:
                    case 0xAF:
                    case 0x23:
                        return CodePage.GetString(bytes);
                    default:
                        return bytes;
                }
            }
        }

        /// <summary>
        /// Builds the tokens of a reply, little-endian.
        /// </summary>
        private class TokenWriter
        {
            private readonly MemoryStream data = new MemoryStream();

            public int Length
            {
                get { return (int)data.Length; }
            }

            public byte[] ToArray()
            {
                return data.ToArray();
            }

            public void Byte(byte value)
            {
                data.WriteByte(value);
            }

            public void Bytes(byte[] value)
            {
                data.Write(value, 0, value.Length);
            }

            public void Bytes(byte[] value, int count)
            {
                data.Write(value, 0, count);
            }

            public void UShort(int value)
            {
                Bytes(BitConverter.GetBytes((ushort)value));
            }

            public void Int(int value)
            {
                Bytes(BitConverter.GetBytes(value));
            }

            public void BVarChar(string value)
            {
                Byte((byte)value.Length);
                Bytes(Encoding.Unicode.GetBytes(value));
            }

            public void Plp(byte[] value)
            {
                if (value == null)
                {
                    Bytes(BitConverter.GetBytes(-1L));
                    return;
                }
                Bytes(BitConverter.GetBytes((long)value.Length));
                if (value.Length > 0)
                {
                    Int(value.Length);
                    Bytes(value);
                }
                Int(0);
            }

            public void EnvChange(byte type, byte[] newValue, byte[] oldValue, bool unicode)
            {
                // B_VARCHAR values count characters, B_VARBYTE values count bytes.
                int scale = unicode ? 2 : 1;
                Byte(0xE3);
                UShort(3 + newValue.Length + oldValue.Length);
                Byte(type);
                Byte((byte)(newValue.Length / scale));
                Bytes(newValue);
                Byte((byte)(oldValue.Length / scale));
                Bytes(oldValue);
            }

            public void Done(byte token, ushort status, ushort command, long count)
            {
                Byte(token);
                UShort(status);
                UShort(command);
                Bytes(BitConverter.GetBytes(count));
            }
        }
    }
}
