// Stand-in for SQL Server (not available on this machine): writes TDS response tokens
// (ENVCHANGE, ERROR, DONE*, COLMETADATA, ROW) in little-endian order.
using System.Globalization;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn;

sealed class TokenWriter(int packetPayload = 4088)
{
    static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];
    static readonly DateTime Base1900 = new(1900, 1, 1);
    readonly MemoryStream _ms = new();

    long _lastBreak;

    public byte[] ToArray() => _ms.ToArray();
    /// <summary>Message offsets where a packet must end early (PLP chunks must not straddle packets).</summary>
    public List<int> Breaks { get; } = new();
    int Room() => packetPayload - (int)((_ms.Position - _lastBreak) % packetPayload);
    void Break()
    {
        if (_ms.Position == _lastBreak) return;
        if ((_ms.Position - _lastBreak) % packetPayload != 0) Breaks.Add((int)_ms.Position);
        _lastBreak = _ms.Position;
    }
    public void Bytes(params ReadOnlySpan<byte> b) => _ms.Write(b);
    public void U16(int v) { Span<byte> b = stackalloc byte[2]; BitConverter.TryWriteBytes(b, (ushort)v); _ms.Write(b); }
    public void I32(int v) { Span<byte> b = stackalloc byte[4]; BitConverter.TryWriteBytes(b, v); _ms.Write(b); }
    public void I64(long v) { Span<byte> b = stackalloc byte[8]; BitConverter.TryWriteBytes(b, v); _ms.Write(b); }
    public void BVarChar(string s) { _ms.WriteByte((byte)s.Length); _ms.Write(Encoding.Unicode.GetBytes(s)); }
    void UsVarChar(string s) { U16(s.Length); _ms.Write(Encoding.Unicode.GetBytes(s)); }

    public void Done(byte token, ushort status, ushort command, long rows)
    {
        _ms.WriteByte(token); U16(status); U16(command); I64(rows);
    }

    public void EnvChange(byte type, string newValue, string oldValue)
    {
        _ms.WriteByte(0xE3); U16(3 + 2 * (newValue.Length + oldValue.Length));
        _ms.WriteByte(type); BVarChar(newValue); BVarChar(oldValue);
    }

    /// <summary>ENVCHANGE 8 (begin: new descriptor), 9 (commit) / 10 (rollback): old descriptor.</summary>
    public void TransactionChange(byte type, long descriptor, bool isNew)
    {
        Bytes(0xE3, 0x0B, 0x00, type);
        if (isNew) { _ms.WriteByte(8); I64(descriptor); _ms.WriteByte(0); }
        else { _ms.WriteByte(0); _ms.WriteByte(8); I64(descriptor); }
    }

    public void Error(int number, string message)
    {
        message = message.Length > 4000 ? message[..4000] : message;
        const string server = "SQLEXPRESS";
        _ms.WriteByte(0xAA);
        U16(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + 4);
        I32(number); _ms.WriteByte(1); _ms.WriteByte(16);
        UsVarChar(message); BVarChar(server); BVarChar(""); I32(1);
    }

    public void Result(ResultSet set)
    {
        var plp = new bool[set.Columns.Count];
        for (int c = 0; c < plp.Length; c++)
            plp[c] = set.Columns[c].Type == SqlType.NVarChar && set.Rows.Any(r => r[c] != null && Str(r[c]!).Length > 4000);
        _ms.WriteByte(0x81); U16(set.Columns.Count);
        for (int c = 0; c < plp.Length; c++)
        {
            var col = set.Columns[c];
            I32(0); U16(0x0009);
            switch (col.Type)
            {
                case SqlType.Int: Bytes(0x26, 4); break;
                case SqlType.BigInt: Bytes(0x26, 8); break;
                case SqlType.SmallInt: Bytes(0x26, 2); break;
                case SqlType.TinyInt: Bytes(0x26, 1); break;
                case SqlType.Bit: Bytes(0x68, 1); break;
                // Decimals always use the 17-byte value form whatever the precision, whereas SQL
                // Server sizes the value by the column's precision.
                case SqlType.Decimal: Bytes(0x6A, 0x11, col.Precision, col.Scale); break;
                case SqlType.Float: Bytes(0x6D, 8); break;
                case SqlType.NVarChar: Bytes(0xE7); U16(plp[c] ? 0xFFFF : 8000); Bytes(Collation); break;
                case SqlType.VarBinary: Bytes(0xA5, 0xFF, 0xFF); break;
                case SqlType.DateTime: Bytes(0x6F, 8); break;
                // DATETIME2 is always described with scale 7 and VARBINARY always as max, not with
                // the declared scale or length as in SQL Server.
                case SqlType.DateTime2: Bytes(0x2A, 7); break;
                case SqlType.Date: Bytes(0x28); break;
                case SqlType.UniqueIdentifier: Bytes(0x24, 16); break;
            }
            BVarChar(col.Name.Length > 128 ? col.Name[..128] : col.Name);
        }
        foreach (var row in set.Rows)
        {
            _ms.WriteByte(0xD1);
            for (int c = 0; c < plp.Length; c++) Value(set.Columns[c], plp[c], row[c] is DBNull ? null : row[c]);
        }
    }

    void Value(ResultColumn col, bool plp, object? v)
    {
        var inv = CultureInfo.InvariantCulture;
        if (v == null)
        {
            if (col.Type == SqlType.VarBinary || plp) I64(-1);
            else if (col.Type == SqlType.NVarChar) U16(0xFFFF);
            else _ms.WriteByte(0);
            return;
        }
        switch (col.Type)
        {
            case SqlType.Int: _ms.WriteByte(4); I32(Convert.ToInt32(v, inv)); break;
            case SqlType.BigInt: _ms.WriteByte(8); I64(Convert.ToInt64(v, inv)); break;
            case SqlType.SmallInt: _ms.WriteByte(2); U16(Convert.ToInt16(v, inv)); break;
            case SqlType.TinyInt: _ms.WriteByte(1); _ms.WriteByte(Convert.ToByte(v, inv)); break;
            case SqlType.Bit: Bytes(1, (byte)(v is string s ? (s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase) ? 1 : 0) : Convert.ToBoolean(v, inv) ? 1 : 0)); break;
            case SqlType.Float: _ms.WriteByte(8); I64(BitConverter.DoubleToInt64Bits(Convert.ToDouble(v, inv))); break;
            case SqlType.Decimal:
            {
                var d = Math.Round(Convert.ToDecimal(v, inv), Math.Min((int)col.Scale, 28), MidpointRounding.AwayFromZero);
                var bits = decimal.GetBits(d);
                var mag = new BigInteger(MemoryMarshalBytes(bits), isUnsigned: true) * BigInteger.Pow(10, col.Scale - ((bits[3] >> 16) & 0xFF));
                var bytes = new byte[16];
                mag.TryWriteBytes(bytes, out _, isUnsigned: true);
                _ms.WriteByte(17); _ms.WriteByte((byte)(d < 0 ? 0 : 1)); _ms.Write(bytes);
                break;
            }
            case SqlType.NVarChar:
            {
                var bytes = Encoding.Unicode.GetBytes(Str(v));
                if (!plp) { U16(bytes.Length); _ms.Write(bytes); }
                else Plp(bytes);
                break;
            }
            case SqlType.VarBinary: Plp(v as byte[] ?? (v is Guid g ? g.ToByteArray() : Encoding.UTF8.GetBytes(Str(v)))); break;
            case SqlType.DateTime:
            {
                var dt = Date(v);
                long ticks = (long)Math.Round(dt.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond);
                int days = (dt.Date - Base1900).Days;
                if (ticks >= 300L * 86400) { ticks = 0; days++; }
                _ms.WriteByte(8); I32(days); I32((int)ticks);
                break;
            }
            case SqlType.DateTime2:
            {
                var dt = Date(v);
                Span<byte> b = stackalloc byte[9]; // 5-byte time (100 ns) + 3-byte days since 0001-01-01
                BitConverter.TryWriteBytes(b, dt.TimeOfDay.Ticks);
                BitConverter.TryWriteBytes(b[5..], (int)(dt.Ticks / TimeSpan.TicksPerDay));
                _ms.WriteByte(8); _ms.Write(b[..8]);
                break;
            }
            case SqlType.Date:
            {
                Span<byte> b = stackalloc byte[4];
                BitConverter.TryWriteBytes(b, (int)(Date(v).Ticks / TimeSpan.TicksPerDay));
                _ms.WriteByte(3); _ms.Write(b[..3]);
                break;
            }
            case SqlType.UniqueIdentifier:
                _ms.WriteByte(16);
                _ms.Write((v is Guid guid ? guid : v is byte[] gb ? new Guid(gb) : Guid.Parse(Str(v))).ToByteArray());
                break;
        }
    }

    void Plp(byte[] bytes)
    {
        // SqlClient misreads PLP lengths and characters that straddle two packets: each chunk ends
        // its packet, and a packet ends early when too little room is left.
        if (Room() < 8 + 4 + 2) Break();
        I64(bytes.Length);
        for (int p = 0, n; p < bytes.Length; p += n)
        {
            if (Room() < 4 + 2) Break();
            n = Math.Min((Room() - 4) & ~1, bytes.Length - p);
            I32(n); _ms.Write(bytes, p, n);
        }
        if (Room() < 4) Break();
        I32(0);
    }

    static byte[] MemoryMarshalBytes(int[] bits)
    {
        var b = new byte[12];
        for (int i = 0; i < 3; i++) BitConverter.TryWriteBytes(b.AsSpan(i * 4), bits[i]);
        return b;
    }

    static string Str(object v) => v switch
    {
        string s => s,
        DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        byte[] b => Encoding.UTF8.GetString(b),
        _ => v.ToString() ?? "",
    };

    static DateTime Date(object v) => v switch
    {
        DateTime d => d,
        DateTimeOffset o => o.DateTime,
        DateOnly d => d.ToDateTime(TimeOnly.MinValue),
        string s => DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces),
        double d => DateTime.FromOADate(d),
        _ => Convert.ToDateTime(v, CultureInfo.InvariantCulture),
    };
}
