// SQL Server stand-in for the tests and the example: NOT SQL Server. A small TDS 7.4 server, written from
// the public [MS-TDS] documentation, that answers the subset of the protocol Mono's System.Data.SqlClient
// uses and hands every statement, translated from T-SQL, to SQLite (Microsoft.Data.Sqlite).
// Usage: SqlServerStandIn --user USER --password PASSWORD ADDRESS SCRIPT... [ADDRESS SCRIPT...]
// Each ADDRESS is a server of its own on port 1433, its databases made afresh from its T-SQL SCRIPTs.
using System.Net;
using System.Net.Sockets;
using System.Text;

string user = null, password = null;
var servers = new List<(IPAddress Address, List<string> Scripts)>();
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--user") user = args[++i];
    else if (args[i] == "--password") password = args[++i];
    else if (IPAddress.TryParse(args[i], out var address)) servers.Add((address, new List<string>()));
    else servers[^1].Scripts.Add(args[i]);
}
var accepting = new List<Task>();
foreach (var (address, scripts) in servers)
{
    string dir = Path.Combine(Path.GetTempPath(), "sqlserver-standin", address.ToString());
    if (Directory.Exists(dir)) Directory.Delete(dir, true);
    Directory.CreateDirectory(dir);
    using (var setup = new Session(dir, "master"))
        foreach (string script in scripts)
            setup.RunScript(File.ReadAllText(script));
    var listener = new TcpListener(address, 1433);
    listener.Start();
    Console.WriteLine("listening on " + address + ":1433");
    accepting.Add(Task.Run(async () =>
    {
        while (true)
        {
            var client = await listener.AcceptTcpClientAsync();
            _ = Task.Run(() => new TdsConnection(client, dir, user, password).Serve());
        }
    }));
}
Console.WriteLine("ready");
await Task.WhenAll(accepting);

/// <summary>One client connection: TDS messages in, tokens out, statements run by its own Session.</summary>
class TdsConnection
{
    readonly TcpClient client;
    readonly NetworkStream stream;
    readonly string dir, user, password;
    Session session;
    int packetSize = 4096;
    long transaction;
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS

    public TdsConnection(TcpClient client, string dir, string user, string password)
    {
        this.client = client;
        stream = client.GetStream();
        this.dir = dir;
        this.user = user;
        this.password = password;
    }

    public void Serve()
    {
        try
        {
            while (true)
            {
                var (type, status, data) = ReadMessage();
                if (type == 0) break;
                var reader = new BinaryReader(new MemoryStream(data), Encoding.Unicode);
                var w = new Tokens();
                if (type == 18) PreLogin(w);
                else if (type == 16) { if (!Login(reader, w)) { Send(w); break; } }
                else
                {
                    if ((status & 0x08) != 0) session.Reset(); // a pooled connection is reused
                    if (type == 6) { w.Done(0xFD, 0x20, 0, 0); Send(w); continue; }
                    reader.BaseStream.Position = reader.ReadUInt32(); // ALL_HEADERS
                    if (type == 1) Batch(Encoding.Unicode.GetString(data, (int)reader.BaseStream.Position, data.Length - (int)reader.BaseStream.Position), w);
                    else if (type == 3) Rpc(reader, w);
                    else if (type == 14) TransactionRequest(reader, w);
                    else { w.Error(50000, "Unsupported request type " + type); w.Done(0xFD, 2, 0, 0); }
                }
                Send(w);
            }
        }
        catch (IOException) { }
        catch (Exception e) { Console.Error.WriteLine(e); }
        finally { session?.Dispose(); client.Close(); }
    }

    (byte Type, byte Status, byte[] Data) ReadMessage()
    {
        var data = new MemoryStream();
        var header = new byte[8];
        byte status = 0; // the reset flag stands in the first packet, end of message in the last
        while (true)
        {
            if (!ReadExactly(header)) return (0, 0, null);
            var body = new byte[(header[2] << 8 | header[3]) - 8];
            if (!ReadExactly(body)) return (0, 0, null);
            data.Write(body);
            status |= header[1];
            if ((header[1] & 1) != 0) return (header[0], status, data.ToArray());
        }
    }

    bool ReadExactly(byte[] buffer)
    {
        try { stream.ReadExactly(buffer); return true; }
        catch (EndOfStreamException) { return false; }
    }

    void Send(Tokens w)
    {
        byte[] data = w.ToArray();
        int offset = 0;
        byte id = 1;
        do
        {
            int size = Math.Min(packetSize - 8, data.Length - offset);
            bool last = offset + size == data.Length;
            var packet = new byte[size + 8];
            packet[0] = 4;
            packet[1] = (byte)(last ? 1 : 0);
            packet[2] = (byte)((size + 8) >> 8);
            packet[3] = (byte)(size + 8);
            packet[6] = id++;
            Array.Copy(data, offset, packet, 8, size);
            stream.Write(packet);
            offset += size;
        } while (offset < data.Length);
    }

    void PreLogin(Tokens w)
    {
        // Options VERSION, ENCRYPTION (NOT_SUP: the login comes in clear), INSTOPT, MARS, then their data.
        byte[][] options = { new byte[] { 16, 0, 0, 0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[] { 0 } };
        byte[] tokens = { 0, 1, 2, 4 };
        int offset = options.Length * 5 + 1;
        for (int i = 0; i < options.Length; i++)
        {
            w.Byte(tokens[i]);
            w.BigEndian16(offset);
            w.BigEndian16(options[i].Length);
            offset += options[i].Length;
        }
        w.Byte(0xFF);
        foreach (var option in options) w.Bytes(option);
    }

    bool Login(BinaryReader r, Tokens w)
    {
        byte[] data = ((MemoryStream)r.BaseStream).ToArray();
        packetSize = BitConverter.ToInt32(data, 8);
        string Field(int at) => Encoding.Unicode.GetString(data, BitConverter.ToUInt16(data, at), BitConverter.ToUInt16(data, at + 2) * 2);
        // The password is sent with each byte's nibbles swapped and XORed with 0xA5 ([MS-TDS] 2.2.6.4).
        byte[] secret = data.Skip(BitConverter.ToUInt16(data, 44)).Take(BitConverter.ToUInt16(data, 46) * 2)
            .Select(b => (byte)(((b ^ 0xA5) << 4 | (b ^ 0xA5) >> 4) & 0xFF)).ToArray();
        string login = Field(40), database = Field(68);
        if (database.Length == 0) database = "master";
        if (login != user || Encoding.Unicode.GetString(secret) != password)
        {
            w.Error(18456, "Login failed for user '" + login + "'.", 14);
            w.Done(0xFD, 2, 0, 0);
            return false;
        }
        if (!Session.Exists(dir, database))
        {
            w.Error(4060, "Cannot open database \"" + database + "\" requested by the login. The login failed.", 11);
            w.Done(0xFD, 2, 0, 0);
            return false;
        }
        session = new Session(dir, database);
        w.EnvChange(1, w.BVarchar(database), w.BVarchar("master"));
        w.EnvChange(7, w.BVarbyte(Collation), w.BVarbyte());
        w.EnvChange(4, w.BVarchar(packetSize.ToString()), w.BVarchar(packetSize.ToString()));
        var ack = new Tokens();
        ack.Byte(1);
        ack.Bytes(new byte[] { 0x74, 0, 0, 4 }); // TDS 7.4
        ack.Bytes(ack.BVarchar("SQL Server stand-in"));
        ack.Bytes(new byte[] { 16, 0, 0, 0 });
        w.Byte(0xAD);
        w.UInt16(ack.Length);
        w.Bytes(ack.ToArray());
        w.Done(0xFD, 0, 0, 0);
        return true;
    }

    void Batch(string sql, Tokens w)
    {
        // Any failure reaches the client as error 50000 with SQLite's message, unlike SQL Server,
        // which reports each error under its own number and text.
        try { w.Done(0xFD, 0x10, 0xC1, session.Execute(sql, new Dictionary<string, object>(), w, 0xFD)); }
        catch (Exception e) { w.Error(50000, e.Message); w.Done(0xFD, 2, 0, 0); }
    }

    void Rpc(BinaryReader r, Tokens w)
    {
        int nameLength = r.ReadUInt16();
        // Only procedure ID 10 is recognised by number; any other ID becomes "?" and is refused
        // below, where SQL Server would also serve its other numbered procedures, such as
        // sp_prepare and sp_execute.
        string name = nameLength == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : "?") : new string(r.ReadChars(nameLength));
        r.ReadUInt16(); // option flags
        var parameters = new List<(string Name, object Value)>();
        try
        {
            while (r.BaseStream.Position < r.BaseStream.Length)
                parameters.Add((new string(r.ReadChars(r.ReadByte())), ReadValue(r)));
            // Every procedure other than sp_executesql gets an error here, where SQL Server would
            // run the named stored procedure.
            if (!name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase)) throw new NotSupportedException("Only sp_executesql is served, not " + name);
            var named = parameters.Skip(2).ToDictionary(p => p.Name, p => p.Value, StringComparer.OrdinalIgnoreCase);
            w.Done(0xFF, 0x11, 0xC1, session.Execute((string)parameters[0].Value, named, w, 0xFF));
            w.Byte(0x79);
            w.Int32(0);
            w.Done(0xFE, 0, 0xE0, 0);
        }
        catch (Exception e)
        {
            w.Error(50000, e.Message);
            w.Done(0xFE, 2, 0xE0, 0);
        }
    }

    /// <summary>Reads a parameter's TYPE_INFO and value in the forms a client sends them.</summary>
    static object ReadValue(BinaryReader r)
    {
        r.ReadByte(); // status flags
        byte type = r.ReadByte();
        if (type == 0xE7)
        {
            int max = r.ReadUInt16();
            r.ReadBytes(5); // collation
            if (max != 0xFFFF)
            {
                int length = r.ReadUInt16();
                return length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length));
            }
            if (r.ReadUInt64() == ulong.MaxValue) return null; // nvarchar(max) comes as PLP chunks
            var text = new MemoryStream();
            for (int chunk; (chunk = r.ReadInt32()) != 0;) text.Write(r.ReadBytes(chunk));
            return Encoding.Unicode.GetString(text.ToArray());
        }
        r.ReadByte(); // maximum length
        byte scale = 0;
        if (type == 0x6A || type == 0x6C) { r.ReadByte(); scale = r.ReadByte(); } // decimal, numeric: precision, scale
        int size = r.ReadByte();
        if (size == 0) return null;
        switch (type)
        {
            case 0x26: return size == 1 ? r.ReadByte() : size == 2 ? r.ReadInt16() : size == 4 ? r.ReadInt32() : r.ReadInt64();
            case 0x68: return r.ReadByte() != 0;
            case 0x6D: return size == 4 ? r.ReadSingle() : r.ReadDouble();
            case 0x6F: return new DateTime(1900, 1, 1).AddDays(r.ReadInt32()).AddMilliseconds(Math.Round(r.ReadUInt32() / 0.3));
            case 0x6A:
            case 0x6C:
                bool positive = r.ReadByte() == 1;
                var magnitude = r.ReadBytes(size - 1).Concat(new byte[16]).ToArray();
                return new decimal(BitConverter.ToInt32(magnitude, 0), BitConverter.ToInt32(magnitude, 4), BitConverter.ToInt32(magnitude, 8), !positive, scale);
            // Any other parameter type, such as varbinary, uniqueidentifier or datetime2, is
            // refused here, though SQL Server accepts it.
            default: throw new NotSupportedException("Parameter type 0x" + type.ToString("X2"));
        }
    }

    void TransactionRequest(BinaryReader r, Tokens w)
    {
        int request = r.ReadUInt16();
        try
        {
            byte[] descriptor = BitConverter.GetBytes(transaction);
            // Only begin, commit and rollback are served; a save-point request or any other
            // transaction manager request fails here, unlike SQL Server.
            if (request == 5)
            {
                session.Begin();
                w.EnvChange(8, w.BVarbyte(BitConverter.GetBytes(++transaction)), w.BVarbyte());
            }
            else if (request == 7 || request == 8)
            {
                if (request == 7) session.Commit(); else session.Rollback();
                w.EnvChange(request == 7 ? 9 : 10, w.BVarbyte(), w.BVarbyte(descriptor));
            }
            else throw new NotSupportedException("Transaction request " + request);
            w.Done(0xFD, 0, 0, 0);
        }
        catch (Exception e)
        {
            w.Error(50000, e.Message);
            w.Done(0xFD, 2, 0, 0);
        }
    }
}

/// <summary>Little-endian TDS token stream.</summary>
class Tokens
{
    readonly MemoryStream buffer = new MemoryStream();
    public int Length => (int)buffer.Length;
    public byte[] ToArray() => buffer.ToArray();
    public void Byte(int value) => buffer.WriteByte((byte)value);
    public void Bytes(byte[] value) => buffer.Write(value);
    public void UInt16(int value) => Bytes(BitConverter.GetBytes((ushort)value));
    public void BigEndian16(int value) { Byte(value >> 8); Byte(value); }
    public void Int32(int value) => Bytes(BitConverter.GetBytes(value));
    public byte[] BVarchar(string value) => new[] { (byte)value.Length }.Concat(Encoding.Unicode.GetBytes(value)).ToArray();
    public byte[] BVarbyte(byte[] value = null) => new[] { (byte)(value?.Length ?? 0) }.Concat(value ?? new byte[0]).ToArray();

    public void EnvChange(int type, byte[] newValue, byte[] oldValue)
    {
        Byte(0xE3);
        UInt16(1 + newValue.Length + oldValue.Length);
        Byte(type);
        Bytes(newValue);
        Bytes(oldValue);
    }

    /// <summary>DONE (0xFD), DONEPROC (0xFE) or DONEINPROC (0xFF); status 0x01 more, 0x02 error, 0x10 count.</summary>
    public void Done(int token, int status, int command, long rows)
    {
        Byte(token);
        UInt16(status);
        UInt16(command);
        Bytes(BitConverter.GetBytes(rows));
    }

    public void Error(int number, string message, int severity = 16)
    {
        var e = new Tokens();
        e.Int32(number);
        e.Byte(1);
        e.Byte(severity);
        e.UInt16(message.Length);
        e.Bytes(Encoding.Unicode.GetBytes(message));
        e.Bytes(e.BVarchar("standin"));
        e.Byte(0);
        e.Int32(1);
        Byte(0xAA);
        UInt16(e.Length);
        Bytes(e.ToArray());
    }
}
