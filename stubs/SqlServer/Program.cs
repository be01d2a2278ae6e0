// Stand-in for Microsoft SQL Server, which can't be had here. It speaks enough of TDS 7.4 on
// 127.0.0.1 for System.Data.SqlClient (pre-login without encryption, LOGIN7, SQL batches and
// sp_executesql RPCs) and hands every statement to SQLite in one database file, rewriting T-SQL
// only as far as blLib's SQL needs. CREATE PROCEDURE / EXEC are its own: a procedure's statements
// run with its parameters bound.
// Usage: SqlServer <port> <database file> <user> <password> [script.sql ...]
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

static class Program
{
    static SqliteConnection db;
    static string user, password;
    static readonly Dictionary<string, (string[] Params, string Body)> procs = new(StringComparer.OrdinalIgnoreCase);
    static readonly byte[] collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    static int Main(string[] args)
    {
        db = new SqliteConnection("Data Source=" + args[1]);
        db.Open();
        user = args[2];
        password = args[3];
        foreach (string script in args.Skip(4))
            foreach (string batch in Regex.Split(File.ReadAllText(script), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                if (batch.Trim().Length == 0) continue;
                try { Execute(batch, new Dictionary<string, object>(), null); }
                catch (Exception ex) { Console.Error.WriteLine(script + ": " + ex.Message); return 1; }
            }
        var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + args[0]);
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            // Each client gets its own thread, but Batch locks the single SQLite connection, so
            // statements from all clients run one at a time on that connection. SQL Server runs
            // sessions concurrently.
            new Thread(() => { try { Serve(client.GetStream()); } catch (IOException) { } finally { client.Close(); } }) { IsBackground = true }.Start();
        }
    }

    static void Serve(Stream s)
    {
        while (true)
        {
            byte[] msg = ReadMessage(s, out byte type);
            if (msg == null) return;
            var w = new BinaryWriter(new MemoryStream());
            if (type == 0x12) PreLogin(w);
            else if (type == 0x10)
            {
                if (!Login(msg, w)) { Send(s, w); return; }
            }
            else if (type == 0x01) Batch(Encoding.Unicode.GetString(msg, (int)BitConverter.ToUInt32(msg, 0), msg.Length - (int)BitConverter.ToUInt32(msg, 0)), new Dictionary<string, object>(), w);
            else if (type == 0x03) Rpc(msg, w);
            else if (type == 0x06) Done(w, 0x20, 0, 0);
            else continue;
            Send(s, w);
        }
    }

    // ---- packets
    static byte[] ReadMessage(Stream s, out byte type)
    {
        var body = new MemoryStream();
        type = 0;
        while (true)
        {
            byte[] header = ReadExact(s, 8);
            if (header == null) return null;
            type = header[0];
            byte[] part = ReadExact(s, (header[2] << 8 | header[3]) - 8);
            if (part == null) return null;
            body.Write(part);
            if ((header[1] & 0x01) != 0) return body.ToArray();
        }
    }

    static byte[] ReadExact(Stream s, int count)
    {
        byte[] buffer = new byte[count];
        for (int read = 0, n; read < count; read += n)
            if ((n = s.Read(buffer, read, count - read)) == 0) return null;
        return buffer;
    }

    static void Send(Stream s, BinaryWriter w)
    {
        byte[] data = ((MemoryStream)w.BaseStream).ToArray();
        const int size = 4096 - 8;
        byte id = 1;
        int offset = 0;
        do
        {
            int n = Math.Min(size, data.Length - offset);
            bool last = offset + n == data.Length;
            s.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, id++, 0 });
            s.Write(data, offset, n);
            offset += n;
        } while (offset < data.Length);
        s.Flush();
    }

    // ---- login
    static void PreLogin(BinaryWriter w)
    {
        // options: VERSION, ENCRYPTION (not supported), INSTOPT, THREADID (empty), MARS, terminator
        byte[] lengths = { 6, 1, 1, 0, 1 };
        int offset = lengths.Length * 5 + 1;
        for (int i = 0; i < lengths.Length; i++)
        {
            w.Write((byte)i); w.Write((byte)(offset >> 8)); w.Write((byte)offset); w.Write((byte)0); w.Write(lengths[i]);
            offset += lengths[i];
        }
        w.Write((byte)0xFF);
        w.Write(new byte[] { 16, 0, 0, 0, 0, 0, 0x02, 0x00, 0x00 });
    }

    static bool Login(byte[] m, BinaryWriter w)
    {
        string Field(int at) => Encoding.Unicode.GetString(m, BitConverter.ToUInt16(m, at), BitConverter.ToUInt16(m, at + 2) * 2);
        byte[] pw = new byte[BitConverter.ToUInt16(m, 46) * 2];
        for (int i = 0; i < pw.Length; i++)
        {
            int b = m[BitConverter.ToUInt16(m, 44) + i] ^ 0xA5;
            pw[i] = (byte)((b << 4 | b >> 4) & 0xFF);
        }
        string login = Field(40);
        // Only the login name and password given on the command line are checked. The database
        // named in LOGIN7 is ignored, so every connection works in the one SQLite file, where SQL
        // Server would open the named database.
        if (login != user || Encoding.Unicode.GetString(pw) != password)
        {
            Error(w, 18456, 14, "Login failed for user '" + login + "'.");
            return false;
        }
        w.Write((byte)0xE3); w.Write((ushort)8); w.Write((byte)7); w.Write((byte)5); w.Write(collation); w.Write((byte)0);
        byte[] name = Encoding.Unicode.GetBytes("SqlServer stand-in");
        w.Write((byte)0xAD); w.Write((ushort)(10 + name.Length)); w.Write((byte)1);
        w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 }); w.Write((byte)(name.Length / 2)); w.Write(name);
        w.Write(new byte[] { 16, 0, 0, 0 });
        Done(w, 0, 0, 0);
        return true;
    }

    // ---- requests
    static void Rpc(byte[] m, BinaryWriter w)
    {
        int p = (int)BitConverter.ToUInt32(m, 0);
        if (BitConverter.ToUInt16(m, p) != 0xFFFF || BitConverter.ToUInt16(m, p + 2) != 10)
        {
            // RPC accepts only sp_executesql, while SQL Server runs any procedure called this way.
            Error(w, 2812, 16, "Only sp_executesql is supported.");
            return;
        }
        p += 6;
        var values = new List<(string Name, byte Status, object Value)>();
        while (p < m.Length)
        {
            string name = Encoding.Unicode.GetString(m, p + 1, m[p] * 2);
            p += 1 + m[p] * 2;
            byte status = m[p++];
            values.Add((name, status, ReadValue(m, ref p)));
        }
        var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (var v in values.Skip(2))
        {
            if ((v.Status & 0x02) != 0)
            {
                string query = ("(" + values[1].Value + ")" + values[0].Value);
                Error(w, 8178, 16, "The parameterized query '" + query.Substring(0, Math.Min(query.Length, 100)) + "' expects the parameter '" + v.Name + "', which was not supplied.");
                return;
            }
            parameters[v.Name] = v.Value;
        }
        Batch((string)values[0].Value, parameters, w);
    }

    static object ReadValue(byte[] m, ref int p)
    {
        byte type = m[p++];
        switch (type)
        {
            case 0x26: case 0x68: case 0x6D: case 0x6F:
                {
                    p++;
                    int len = m[p++];
                    int at = p;
                    p += len;
                    if (len == 0) return DBNull.Value;
                    if (type == 0x68) return m[at] != 0;
                    if (type == 0x6D) return len == 4 ? BitConverter.ToSingle(m, at) : BitConverter.ToDouble(m, at);
                    if (type == 0x6F) return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(m, at)).AddMilliseconds(BitConverter.ToUInt32(m, at + 4) * 10 / 3.0);
                    return len == 1 ? m[at] : len == 2 ? BitConverter.ToInt16(m, at) : len == 4 ? BitConverter.ToInt32(m, at) : BitConverter.ToInt64(m, at);
                }
            case 0x6A: case 0x6C:
                {
                    byte scale = m[p + 2];
                    p += 3;
                    int len = m[p++];
                    p += len;
                    if (len == 0) return DBNull.Value;
                    var magnitude = new BigInteger(m.AsSpan(p - len + 1, len - 1), isUnsigned: true);
                    decimal value = (decimal)magnitude / (decimal)BigInteger.Pow(10, scale);
                    return m[p - len] == 1 ? value : -value;
                }
            case 0xE7: case 0xA7: case 0xEF: case 0xAF: case 0x63: case 0x23:
                {
                    bool isLong = type == 0x63 || type == 0x23;
                    long max = isLong ? BitConverter.ToUInt32(m, p) : BitConverter.ToUInt16(m, p);
                    p += (isLong ? 4 : 2) + 5;
                    Encoding enc = type == 0xA7 || type == 0xAF || type == 0x23 ? Encoding.Latin1 : Encoding.Unicode;
                    var data = new MemoryStream();
                    if (max == 0xFFFF && !isLong)
                    {
                        if (BitConverter.ToUInt64(m, p) == ulong.MaxValue) { p += 8; return DBNull.Value; }
                        for (p += 8; ;)
                        {
                            int chunk = (int)BitConverter.ToUInt32(m, p);
                            p += 4;
                            if (chunk == 0) break;
                            data.Write(m, p, chunk);
                            p += chunk;
                        }
                    }
                    else
                    {
                        long len = isLong ? BitConverter.ToInt32(m, p) : BitConverter.ToUInt16(m, p);
                        p += isLong ? 4 : 2;
                        if (len == (isLong ? -1 : 0xFFFF)) return DBNull.Value;
                        data.Write(m, p, (int)len);
                        p += (int)len;
                    }
                    return enc.GetString(data.ToArray());
                }
            default:
                throw new NotSupportedException("parameter type 0x" + type.ToString("X2"));
        }
    }

    static void Batch(string sql, Dictionary<string, object> parameters, BinaryWriter w)
    {
        try
        {
            lock (db) Execute(sql, parameters, w);
        }
        catch (Exception ex)
        {
            // Every failure is reported as error 50000 with severity 16 and SQLite's message. SQL
            // Server sends its own error numbers, such as 208 for an unknown object.
            Error(w, 50000, 16, ex is SqliteException se ? se.Message : ex.ToString());
        }
    }

    // ---- SQL
    static string Rewrite(string sql)
    {
        sql = Regex.Replace(sql, @"\[dbo\]\.|\bdbo\.", "", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"\bISNULL\s*\(", "IFNULL(", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"\bSCOPE_IDENTITY\s*\(\s*\)", "last_insert_rowid()", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"\bDELETE\s+(?!FROM\b)", "DELETE FROM ", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"\bint\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)", "INTEGER", RegexOptions.IgnoreCase);
        return Regex.Replace(sql, @"\(\s*max\s*\)", "", RegexOptions.IgnoreCase);
    }

    static void Execute(string sql, Dictionary<string, object> parameters, BinaryWriter w)
    {
        sql = Rewrite(sql);
        Match create = Regex.Match(sql, @"^\s*CREATE\s+PROC(?:EDURE)?\s+\[?(\w+)\]?(.*?)\bAS\s+(?:BEGIN\b(.*)\bEND\s*;?\s*$|(.*))", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        if (create.Success)
        {
            // Procedures live only in this process's memory and keep only their parameter names,
            // not their types or defaults. SQL Server stores them in the database.
            procs[create.Groups[1].Value] = (Regex.Matches(create.Groups[2].Value, @"@\w+").Select(x => x.Value).ToArray(), create.Groups[3].Value + create.Groups[4].Value);
            if (w != null) Done(w, 0, 0, 0);
            return;
        }
        Match exec = Regex.Match(sql, @"^\s*(?:EXEC(?:UTE)?\s+)?\[?(\w+)\]?\s*(.*?)\s*;?\s*$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        if (exec.Success && procs.TryGetValue(exec.Groups[1].Value, out var proc))
        {
            // Arguments are split at commas and bound by position, and a missing one becomes NULL.
            // SQL Server also takes named arguments and refuses a missing parameter that has no
            // default.
            string[] arguments = exec.Groups[2].Value.Length == 0 ? new string[0] : exec.Groups[2].Value.Split(',').Select(a => a.Trim()).ToArray();
            var bound = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < proc.Params.Length; i++)
                bound[proc.Params[i]] = i >= arguments.Length ? DBNull.Value : Argument(arguments[i], parameters);
            Execute(proc.Body, bound, w);
            return;
        }
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        // Decimals are bound to SQLite as doubles and dates as text, so decimals lose the
        // exactness SQL Server keeps.
        foreach (var p in parameters)
            cmd.Parameters.AddWithValue(p.Key.StartsWith("@") ? p.Key : "@" + p.Key, p.Value switch
            {
                bool b => b ? 1 : 0,
                decimal d => (double)d,
                DateTime t => t.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                _ => p.Value
            });
        using var reader = cmd.ExecuteReader();
        do
        {
            if (reader.FieldCount == 0) continue;
            var rows = new List<object[]>();
            char[] types = null;
            while (reader.Read())
            {
                types ??= Types(reader);
                object[] row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            if (w == null) continue;
            types ??= Types(reader);
            w.Write((byte)0x81); w.Write((ushort)types.Length);
            for (int i = 0; i < types.Length; i++)
            {
                w.Write(0); w.Write((ushort)1);
                switch (types[i])
                {
                    case 'L': w.Write(new byte[] { 0x26, 8 }); break;
                    case 'I': w.Write(new byte[] { 0x26, 4 }); break;
                    case 'B': w.Write(new byte[] { 0x68, 1 }); break;
                    case 'F': w.Write(new byte[] { 0x6D, 8 }); break;
                    // Decimal columns are always described as decimal(38,4), and WriteValue rounds
                    // their values to four places whatever the declared precision and scale. SQL
                    // Server reports the declared ones.
                    case 'D': w.Write(new byte[] { 0x6A, 17, 38, 4 }); break;
                    // Every other column, dates included, is sent as nvarchar(max) text, where SQL
                    // Server sends the column's own type.
                    default: w.Write((byte)0xE7); w.Write((ushort)0xFFFF); w.Write(collation); break;
                }
                string name = reader.GetName(i);
                name = name.Substring(0, Math.Min(name.Length, 255));
                w.Write((byte)name.Length); w.Write(Encoding.Unicode.GetBytes(name));
            }
            foreach (object[] row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < types.Length; i++)
                    WriteValue(w, types[i], row[i]);
            }
            Done(w, 0x11, 0xC1, rows.Count);
        } while (reader.NextResult());
        reader.Close();
        if (w != null) Done(w, reader.RecordsAffected >= 0 ? 0x10 : 0, 0xC3, Math.Max(reader.RecordsAffected, 0));
    }

    // Column types follow the declared type, or the value's type for an expression.
    static char[] Types(SqliteDataReader reader)
    {
        char[] types = new char[reader.FieldCount];
        for (int i = 0; i < types.Length; i++)
        {
            string declared;
            try { declared = reader.GetDataTypeName(i).ToUpperInvariant(); }
            catch (InvalidOperationException) { declared = ""; }
            types[i] = declared.Contains("BIGINT") ? 'L' : declared.Contains("INT") ? 'I' : declared.Contains("BIT") ? 'B'
                : declared.Contains("DEC") || declared.Contains("NUMERIC") ? 'D' : declared.Contains("FLOAT") || declared.Contains("REAL") ? 'F' : 'S';
        }
        return types;
    }

    static object Argument(string text, Dictionary<string, object> parameters)
    {
        if (text.StartsWith("@")) return parameters.TryGetValue(text, out object v) ? v : DBNull.Value;
        if (text.Equals("NULL", StringComparison.OrdinalIgnoreCase)) return DBNull.Value;
        Match quoted = Regex.Match(text, @"^N?'(.*)'$", RegexOptions.Singleline);
        if (quoted.Success) return quoted.Groups[1].Value.Replace("''", "'");
        return long.TryParse(text, out long l) ? l : double.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
    }

    // ---- tokens
    static void WriteValue(BinaryWriter w, char type, object value)
    {
        if (value == DBNull.Value)
        {
            if (type == 'S') w.Write(ulong.MaxValue);
            else w.Write((byte)0);
            return;
        }
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        switch (type)
        {
            case 'L': w.Write((byte)8); w.Write(Convert.ToInt64(value, inv)); break;
            case 'I': w.Write((byte)4); w.Write(Convert.ToInt32(value, inv)); break;
            case 'B': w.Write((byte)1); w.Write((byte)(Convert.ToInt64(value, inv) != 0 ? 1 : 0)); break;
            case 'F': w.Write((byte)8); w.Write(Convert.ToDouble(value, inv)); break;
            case 'D':
                decimal d = Math.Round(Convert.ToDecimal(value, inv), 4);
                byte[] magnitude = new BigInteger(Math.Abs(d) * 10000m).ToByteArray();
                w.Write((byte)17); w.Write((byte)(d < 0 ? 0 : 1));
                w.Write(magnitude.Concat(new byte[16]).Take(16).ToArray());
                break;
            default:
                byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value, inv));
                w.Write((ulong)text.Length);
                if (text.Length > 0) { w.Write(text.Length); w.Write(text); }
                w.Write(0);
                break;
        }
    }

    static void Done(BinaryWriter w, int status, int command, long rows)
    {
        w.Write((byte)0xFD); w.Write((ushort)status); w.Write((ushort)command); w.Write(rows);
    }

    static void Error(BinaryWriter w, int number, byte severity, string message)
    {
        byte[] text = Encoding.Unicode.GetBytes(message), server = Encoding.Unicode.GetBytes("stand-in");
        w.Write((byte)0xAA); w.Write((ushort)(4 + 1 + 1 + 2 + text.Length + 1 + server.Length + 1 + 4));
        w.Write(number); w.Write((byte)1); w.Write(severity);
        w.Write((ushort)(text.Length / 2)); w.Write(text);
        w.Write((byte)(server.Length / 2)); w.Write(server);
        w.Write((byte)0); w.Write(1);
        Done(w, 0x02, 0, 0);
    }
}
