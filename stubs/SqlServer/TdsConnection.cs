// Stand-in for SQL Server (not available on this machine): TDS transport of one client connection:
// PRELOGIN, TLS 1.2 inside PRELOGIN packets, LOGIN7 answered directly (SSPI token accepted as is),
// then TDS packets, or MARS (SMP) frames carrying TDS packets. Requests go to TdsHandler.
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace SqlServerStandIn;

sealed class TdsConnection(TcpClient client, IBatchEngine engine, string dbFile)
{
    static readonly Lazy<X509Certificate2> Cert = new(CreateCertificate);
    Stream _io = null!;
    int _packetSize = 4096;
    byte _packetId;
    readonly MemoryStream _out = new();
    TdsHandler? _handler;

    public void Run()
    {
        try { using (client) RunCore(); }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException or AuthenticationException) { if (Environment.GetEnvironmentVariable("TDS_TRACE") != null) Console.Error.WriteLine(ex); }
        catch (Exception ex) { Console.Error.WriteLine($"connection error: {ex}"); }
        finally { _handler?.Dispose(); }
    }

    void RunCore()
    {
        var net = client.GetStream();
        var (type, _, prelogin) = ReadMessage(net);
        if (type != 0x12) return;
        bool mars = PreloginOption(prelogin, 0x04) == 1;
        _io = net;
        // The answer always announces encryption on, whatever the client's PRELOGIN asked for, and
        // the whole connection is then encrypted; SQL Server's answer depends on the client's
        // option and its own configuration.
        SendMessage(PreloginAnswer(mars), [], WritePlain);

        var wrapper = new PreloginTlsStream(net);
        var ssl = new SslStream(wrapper, false);
        // Only TLS 1.2 is offered, with a self-signed localhost certificate made once per process;
        // SQL Server can negotiate other TLS versions.
        ssl.AuthenticateAsServer(new SslServerAuthenticationOptions
        {
            ServerCertificate = Cert.Value, EnabledSslProtocols = SslProtocols.Tls12, ClientCertificateRequired = false,
        });
        wrapper.Handshaking = false;
        _io = ssl;

        (type, _, var login) = ReadMessage(ssl);
        if (type != 0x10) return;
        _handler = new TdsHandler(engine, engine.Open(dbFile));
        int requested = BitConverter.ToInt32(login, 8);
        var answer = TdsHandler.LoginAnswer(LoginString(login, 68), requested >= 512 ? requested : _packetSize);
        SendMessage(answer.ToArray(), [], WritePlain);
        if (requested >= 512) _packetSize = Math.Min(requested, 32767);
        _handler.PacketSize = _packetSize;

        if (!mars)
            while (true)
            {
                var (t, status, msg) = ReadMessage(_io);
                // Requests are handled strictly in turn, so an attention packet is read only after
                // the previous reply has gone out, unlike SQL Server, which notices it during
                // execution.
                var w = _handler.Handle(t, status, msg);
                SendMessage(w.ToArray(), w.Breaks, WritePlain);
            }
        RunSmp();
    }

    // ---- MARS: SMP header 53 | flags | sid u16 | length u32 | seqnum u32 | window u32 (little-endian)
    sealed class SmpSession { public uint ClientSeq, ServerSeq; public MemoryStream Buffer = new(); public byte FirstStatus; public byte Type; }

    void RunSmp()
    {
        var sessions = new Dictionary<ushort, SmpSession>();
        var header = new byte[16];
        while (true)
        {
            _io.ReadExactly(header);
            if (header[0] != 0x53) throw new IOException("bad SMP header");
            byte flags = header[1];
            ushort sid = BitConverter.ToUInt16(header, 2);
            var data = new byte[BitConverter.ToInt32(header, 4) - 16];
            _io.ReadExactly(data);
            uint seq = BitConverter.ToUInt32(header, 8);
            if (flags == 0x01) { sessions[sid] = new SmpSession(); continue; }
            if (flags == 0x04) { sessions.Remove(sid); continue; }
            // The window field of incoming frames is never read and ACKs are dropped, so replies
            // are sent without the flow-control wait that SMP asks of a sender.
            if (flags != 0x08 || !sessions.TryGetValue(sid, out var s)) continue; // ACK: nothing to do
            s.ClientSeq = seq;
            if (s.Buffer.Length == 0) { s.Type = data[0]; s.FirstStatus = data[1]; }
            s.Buffer.Write(data, 8, data.Length - 8);
            if ((data[1] & 0x01) == 0) { WriteSmp(0x02, sid, s, ReadOnlySpan<byte>.Empty); FlushOut(); continue; }
            var msg = s.Buffer.ToArray();
            s.Buffer.SetLength(0);
            var w = _handler!.Handle(s.Type, s.FirstStatus, msg);
            SendMessage(w.ToArray(), w.Breaks, packet => WriteSmp(0x08, sid, s, packet));
        }
    }

    void WriteSmp(byte flags, ushort sid, SmpSession s, ReadOnlySpan<byte> payload)
    {
        var frame = new byte[16 + payload.Length];
        frame[0] = 0x53; frame[1] = flags;
        BitConverter.TryWriteBytes(frame.AsSpan(2), sid);
        BitConverter.TryWriteBytes(frame.AsSpan(4), frame.Length);
        BitConverter.TryWriteBytes(frame.AsSpan(8), flags == 0x08 ? ++s.ServerSeq : s.ServerSeq);
        BitConverter.TryWriteBytes(frame.AsSpan(12), s.ClientSeq + 4);
        payload.CopyTo(frame.AsSpan(16));
        _out.Write(frame);
    }

    // ---- TDS packets: type | status (EOM 01) | length u16 BE | spid u16 | packet id | window
    void WritePlain(byte[] packet) => _out.Write(packet);

    void FlushOut()
    {
        _io.Write(_out.GetBuffer(), 0, (int)_out.Length);
        _io.Flush();
        _out.SetLength(0);
    }

    /// <summary>Sends a response (type 0x04) in packets of at most the packet size, ending packets early at breaks.</summary>
    void SendMessage(byte[] body, List<int> breaks, Action<byte[]> write)
    {
        int max = _packetSize - 8, pos = 0, next = 0;
        do
        {
            while (next < breaks.Count && breaks[next] <= pos) next++;
            int n = Math.Min(Math.Min(max, body.Length - pos), (next < breaks.Count ? breaks[next] : int.MaxValue) - pos);
            var packet = new byte[n + 8];
            packet[0] = 0x04;
            packet[1] = (byte)(pos + n == body.Length ? 0x01 : 0x00);
            packet[2] = (byte)(packet.Length >> 8); packet[3] = (byte)packet.Length;
            packet[5] = 0x34;
            packet[6] = ++_packetId;
            Buffer.BlockCopy(body, pos, packet, 8, n);
            write(packet);
            pos += n;
        } while (pos < body.Length);
        FlushOut();
    }

    static (byte Type, byte Status, byte[] Data) ReadMessage(Stream s)
    {
        var ms = new MemoryStream();
        var h = new byte[8];
        byte type = 0, status = 0;
        for (bool first = true; ; first = false)
        {
            s.ReadExactly(h);
            if (first) { type = h[0]; status = h[1]; }
            var buf = new byte[((h[2] << 8) | h[3]) - 8];
            s.ReadExactly(buf);
            ms.Write(buf);
            if ((h[1] & 0x01) != 0) return (type, status, ms.ToArray());
        }
    }

    // ---- PRELOGIN: option table (token, offset u16 BE, length u16 BE) ended by FF, then data
    static int PreloginOption(byte[] p, byte token)
    {
        for (int i = 0; i + 4 < p.Length && p[i] != 0xFF; i += 5)
            if (p[i] == token && ((p[i + 3] << 8) | p[i + 4]) > 0) return p[(p[i + 1] << 8) | p[i + 2]];
        return -1;
    }

    static byte[] PreloginAnswer(bool mars) =>
    [
        0x00, 0, 21, 0, 6,  0x01, 0, 27, 0, 1,  0x02, 0, 28, 0, 1,  0x04, 0, 29, 0, 1,  0xFF,
        16, 0, 0x07, 0xD0, 0, 0,  /*ENCRYPTION ON*/ 1,  /*INSTOPT ok*/ 0,  (byte)(mars ? 1 : 0),
    ];

    static string LoginString(byte[] login, int at)
    {
        int offset = BitConverter.ToUInt16(login, at), chars = BitConverter.ToUInt16(login, at + 2);
        return Encoding.Unicode.GetString(login, offset, chars * 2);
    }

    static X509Certificate2 CreateCertificate()
    {
        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
    }
}

/// <summary>During the TLS handshake, TLS data travels inside PRELOGIN (0x12) packets; afterwards raw.</summary>
sealed class PreloginTlsStream(Stream inner) : Stream
{
    public bool Handshaking = true;
    int _left;

    public override int Read(byte[] buffer, int offset, int count)
    {
        if (!Handshaking) return inner.Read(buffer, offset, count);
        if (count == 0) return 0; // SslStream's zero-byte read
        if (_left == 0)
        {
            var h = new byte[8];
            inner.ReadExactly(h);
            _left = ((h[2] << 8) | h[3]) - 8;
        }
        int n = inner.Read(buffer, offset, Math.Min(count, _left));
        if (n == 0) throw new EndOfStreamException();
        _left -= n;
        return n;
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        if (!Handshaking) { inner.Write(buffer, offset, count); return; }
        var packet = new byte[count + 8];
        packet[0] = 0x12; packet[1] = 0x01;
        packet[2] = (byte)(packet.Length >> 8); packet[3] = (byte)packet.Length;
        Buffer.BlockCopy(buffer, offset, packet, 8, count);
        inner.Write(packet);
    }

    public override void Flush() => inner.Flush();
    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}
