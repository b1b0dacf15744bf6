// Stands in for Microsoft SQL Server: a small TDS 7.4 listener on 127.0.0.1 for
// System.Data.SqlClient and Microsoft.Data.SqlClient (connection strings say Encrypt=False).
// It answers pre-login (encryption not supported), login, SQL batches, RPC (sp_executesql and
// procedures made with CREATE PROCEDURE), transaction requests and attention, and hands each
// statement to TSqlSession, which runs it on one SQLite file.
// A test starts it in-process: `using var sql = new TdsServer(dbFile, "ScaleDb"); var port = sql.Start();`
// and connects with "Server=127.0.0.1,{port};Database=ScaleDb;User ID=sa;Password=x;Encrypt=False".
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn;

/// <summary>The TDS listener; use it in-process with <c>new TdsServer(dbPath).Start(port)</c>.</summary>
public sealed class TdsServer : IDisposable
{
    private readonly string _dbPath;
    private readonly string _dbName;
    private TcpListener? _listener;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<TcpClient, bool> _clients = new();

    /// <summary>The database name the server answers to (default: the file name without extension).</summary>
    public string DatabaseName => _dbName;

    /// <summary>The port it listens on, once started.</summary>
    public int Port { get; private set; }

    public TdsServer(string dbPath, string? databaseName = null)
    {
        _dbPath = Path.GetFullPath(dbPath);
        _dbName = databaseName ?? Path.GetFileNameWithoutExtension(dbPath);
        TSqlSession.Prepare(_dbPath);
    }

    /// <summary>Starts listening on 127.0.0.1 (port 0 picks a free one) and returns the port.</summary>
    public int Start(int port = 0)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = Task.Run(AcceptLoop);
        return Port;
    }

    /// <summary>Stops listening and closes the open client connections (and their SQLite sessions).</summary>
    public void Dispose()
    {
        _listener?.Stop();
        foreach (var client in _clients.Keys) client.Dispose();
    }

    private async Task AcceptLoop()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener!.AcceptTcpClientAsync(); } catch { return; }
            _clients[client] = true;
            _ = Task.Run(() => { try { Serve(client); } catch (IOException) { } catch (ObjectDisposedException) { } finally { _clients.TryRemove(client, out _); client.Dispose(); } });
        }
    }

    private void Serve(TcpClient client)
    {
        var stream = client.GetStream();
        using var session = new TSqlSession(_dbPath, _dbName);
        int packetSize = 4096;
        while (ReadMessage(stream) is var (type, status, body))
        {
            if ((status & 0x08) != 0) session.ResetConnection();
            var w = new TokenWriter();
            switch (type)
            {
                case 0x12: PreLogin(w); break;
                case 0x10: packetSize = Login(body, session, w); break;
                case 0x01: Batch(body, session, w); break;
                case 0x03: Rpc(body, session, w); break;
                case 0x0E: Transaction(body, session, w); break;
                case 0x06: w.Done(0xFD, 0x20, 0, 0); break;
                default: w.Error(50000, $"TDS packet type {type} is not supported by this stand-in", 16); w.Done(0xFD, 0x02, 0, 0); break;
            }
            Send(stream, w.ToArray(), packetSize);
        }
    }

    private static (byte, byte, byte[])? ReadMessage(Stream s)
    {
        var body = new MemoryStream();
        byte type = 0, status = 0, first = 0;
        var header = new byte[8];
        do
        {
            if (!ReadExactly(s, header)) return null;
            type = header[0]; status = header[1]; first |= status;
            var data = new byte[((header[2] << 8) | header[3]) - 8];
            if (!ReadExactly(s, data)) return null;
            body.Write(data);
        } while ((status & 0x01) == 0);
        return (type, first, body.ToArray());
    }

    private static bool ReadExactly(Stream s, byte[] buffer)
    {
        for (int read = 0, n; read < buffer.Length; read += n)
            if ((n = s.Read(buffer, read, buffer.Length - read)) == 0) return false;
        return true;
    }

    private static void Send(Stream s, byte[] data, int packetSize)
    {
        int chunk = packetSize - 8, offset = 0;
        byte id = 1;
        do
        {
            int n = Math.Min(chunk, data.Length - offset);
            bool last = offset + n >= data.Length;
            var packet = new byte[n + 8];
            packet[0] = 0x04; packet[1] = (byte)(last ? 1 : 0);
            packet[2] = (byte)((n + 8) >> 8); packet[3] = (byte)(n + 8); packet[6] = id++;
            Array.Copy(data, offset, packet, 8, n);
            s.Write(packet);
            offset += n;
        } while (offset < data.Length);
    }

    // Pre-login answer: version, encryption not supported, no instance, no MARS.
    private static void PreLogin(TokenWriter w)
    {
        (byte token, byte[] data)[] options = { (0, new byte[] { 16, 0, 0x0F, 0xA0, 0, 0 }), (1, new byte[] { 2 }), (2, new byte[] { 0 }), (3, Array.Empty<byte>()), (4, new byte[] { 0 }) };
        int offset = options.Length * 5 + 1;
        foreach (var (token, data) in options) { w.Byte(token); w.UShortBE(offset); w.UShortBE(data.Length); offset += data.Length; }
        w.Byte(0xFF);
        foreach (var (_, data) in options) w.Bytes(data);
    }

    private static int Login(byte[] b, TSqlSession session, TokenWriter w)
    {
        int packetSize = Math.Clamp(BitConverter.ToInt32(b, 8), 512, 32767);
        string Field(int at) => Encoding.Unicode.GetString(b, BitConverter.ToUInt16(b, at), BitConverter.ToUInt16(b, at + 2) * 2);
        try
        {
            session.Use(Field(68));
        }
        catch (TSqlException e)
        {
            w.Error(4060, $"Cannot open database \"{Field(68)}\" requested by the login. {e.Message}", 11);
            w.Done(0xFD, 0x02, 0, 0);
            return packetSize;
        }
        w.EnvChange(1, session.Database, "master");
        w.Token(0xE3, t => { t.Byte(7); t.Byte(5); t.Bytes(TokenWriter.Collation); t.Byte(0); });
        w.Token(0xAD, t => { t.Byte(1); t.Bytes(new byte[] { 0x74, 0, 0, 4 }); t.BVarChar("Microsoft SQL Server"); t.Bytes(new byte[] { 16, 0, 0x0F, 0xA0 }); });
        w.EnvChange(4, packetSize.ToString(), "4096");
        w.Done(0xFD, 0, 0, 0);
        return packetSize;
    }

    private static int SkipAllHeaders(byte[] b) => b.Length >= 4 && BitConverter.ToInt32(b, 0) is var n && n >= 4 && n <= b.Length ? n : 0;

    private static void Batch(byte[] b, TSqlSession session, TokenWriter w)
    {
        int start = SkipAllHeaders(b);
        Run(w, false, () => session.ExecuteBatch(Encoding.Unicode.GetString(b, start, b.Length - start), new()));
    }

    private static void Rpc(byte[] b, TSqlSession session, TokenWriter w)
    {
        var r = new BinaryReader(new MemoryStream(b));
        r.BaseStream.Position = SkipAllHeaders(b);
        int nameLength = r.ReadUInt16();
        string name = nameLength == 0xFFFF
            ? r.ReadUInt16() switch { 10 => "sp_executesql", var id => $"#{id}" }
            : Encoding.Unicode.GetString(r.ReadBytes(nameLength * 2));
        r.ReadUInt16();
        var args = new List<(string Name, object? Value)>();
        while (r.BaseStream.Position < b.Length && b[r.BaseStream.Position] is not (0xFF or 0xFE))
        {
            var paramName = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
            r.ReadByte();
            args.Add((paramName, ReadValue(r)));
        }
        Run(w, true, () =>
        {
            if (!name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) && !name.Equals("sys.sp_executesql", StringComparison.OrdinalIgnoreCase))
                return session.ExecuteProcedure(name, args);
            var variables = args.Skip(2).ToDictionary(a => a.Name.TrimStart('@'), a => a.Value, StringComparer.OrdinalIgnoreCase);
            return session.ExecuteBatch(args[0].Value as string ?? "", variables);
        });
    }

    private static void Transaction(byte[] b, TSqlSession session, TokenWriter w)
    {
        int request = BitConverter.ToUInt16(b, SkipAllHeaders(b));
        Run(w, false, () => session.ExecuteBatch(request switch { 5 => "BEGIN TRANSACTION", 7 => "COMMIT TRANSACTION", 8 => "ROLLBACK TRANSACTION", _ => throw new TSqlException(50000, $"Transaction request {request} is not supported") }, new()));
    }

    // Writes what a batch or an RPC produced: result sets, counts, environment changes, errors.
    private static void Run(TokenWriter w, bool rpc, Func<List<object>> execute)
    {
        var output = new List<object>();
        TSqlException? error = null;
        try { output = execute(); }
        catch (TSqlException e) { error = e; output = e.Output; }
        byte done = rpc ? (byte)0xFF : (byte)0xFD;
        foreach (var item in output)
        {
            switch (item)
            {
                case ResultSet rs:
                    w.ColMetadata(rs);
                    foreach (var row in rs.Rows) w.Row(rs, row);
                    w.Done(done, 0x11, 0xC1, rs.Rows.Count);
                    break;
                case long count: w.Done(done, 0x11, 0xC3, count); break;
                case EnvChange env when env.Type == 1: w.EnvChange(1, env.New!, env.Old!); break;
                case EnvChange env: w.Token(0xE3, t => { t.Byte(env.Type); t.Byte(env.Type == 8 ? 8 : 0); if (env.Type == 8) t.Bytes(env.Descriptor!); t.Byte(env.Type == 8 ? 0 : 8); if (env.Type != 8) t.Bytes(env.Descriptor!); }); break;
            }
        }
        if (error != null) w.Error(error.Number, error.Message, error.Class);
        if (rpc) { w.Byte(0x79); w.Int(error == null ? 0 : -6); }
        w.Done(rpc ? (byte)0xFE : (byte)0xFD, (ushort)(error == null ? 0 : 0x02), 0, 0);
    }

    // Reads one parameter value as the client sent it (TYPE_INFO + data).
    private static object? ReadValue(BinaryReader r)
    {
        byte type = r.ReadByte();
        switch (type)
        {
            case 0x30: return r.ReadByte();
            case 0x34: return r.ReadInt16();
            case 0x38: return r.ReadInt32();
            case 0x7F: return r.ReadInt64();
            case 0x32: return r.ReadByte() != 0;
            case 0x3E: return r.ReadDouble();
            case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: case 0x24:
            {
                r.ReadByte();
                int n = r.ReadByte();
                if (n == 0) return null;
                return (type, n) switch
                {
                    (0x26, 1) => r.ReadByte(), (0x26, 2) => r.ReadInt16(), (0x26, 4) => r.ReadInt32(), (0x26, _) => r.ReadInt64(),
                    (0x68, _) => r.ReadByte() != 0,
                    (0x6D, 4) => r.ReadSingle(), (0x6D, _) => r.ReadDouble(),
                    (0x6E, 4) => r.ReadInt32() / 10000m, (0x6E, _) => ((long)r.ReadInt32() << 32 | r.ReadUInt32()) / 10000m,
                    (0x6F, 4) => new DateTime(1900, 1, 1).AddDays(r.ReadUInt16()).AddMinutes(r.ReadUInt16()),
                    (0x6F, _) => new DateTime(1900, 1, 1).AddDays(r.ReadInt32()).AddMilliseconds(Math.Round(r.ReadUInt32() * 10 / 3.0)),
                    _ => new Guid(r.ReadBytes(16)),
                };
            }
            case 0x6A: case 0x6C:
            {
                r.ReadByte(); r.ReadByte(); int scale = r.ReadByte();
                int n = r.ReadByte();
                if (n == 0) return null;
                bool positive = r.ReadByte() == 1;
                var magnitude = new BigInteger(r.ReadBytes(n - 1), isUnsigned: true);
                var value = (decimal)magnitude / (decimal)BigInteger.Pow(10, scale);
                return positive ? value : -value;
            }
            case 0x28: { int n = r.ReadByte(); return n == 0 ? null : Date(r); }
            case 0x29: case 0x2A: case 0x2B:
            {
                int scale = r.ReadByte(), n = r.ReadByte();
                if (n == 0) return null;
                var time = Time(r, scale);
                if (type == 0x29) return time;
                var value = Date(r).Add(time);
                return type == 0x2A ? (object)value : new DateTimeOffset(value, TimeSpan.Zero).ToOffset(TimeSpan.FromMinutes(r.ReadInt16()));
            }
            case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:
            {
                int max = r.ReadUInt16();
                if (type is not (0xA5 or 0xAD)) r.ReadBytes(5);
                byte[]? data;
                if (max == 0xFFFF)
                {
                    ulong total = r.ReadUInt64();
                    if (total == ulong.MaxValue) return null;
                    var ms = new MemoryStream();
                    for (int chunk; (chunk = r.ReadInt32()) != 0;) ms.Write(r.ReadBytes(chunk));
                    data = ms.ToArray();
                }
                else
                {
                    int n = r.ReadUInt16();
                    data = n == 0xFFFF ? null : r.ReadBytes(n);
                }
                if (data == null) return null;
                return type switch { 0xA5 or 0xAD => data, 0xA7 or 0xAF => Encoding.Latin1.GetString(data), _ => Encoding.Unicode.GetString(data) };
            }
            default: throw new TSqlException(8009, $"Parameter type 0x{type:X2} is not supported by this stand-in");
        }
    }

    private static DateTime Date(BinaryReader r) { var b = r.ReadBytes(3); return DateTime.MinValue.AddDays(b[0] | b[1] << 8 | b[2] << 16); }

    private static TimeSpan Time(BinaryReader r, int scale)
    {
        var b = r.ReadBytes(scale <= 2 ? 3 : scale <= 4 ? 4 : 5);
        long units = 0;
        for (int i = b.Length - 1; i >= 0; i--) units = units << 8 | b[i];
        return TimeSpan.FromTicks(units * (long)Math.Pow(10, 7 - scale));
    }
}

/// <summary>Builds the token stream of one server answer.</summary>
internal sealed class TokenWriter
{
    // SQL_Latin1_General_CP1_CI_AS
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    private readonly MemoryStream _ms = new();

    public byte[] ToArray() => _ms.ToArray();
    public void Byte(int b) => _ms.WriteByte((byte)b);
    public void Bytes(byte[] b) => _ms.Write(b);
    public void UShort(int v) => Bytes(BitConverter.GetBytes((ushort)v));
    public void UShortBE(int v) { Byte(v >> 8); Byte(v); }
    public void Int(int v) => Bytes(BitConverter.GetBytes(v));
    public void Long(long v) => Bytes(BitConverter.GetBytes(v));
    public void BVarChar(string s) { Byte(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
    public void UsVarChar(string s) { UShort(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

    // A token with a 2-byte length in front of its body.
    public void Token(byte token, Action<TokenWriter> body)
    {
        var inner = new TokenWriter();
        body(inner);
        var data = inner.ToArray();
        Byte(token); UShort(data.Length); Bytes(data);
    }

    public void EnvChange(byte type, string value, string old) => Token(0xE3, t => { t.Byte(type); t.BVarChar(value); t.BVarChar(old); });

    public void Done(byte token, ushort status, ushort command, long count) { Byte(token); UShort(status); UShort(command); Long(count); }

    public void Error(int number, string message, byte severity) => Token(0xAA, t =>
    {
        t.Int(number); t.Byte(1); t.Byte(severity); t.UsVarChar(message.Length > 4000 ? message[..4000] : message);
        t.BVarChar("SqlServerStandIn"); t.BVarChar(""); t.Int(1);
    });

    public void ColMetadata(ResultSet rs)
    {
        Byte(0x81); UShort(rs.Columns.Count);
        for (int i = 0; i < rs.Columns.Count; i++)
        {
            Int(0); UShort(0x0001);
            switch (rs.Types[i])
            {
                case ColType.Int: Byte(0x26); Byte(4); break;
                case ColType.BigInt: Byte(0x26); Byte(8); break;
                case ColType.Bit: Byte(0x68); Byte(1); break;
                case ColType.Float: Byte(0x6D); Byte(8); break;
                case ColType.Decimal: Byte(0x6A); Byte(17); Byte(38); Byte(rs.Scales[i]); break;
                case ColType.DateTime: Byte(0x6F); Byte(8); break;
                case ColType.DateTime2: Byte(0x2A); Byte(7); break;
                case ColType.NVarChar: Byte(0xE7); UShort(rs.Long[i] ? 0xFFFF : 8000); Bytes(Collation); break;
                case ColType.VarBinary: Byte(0xA5); UShort(rs.Long[i] ? 0xFFFF : 8000); break;
            }
            BVarChar(rs.Columns[i]);
        }
    }

    public void Row(ResultSet rs, object?[] row)
    {
        Byte(0xD1);
        for (int i = 0; i < row.Length; i++)
        {
            var v = row[i];
            switch (rs.Types[i])
            {
                case ColType.Int: if (v == null) Byte(0); else { Byte(4); Int((int)v); } break;
                case ColType.BigInt: if (v == null) Byte(0); else { Byte(8); Long((long)v); } break;
                case ColType.Bit: if (v == null) Byte(0); else { Byte(1); Byte((bool)v ? 1 : 0); } break;
                case ColType.Float: if (v == null) Byte(0); else { Byte(8); Bytes(BitConverter.GetBytes((double)v)); } break;
                case ColType.Decimal:
                    if (v == null) { Byte(0); break; }
                    var d = (decimal)v;
                    var units = new BigInteger(decimal.Truncate(Math.Abs(d) * (decimal)Math.Pow(10, rs.Scales[i])));
                    var magnitude = new byte[16];
                    units.TryWriteBytes(magnitude, out _, isUnsigned: true);
                    Byte(17); Byte(d < 0 ? 0 : 1); Bytes(magnitude);
                    break;
                case ColType.DateTime2:
                    if (v == null) { Byte(0); break; }
                    var time = BitConverter.GetBytes(((DateTime)v).TimeOfDay.Ticks);
                    var day = BitConverter.GetBytes(((DateTime)v).Date.Ticks / TimeSpan.TicksPerDay);
                    Byte(8); Bytes(time[..5]); Bytes(day[..3]);
                    break;
                case ColType.DateTime:
                    if (v == null) { Byte(0); break; }
                    var dt = (DateTime)v;
                    var ticks = (long)Math.Round(dt.TimeOfDay.TotalMilliseconds * 0.3);
                    var days = (dt.Date - new DateTime(1900, 1, 1)).Days;
                    if (ticks >= 25920000) { ticks = 0; days++; }
                    Byte(8); Int(days); Int((int)ticks);
                    break;
                default:
                    var data = v == null ? null : v as byte[] ?? Encoding.Unicode.GetBytes((string)v);
                    if (!rs.Long[i]) { if (data == null) UShort(0xFFFF); else { UShort(data.Length); Bytes(data); } }
                    else if (data == null) Long(-1);
                    else { Long(data.Length); if (data.Length > 0) { Int(data.Length); Bytes(data); } Int(0); }
                    break;
            }
        }
    }
}
