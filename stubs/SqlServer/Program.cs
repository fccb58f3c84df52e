// Stand-in for a named SQL Server instance, started as: mono SqlServerStandIn.exe INSTANCE
// It is not SQL Server: it answers the SQL Browser for INSTANCE on UDP 127.0.0.1:1434, speaks as much of
// SQL Server's protocol (TDS) on 127.0.0.1 as Mono's SqlClient uses, signs clients in through the system's
// GSSAPI (Debian's gss-ntlmssp, NTLM_USER_FILE) and runs their SQL on SQLite. Its master catalog is
// INSTANCE.sqlite beside it, with the table sysdatabases (name, filename); its process id goes to INSTANCE.pid.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

class Program
{
    static string instance, catalog;
    static readonly object sqliteLock = new object();
    static readonly byte[] collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    static void Main(string[] args)
    {
        instance = args[0];
        string dir = Path.GetDirectoryName(typeof(Program).Assembly.Location);
        catalog = Path.Combine(dir, instance + ".sqlite");
        string[] names;
        int count;
        Execute(catalog, "CREATE TABLE IF NOT EXISTS sysdatabases (name nvarchar(128) NOT NULL PRIMARY KEY COLLATE NOCASE, filename nvarchar(260))",
            new Dictionary<string, string>(), out names, out count);
        Execute(catalog, "INSERT OR IGNORE INTO sysdatabases VALUES ('master', @file)",
            new Dictionary<string, string> { { "@file", catalog } }, out names, out count);

        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        UdpClient browser = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1434));
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        new Thread(() => Browse(browser, port)) { IsBackground = true }.Start();
        File.WriteAllText(Path.Combine(dir, instance + ".pid"), Process.GetCurrentProcess().Id.ToString());
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
    }

    // SQL Browser: a query 0x04 + instance name + 0 is answered with the instance's TCP port.
    static void Browse(UdpClient browser, int port)
    {
        byte[] answer = Encoding.ASCII.GetBytes(string.Format(
            "ServerName;{0};InstanceName;{1};IsClustered;No;Version;9.0.0;tcp;{2};;", Environment.MachineName, instance, port));
        while (true)
        {
            IPEndPoint from = null;
            byte[] query = browser.Receive(ref from);
            if (query.Length > 1 && query[0] == 4 &&
                string.Equals(Encoding.ASCII.GetString(query, 1, query.Length - 1).TrimEnd('\0'), instance, StringComparison.OrdinalIgnoreCase))
            {
                byte[] reply = new byte[answer.Length + 3];
                reply[0] = 5;
                BitConverter.GetBytes((ushort)answer.Length).CopyTo(reply, 1);
                answer.CopyTo(reply, 3);
                browser.Send(reply, reply.Length, from);
            }
        }
    }

    static void Serve(TcpClient client)
    {
        using (client)
        using (NetworkStream stream = client.GetStream())
        {
            try
            {
                int type;
                Receive(stream, out type);
                // Prelogin: VERSION and ENCRYPTION (2 = not supported), so no TLS follows.
                Send(stream, new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 9, 0, 0, 0, 0, 0, 2 });

                byte[] login = Receive(stream, out type);
                string db = Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, 68), 2 * BitConverter.ToUInt16(login, 70));
                byte[] token = new byte[BitConverter.ToUInt16(login, 80)];
                Array.Copy(login, BitConverter.ToUInt16(login, 78), token, 0, token.Length);
                IntPtr context = IntPtr.Zero;
                // Only integrated sign-in is accepted: a login without the 0x80 flag in byte 25
                // gets status 0x10000 and is refused, whereas SQL Server can also accept a SQL
                // Server login with a user name and password.
                uint major = (login[25] & 0x80) != 0 ? Accept(ref context, ref token) : 0x10000u;
                if (major == 1)
                {
                    Send(stream, Reply(w => { w.Write((byte)0xED); w.Write((ushort)token.Length); w.Write(token); }));
                    token = Receive(stream, out type);
                    major = Accept(ref context, ref token);
                }

                string file = null;
                byte[] answer = Reply(w =>
                {
                    if (major != 0)
                        Error(w, 18456, "Login failed.");
                    else if (Use(w, db == "" ? "master" : db, "master", ref db, ref file))
                    {
                        Token(w, 0xE3, t => { t.Write((byte)7); t.Write((byte)5); t.Write(collation); t.Write((byte)0); });
                        Token(w, 0xAD, t =>
                        {
                            t.Write((byte)1);
                            t.Write(new byte[] { 0x74, 0, 0, 4 });
                            BVarChar(t, "SQL Server stand-in");
                            t.Write(new byte[] { 9, 0, 0, 0 });
                        });
                        Done(w, 0, 0);
                    }
                });
                Send(stream, answer);
                while (file != null)
                {
                    byte[] message = Receive(stream, out type);
                    int headers = BitConverter.ToInt32(message, 0);
                    // Only SQL batches (type 1) and RPC requests (type 3) get a reply; any other
                    // message, such as an attention, goes unanswered here, unlike SQL Server.
                    if (type == 1)
                        Send(stream, Reply(w => Run(w, Encoding.Unicode.GetString(message, headers, message.Length - headers),
                            new Dictionary<string, string>(), ref db, ref file)));
                    else if (type == 3)
                        Send(stream, Reply(w => RunRpc(w, message, headers + 6, ref db, ref file)));
                }
            }
            catch (EndOfStreamException)
            {
            }
            catch (IOException)
            {
            }
        }
    }

    // RPC sp_executesql: the statement, its declarations, then each nvarchar parameter.
    static void RunRpc(BinaryWriter w, byte[] message, int at, ref string db, ref string file)
    {
        List<string> names = new List<string>(), values = new List<string>();
        while (at < message.Length)
        {
            names.Add(Encoding.Unicode.GetString(message, at + 1, 2 * message[at]));
            at += 1 + 2 * message[at] + 9;
            int length = BitConverter.ToUInt16(message, at);
            at += 2;
            values.Add(length == 0xFFFF ? null : Encoding.Unicode.GetString(message, at, length));
            if (length != 0xFFFF)
                at += length;
        }
        Dictionary<string, string> parameters = new Dictionary<string, string>();
        for (int i = 2; i < names.Count; i++)
            parameters[names[i]] = values[i];
        Run(w, values[0], parameters, ref db, ref file);
    }

    static void Run(BinaryWriter w, string sql, Dictionary<string, string> parameters, ref string db, ref string file)
    {
        // Apart from USE and CREATE DATABASE, the text is not read as T-SQL: it goes to SQLite
        // with each name.dbo. prefix removed, so only what SQLite accepts will run.
        Match use = Regex.Match(sql, @"^\s*use\s+\[?([^\]]+?)\]?\s*;?\s*$", RegexOptions.IgnoreCase);
        Match create = Regex.Match(sql, @"^\s*CREATE\s+DATABASE\s+\[?(\w+)\]?.*?FILENAME\s*=\s*N'([^']*)'.*?FILENAME\s*=\s*N'([^']*)'",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        string[] names;
        int count;
        try
        {
            if (use.Success)
            {
                if (Use(w, use.Groups[1].Value, db, ref db, ref file))
                    Done(w, 0, 0);
                return;
            }
            if (create.Success)
            {
                Execute(catalog, "INSERT INTO sysdatabases VALUES (@name, @file)", new Dictionary<string, string> {
                    { "@name", create.Groups[1].Value }, { "@file", create.Groups[2].Value } }, out names, out count);
                // The data FILENAME becomes a SQLite file and the log FILENAME an empty file,
                // instead of SQL Server's data and log files; sizes and other options are ignored.
                SqliteConnection.CreateFile(create.Groups[2].Value);
                File.Create(create.Groups[3].Value).Dispose();
                Done(w, 0, 0);
                return;
            }
            string target = Regex.IsMatch(sql, @"\bmaster\.dbo\.", RegexOptions.IgnoreCase) ? catalog : file;
            List<string[]> rows = Execute(target, Regex.Replace(sql, @"\b\w+\.dbo\.", ""), parameters, out names, out count);
            if (names.Length > 0)
            {
                w.Write((byte)0x81);
                w.Write((ushort)names.Length);
                foreach (string name in names)
                {
                    w.Write(0u);
                    w.Write((ushort)1);
                    // Every column is described as nvarchar(8000) and every value is sent as its
                    // text, whatever its SQLite type, whereas SQL Server sends each column's own
                    // type.
                    w.Write((byte)0xE7);
                    w.Write((ushort)8000);
                    w.Write(collation);
                    BVarChar(w, name);
                }
                foreach (string[] row in rows)
                {
                    w.Write((byte)0xD1);
                    foreach (string value in row)
                    {
                        byte[] text = value == null ? null : Encoding.Unicode.GetBytes(value);
                        w.Write((ushort)(text == null ? 0xFFFF : text.Length));
                        if (text != null)
                            w.Write(text);
                    }
                }
            }
            Done(w, 0x10, Math.Max(count, 0));
        }
        catch (Exception ex)
        {
            // Every failure becomes error 50000 carrying SQLite's message, not SQL Server's own
            // error number and text.
            Error(w, 50000, ex.Message);
        }
    }

    // Moves the session to a listed database, name compared without case, and tells the client.
    static bool Use(BinaryWriter w, string name, string old, ref string db, ref string file)
    {
        string[] names;
        int count;
        List<string[]> rows = Execute(catalog, "SELECT name, filename FROM sysdatabases WHERE name = @name",
            new Dictionary<string, string> { { "@name", name } }, out names, out count);
        if (rows.Count == 0)
        {
            Error(w, 911, string.Format("Database '{0}' does not exist. Make sure that the name is entered correctly.", name));
            return false;
        }
        db = rows[0][0];
        file = rows[0][1];
        string current = db;
        Token(w, 0xE3, t => { t.Write((byte)1); BVarChar(t, current); BVarChar(t, old); });
        return true;
    }

    static List<string[]> Execute(string file, string sql, Dictionary<string, string> parameters, out string[] names, out int count)
    {
        lock (sqliteLock)
        {
            using (SqliteConnection conn = new SqliteConnection("Data Source=" + file))
            {
                conn.Open();
                SqliteCommand command = new SqliteCommand(sql, conn);
                foreach (KeyValuePair<string, string> parameter in parameters)
                    command.Parameters.AddWithValue(parameter.Key, (object)parameter.Value ?? DBNull.Value);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    names = new string[reader.FieldCount];
                    for (int i = 0; i < names.Length; i++)
                        names[i] = reader.GetName(i);
                    List<string[]> rows = new List<string[]>();
                    while (reader.Read())
                    {
                        string[] row = new string[names.Length];
                        for (int i = 0; i < row.Length; i++)
                            row[i] = reader.IsDBNull(i) ? null : Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture);
                        rows.Add(row);
                    }
                    count = names.Length > 0 ? rows.Count : reader.RecordsAffected;
                    return rows;
                }
            }
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    struct GssBuffer
    {
        public UIntPtr Length;
        public IntPtr Value;
    }

    [DllImport("libgssapi_krb5.so.2")]
    static extern uint gss_accept_sec_context(out uint minor, ref IntPtr context, IntPtr acceptorCredential, ref GssBuffer input,
        IntPtr bindings, IntPtr sourceName, IntPtr mechanism, ref GssBuffer output, IntPtr flags, IntPtr time, IntPtr delegated);

    // One step of the sign-in: the client's token in, the token for the client out; 0 is done, 1 wants more.
    static uint Accept(ref IntPtr context, ref byte[] token)
    {
        GCHandle pinned = GCHandle.Alloc(token, GCHandleType.Pinned);
        try
        {
            GssBuffer input = new GssBuffer { Length = (UIntPtr)token.Length, Value = pinned.AddrOfPinnedObject() };
            GssBuffer output = new GssBuffer();
            uint minor;
            uint major = gss_accept_sec_context(out minor, ref context, IntPtr.Zero, ref input, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
                ref output, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            token = new byte[(int)output.Length];
            if (token.Length > 0)
                Marshal.Copy(output.Value, token, 0, token.Length);
            return major;
        }
        finally
        {
            pinned.Free();
        }
    }

    static byte[] Reply(Action<BinaryWriter> write)
    {
        MemoryStream body = new MemoryStream();
        write(new BinaryWriter(body));
        return body.ToArray();
    }

    static void Token(BinaryWriter w, byte token, Action<BinaryWriter> write)
    {
        byte[] body = Reply(write);
        w.Write(token);
        w.Write((ushort)body.Length);
        w.Write(body);
    }

    static void BVarChar(BinaryWriter w, string text)
    {
        w.Write((byte)text.Length);
        w.Write(Encoding.Unicode.GetBytes(text));
    }

    static void Done(BinaryWriter w, int status, long count)
    {
        w.Write((byte)0xFD);
        w.Write((ushort)status);
        w.Write((ushort)0);
        w.Write((ulong)count);
    }

    static void Error(BinaryWriter w, int number, string message)
    {
        Token(w, 0xAA, t =>
        {
            t.Write(number);
            t.Write((byte)1);
            t.Write((byte)16);
            t.Write((ushort)message.Length);
            t.Write(Encoding.Unicode.GetBytes(message));
            BVarChar(t, instance);
            BVarChar(t, "");
            t.Write(1);
        });
        Done(w, 2, 0);
    }

    // A message of one or more packets: 8-byte header, length big-endian, status bit 1 on the last.
    static byte[] Receive(Stream stream, out int type)
    {
        MemoryStream message = new MemoryStream();
        byte[] header = new byte[8];
        do
        {
            ReadFully(stream, header);
            type = header[0];
            byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
            ReadFully(stream, body);
            message.Write(body, 0, body.Length);
        }
        while ((header[1] & 1) == 0);
        return message.ToArray();
    }

    static void ReadFully(Stream stream, byte[] buffer)
    {
        for (int at = 0, read; at < buffer.Length; at += read)
            if ((read = stream.Read(buffer, at, buffer.Length - at)) == 0)
                throw new EndOfStreamException();
    }

    static void Send(Stream stream, byte[] message)
    {
        int at = 0;
        do
        {
            int length = Math.Min(4088, message.Length - at);
            bool last = at + length == message.Length;
            stream.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, 1, 0 }, 0, 8);
            stream.Write(message, at, length);
            at += length;
        }
        while (at < message.Length);
    }
}
