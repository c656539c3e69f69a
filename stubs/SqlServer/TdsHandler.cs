// Stand-in for SQL Server (not available on this machine): handles one TDS request message
// (SQL_BATCH, RPC sp_executesql, transaction manager, attention) and returns the response tokens.
using System.Globalization;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn;

sealed class TdsHandler(IBatchEngine engine, Session session) : IDisposable
{
    long _transactionId;
    /// <summary>Negotiated packet size (set after LOGIN7).</summary>
    public int PacketSize { get; set; } = 4096;

    public void Dispose()
    {
        try { if (session.Transaction != null) engine.Rollback(session); } catch { }
        session.Dispose();
    }

    public static TokenWriter LoginAnswer(string database, int packetSize)
    {
        var w = new TokenWriter();
        w.EnvChange(1, string.IsNullOrEmpty(database) ? "master" : database, "master");
        w.Bytes(0xE3, 0x08, 0x00, 0x07, 0x05, 0x09, 0x04, 0xD0, 0x00, 0x34, 0x00); // collation (required)
        w.EnvChange(4, packetSize.ToString(CultureInfo.InvariantCulture), "4096");
        var prog = "Microsoft SQL Server";
        w.Bytes(0xAD); w.U16(1 + 4 + 1 + prog.Length * 2 + 4);
        w.Bytes(0x01, 0x74, 0x00, 0x00, 0x04); w.BVarChar(prog); w.Bytes(0x10, 0x00, 0x07, 0xD0);
        w.Done(0xFD, 0, 0, 0);
        return w;
    }

    public TokenWriter Handle(byte type, byte status, byte[] msg)
    {
        var w = new TokenWriter(PacketSize - 8);
        // Only the open transaction is rolled back here; other session state, such as temporary
        // tables and SET options, stays, unlike a SQL Server connection reset.
        if ((status & 0x18) != 0) // RESETCONNECTION / RESETCONNECTIONSKIPTRAN
        {
            if ((status & 0x08) != 0 && session.Transaction != null) engine.Rollback(session);
            w.Bytes(0xE3, 0x03, 0x00, 0x12, 0x00, 0x00);
        }
        try
        {
            switch (type)
            {
                case 0x01: Batch(w, Encoding.Unicode.GetString(msg, AfterHeaders(msg), msg.Length - AfterHeaders(msg)), new Dictionary<string, object?>(), false); break;
                case 0x03: Rpc(w, msg); break;
                case 0x06: w.Done(0xFD, 0x20, 0, 0); break;
                case 0x0E: TransactionRequest(w, msg); break;
                default: w.Error(50000, $"TDS message type 0x{type:X2} is not supported by the stand-in"); w.Done(0xFD, 0x02, 0, 0); break;
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"request error: {ex}");
            w = new TokenWriter(PacketSize - 8);
            w.Error(50000, ex.Message);
            w.Done(0xFD, 0x02, 0, 0);
        }
        return w;
    }

    static int AfterHeaders(byte[] m) => m.Length >= 4 ? BitConverter.ToInt32(m, 0) : 0;

    void Rpc(TokenWriter w, byte[] m)
    {
        int p = AfterHeaders(m);
        int nameLength = BitConverter.ToUInt16(m, p); p += 2;
        string proc;
        // Only procedure id 10 is named; every other well-known id, such as that of sp_prepare, is
        // rejected below with error 2812.
        if (nameLength == 0xFFFF) { proc = BitConverter.ToUInt16(m, p) == 10 ? "sp_executesql" : $"proc id {BitConverter.ToUInt16(m, p)}"; p += 2; }
        else { proc = Encoding.Unicode.GetString(m, p, nameLength * 2); p += nameLength * 2; }
        p += 2; // option flags
        var values = new List<(string Name, object? Value)>();
        while (p < m.Length && m[p] != 0xFF && m[p] != 0x80) // 0xFF / 0x80: next RPC of a batch (not used)
        {
            int n = m[p++];
            var name = Encoding.Unicode.GetString(m, p, n * 2); p += n * 2;
            // Status flags are skipped, so output parameters are never sent back as RETURNVALUE
            // tokens as SQL Server would.
            p++; // status flags
            values.Add((name, ReadValue(m, ref p)));
        }
        if (!proc.Split('.')[^1].Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || values.Count == 0)
        {
            w.Error(2812, $"Could not find stored procedure '{proc}'.");
            w.Done(0xFD, 0x02, 0, 0);
            return;
        }
        var parameters = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        // The @params declaration in the second value is ignored, so parameter types come only
        // from each value's TYPE_INFO, not from the declared types as in SQL Server.
        foreach (var (name, value) in values.Skip(2))
            parameters[name.StartsWith('@') ? name : "@" + name] = value;
        Batch(w, values[0].Value as string ?? "", parameters, true);
    }

    void Batch(TokenWriter w, string sql, Dictionary<string, object?> parameters, bool rpc)
    {
        var items = new List<BatchItem>();
        try
        {
            foreach (var item in engine.Execute(session, sql, parameters))
            {
                if (item is CountItem { Kind: StatementKind.Other }) continue;
                items.Add(item);
                if (item is ErrorItem) break;
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"engine error: {ex}");
            items.Add(new ErrorItem(50000, ex.Message));
        }
        byte done = rpc ? (byte)0xFF : (byte)0xFD;
        bool failed = false;
        for (int i = 0; i < items.Count; i++)
        {
            ushort more = (ushort)(rpc || i < items.Count - 1 ? 0x01 : 0x00);
            switch (items[i])
            {
                case ResultItem r:
                    if (r.Set.Columns.Count > 0) w.Result(r.Set);
                    w.Done(done, (ushort)(more | 0x10), 0xC1, r.Set.Rows.Count);
                    break;
                case CountItem c:
                    w.Done(done, (ushort)(more | 0x10), c.Kind switch
                    {
                        StatementKind.Insert => 0xC3, StatementKind.Update => 0xC5, StatementKind.Delete => 0xC4, _ => 0xC1,
                    }, c.Rows);
                    break;
                case ErrorItem e:
                    w.Error(e.Number, e.Message);
                    w.Done(done, (ushort)(more | 0x02), 0, 0);
                    failed = true;
                    break;
            }
        }
        if (rpc)
        {
            w.Bytes(0x79, 0, 0, 0, 0); // RETURNSTATUS 0
            w.Done(0xFE, (ushort)(failed ? 0x02 : 0x00), 0xE0, 0);
        }
        else if (items.Count == 0) w.Done(0xFD, 0, 0, 0);
    }

    void TransactionRequest(TokenWriter w, byte[] m)
    {
        int p = AfterHeaders(m);
        // Only begin, commit and rollback act; other transaction manager requests, such as the
        // distributed ones, get a bare DONE and change nothing.
        int request = BitConverter.ToUInt16(m, p);
        bool beginAgain = false;
        if (request is 7 or 8)
        {
            int n = m[p + 2];
            beginAgain = m.Length > p + 3 + n * 2 && (m[p + 3 + n * 2] & 1) == 1;
        }
        try
        {
            switch (request)
            {
                case 5: Begin(w); break;
                case 7:
                    if (session.Transaction == null) throw new TdsError(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
                    engine.Commit(session);
                    w.TransactionChange(9, _transactionId, false);
                    if (beginAgain) Begin(w);
                    break;
                case 8:
                    if (session.Transaction != null) engine.Rollback(session);
                    w.TransactionChange(10, _transactionId, false);
                    if (beginAgain) Begin(w);
                    break;
            }
            w.Done(0xFD, 0, 0, 0);
        }
        catch (Exception ex)
        {
            w.Error(ex is TdsError t ? t.Number : 50000, ex.Message);
            w.Done(0xFD, 0x02, 0, 0);
        }
    }

    void Begin(TokenWriter w)
    {
        if (session.Transaction != null) throw new TdsError(50000, "A transaction is already open on this connection (nested transactions are not supported by the stand-in).");
        engine.Begin(session);
        w.TransactionChange(8, ++_transactionId, true);
    }

    sealed class TdsError(int number, string message) : Exception(message) { public int Number { get; } = number; }

    // ---- RPC parameter values: TYPE_INFO then value
    static object? ReadValue(byte[] m, ref int p)
    {
        byte type = m[p++];
        int fixedLength = type switch { 0x1F => 0, 0x30 or 0x32 => 1, 0x34 => 2, 0x38 or 0x3A or 0x3B or 0x7A => 4, 0x3C or 0x3D or 0x3E or 0x7F => 8, _ => -1 };
        if (fixedLength >= 0)
        {
            var v = fixedLength == 0 ? null : Scalar(type, m.AsSpan(p, fixedLength), 0);
            p += fixedLength;
            return v;
        }
        switch (type)
        {
            case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: case 0x24: // INTN BITN FLTN MONEYN DATETIMN GUID
            case 0x28: case 0x29: case 0x2A: case 0x2B: case 0x6A: case 0x6C: // DATE TIME DATETIME2 DATETIMEOFFSET DECIMALN NUMERICN
            {
                int scale = 0;
                if (type is 0x29 or 0x2A or 0x2B) scale = m[p++];
                else if (type is 0x6A or 0x6C) { p += 2; scale = m[p++]; }
                else if (type != 0x28) p++; // max length
                int length = m[p++];
                var v = length == 0 ? null : Scalar(type, m.AsSpan(p, length), scale);
                p += length;
                return v;
            }
            case 0xA5: case 0xAD: case 0xA7: case 0xAF: case 0xE7: case 0xEF: // (VAR)BINARY, (VAR)CHAR, N(VAR)CHAR
            {
                int max = BitConverter.ToUInt16(m, p); p += 2;
                if (type is 0xA7 or 0xAF or 0xE7 or 0xEF) p += 5; // collation
                byte[]? bytes;
                if (max == 0xFFFF) // PLP: u64 total, chunks (u32 length + data), u32 0
                {
                    ulong total = BitConverter.ToUInt64(m, p); p += 8;
                    if (total == ulong.MaxValue) bytes = null;
                    else
                    {
                        var ms = new MemoryStream();
                        for (int n; (n = BitConverter.ToInt32(m, p)) != 0; p += 4 + n) ms.Write(m, p + 4, n);
                        p += 4;
                        bytes = ms.ToArray();
                    }
                }
                else
                {
                    int length = BitConverter.ToUInt16(m, p); p += 2;
                    bytes = length == 0xFFFF ? null : m.AsSpan(p, length).ToArray();
                    if (length != 0xFFFF) p += length;
                }
                if (bytes == null) return null;
                // CHAR and VARCHAR bytes are decoded as Latin-1 whatever collation the client
                // sent, whereas SQL Server uses the collation's code page.
                return type switch { 0xE7 or 0xEF => Encoding.Unicode.GetString(bytes), 0xA7 or 0xAF => Encoding.Latin1.GetString(bytes), _ => bytes };
            }
            // Types outside this list, such as XML or table-valued parameters, are refused, though
            // SQL Server accepts them.
            default: throw new NotSupportedException($"RPC parameter type 0x{type:X2} is not supported by the stand-in");
        }
    }

    static readonly DateTime Base1900 = new(1900, 1, 1);

    static object Scalar(byte type, ReadOnlySpan<byte> b, int scale)
    {
        switch (type)
        {
            case 0x32: case 0x68: return b[0] != 0;
            case 0x6D: case 0x3B: case 0x3E: return b.Length == 4 ? BitConverter.ToSingle(b) : BitConverter.ToDouble(b);
            case 0x6E: case 0x3C: case 0x7A:
                return (b.Length == 4 ? BitConverter.ToInt32(b) : ((long)BitConverter.ToInt32(b) << 32) | BitConverter.ToUInt32(b[4..])) / 10000m;
            case 0x6F: case 0x3D: case 0x3A:
                return b.Length == 4
                    ? Base1900.AddDays(BitConverter.ToUInt16(b)).AddMinutes(BitConverter.ToUInt16(b[2..]))
                    : Base1900.AddDays(BitConverter.ToInt32(b)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(b[4..]) * 10 / 3.0));
            case 0x24: return new Guid(b);
            case 0x6A: case 0x6C:
            {
                var digits = new BigInteger(b[1..], isUnsigned: true).ToString(CultureInfo.InvariantCulture).PadLeft(scale + 1, '0');
                var text = (b[0] == 0 ? "-" : "") + (scale == 0 ? digits : digits[..^scale] + "." + digits[^scale..]);
                return decimal.Parse(text, NumberStyles.Number, CultureInfo.InvariantCulture);
            }
            case 0x28: return DateTime.MinValue.AddDays(UInt(b));
            case 0x29: return TimeSpan.FromTicks(UInt(b) * Pow10(7 - scale));
            case 0x2A: return new DateTime(UInt(b[^3..]) * TimeSpan.TicksPerDay + UInt(b[..^3]) * Pow10(7 - scale));
            case 0x2B:
                var utc = new DateTime(UInt(b[^5..^2]) * TimeSpan.TicksPerDay + UInt(b[..^5]) * Pow10(7 - scale), DateTimeKind.Utc);
                return new DateTimeOffset(utc).ToOffset(TimeSpan.FromMinutes(BitConverter.ToInt16(b[^2..])));
            default: // integers
                return b.Length switch { 1 => b[0], 2 => BitConverter.ToInt16(b), 4 => BitConverter.ToInt32(b), _ => (object)BitConverter.ToInt64(b) };
        }
    }

    static long UInt(ReadOnlySpan<byte> b) { long v = 0; for (int i = b.Length - 1; i >= 0; i--) v = (v << 8) | b[i]; return v; }
    static long Pow10(int n) { long v = 1; while (n-- > 0) v *= 10; return v; }
}
