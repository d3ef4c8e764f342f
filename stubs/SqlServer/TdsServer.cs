// Part of the SQL Server stand-in: the TDS 7.4 connection, from PRELOGIN and TLS to LOGIN7 and
// SQL batches. Only what Microsoft.Data.SqlClient needs for the check-up is spoken.
using System.Buffers.Binary;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace Stubs.SqlServer;

/// <summary>Listens on a loopback port and serves each connection on its own.</summary>
internal sealed partial class TdsServer : IDisposable
{
    private const byte SqlBatch = 0x01, TabularResult = 0x04, Attention = 0x06, Login7 = 0x10, PreLogin = 0x12;

    private readonly TcpListener _listener;
    private readonly string _user;
    private readonly string _password;
    private readonly IReadOnlyList<StubResultSet> _sets;
    private readonly Action<string> _log;
    private readonly X509Certificate2 _certificate;

    public TdsServer(int port, string user, string password, IReadOnlyList<StubResultSet> sets, Action<string> log)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _user = user;
        _password = password;
        _sets = sets;
        _log = log;
        // A new self-signed certificate each start, so a client must choose to trust it, as it must
        // a real server's own certificate.
        using RSA key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using X509Certificate2 created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        _certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
    }

    /// <summary>The port listened on; the one asked for, or a free one for port 0.</summary>
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public void Start()
    {
        _listener.Start();
        _ = AcceptAsync();
    }

    public void Dispose()
    {
        _listener.Stop();
        _certificate.Dispose();
    }

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync();
            }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
            {
                return;
            }
            _ = Task.Run(() => ServeAsync(client));
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                NetworkStream network = client.GetStream();
                // The client's PRELOGIN options are never read, and the reply below always turns
                // encryption on. SQL Server instead answers according to the client's ENCRYPTION
                // option and its own settings.
                if ((await ReadMessageAsync(network))?.Type != PreLogin)
                {
                    return;
                }
                await WriteMessageAsync(network, TabularResult, PreLoginReply());

                // The TLS handshake travels inside PRELOGIN packets; after it, TLS runs on the bare
                // socket and carries all the TDS packets that follow.
                var wrapper = new PreLoginTlsStream(network);
                using var tls = new SslStream(wrapper);
                await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                {
                    ServerCertificate = _certificate,
                    // Under TLS 1.3 the session ticket would come after the client left the wrapped mode.
                    EnabledSslProtocols = SslProtocols.Tls12,
                });
                wrapper.Wrapped = false;

                var login = await ReadMessageAsync(tls);
                if (login?.Type != Login7)
                {
                    return;
                }
                bool loggedIn = LogIn(login.Value.Body, out byte[] reply);
                await WriteMessageAsync(tls, TabularResult, reply);
                if (!loggedIn)
                {
                    return;
                }

                while (await ReadMessageAsync(tls) is { } message)
                {
                    var tokens = new TdsTokens();
                    if (message.Type == SqlBatch)
                    {
                        RunBatch(message.Body, tokens);
                    }
                    else if (message.Type == Attention)
                    {
                        tokens.Done(TdsTokens.DoneAttention, 0, 0);
                    }
                    else
                    {
                        tokens.Error(50000, 16, $"The stand-in does not take TDS message type 0x{message.Type:X2}.");
                        tokens.Done(TdsTokens.DoneError, 0, 0);
                    }
                    await WriteMessageAsync(tls, TabularResult, tokens.ToArray());
                }
            }
            catch (Exception ex) when (ex is IOException or AuthenticationException or SocketException)
            {
                // The client went away, or refused the certificate: the connection just ends.
            }
        }
    }

    /// <summary>PRELOGIN reply: VERSION, ENCRYPTION on, INSTOPT 0 and MARS off.</summary>
    private static byte[] PreLoginReply()
    {
        byte[] version = [16, 0, 0x10, 0x00, 0, 0];
        (byte Option, byte[] Data)[] options = [(0x00, version), (0x01, [0x01]), (0x02, [0x00]), (0x04, [0x00])];
        var reply = new List<byte>();
        int offset = options.Length * 5 + 1;
        foreach (var (option, data) in options)
        {
            reply.Add(option);
            reply.AddRange([(byte)(offset >> 8), (byte)offset, (byte)(data.Length >> 8), (byte)data.Length]);
            offset += data.Length;
        }
        reply.Add(0xFF);
        foreach (var (_, data) in options)
        {
            reply.AddRange(data);
        }
        return reply.ToArray();
    }

    /// <summary>Checks LOGIN7's user and password; the reply is LOGINACK, or error 18456.</summary>
    private bool LogIn(byte[] login, out byte[] reply)
    {
        string Field(int at) => Encoding.Unicode.GetString(
            login, BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(at)), BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(at + 2)) * 2);

        string user = Field(40);
        // Each password byte was nibble-swapped and then XORed with 0xA5; undo it in reverse.
        int passwordAt = BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(44));
        byte[] password = login.AsSpan(passwordAt, BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(46)) * 2).ToArray();
        for (int i = 0; i < password.Length; i++)
        {
            int b = password[i] ^ 0xA5;
            password[i] = (byte)((b << 4) | (b >> 4));
        }
        bool readOnlyIntent = (login[26] & 0x20) != 0;
        _log($"login: user '{user}', application '{Field(48)}', read-only intent {(readOnlyIntent ? "set" : "not set")}");

        var tokens = new TdsTokens();
        // Only the user and password decide the login; the database and TDS version the client
        // asks for are not checked. The reply is just LOGINACK and DONE, while SQL Server's login
        // reply also carries ENVCHANGE tokens such as database, language and packet size.
        bool ok = user == _user && Encoding.Unicode.GetString(password) == _password;
        if (ok)
        {
            tokens.LoginAck();
            tokens.Done(TdsTokens.DoneFinal, 0, 0);
        }
        else
        {
            tokens.Error(18456, 14, $"Login failed for user '{user}'.");
            tokens.Done(TdsTokens.DoneError, 0, 0);
        }
        reply = tokens.ToArray();
        return ok;
    }

    /// <summary>Parses a SQL batch and answers the two statements the check-up sends.</summary>
    private void RunBatch(byte[] body, TdsTokens tokens)
    {
        // The batch text follows ALL_HEADERS, whose first four bytes give its whole length.
        int headers = BinaryPrimitives.ReadInt32LittleEndian(body);
        string sql = Encoding.Unicode.GetString(body, headers, body.Length - headers);

        new TSql160Parser(initialQuotedIdentifiers: true).Parse(new StringReader(sql), out IList<ParseError> errors);
        if (errors.Count > 0)
        {
            // A syntax error is answered as error 102 with the parser's own message, not with SQL
            // Server's wording.
            tokens.Error(102, 15, errors[0].Message, errors[0].Line);
            tokens.Done(TdsTokens.DoneError, 0, 0);
        }
        else if (Whitespace().Replace(sql, "").TrimEnd(';').Equals("SELECTDATEDIFF(minute,GETUTCDATE(),GETDATE())", StringComparison.OrdinalIgnoreCase))
        {
            tokens.ColumnMetadata([""], ['i']);
            tokens.Row(['i'], [(long)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMinutes]);
            tokens.Done(TdsTokens.DoneCount, TdsTokens.SelectCommand, 1);
        }
        else if (ScriptHeader().IsMatch(sql))
        {
            for (int s = 0; s < _sets.Count; s++)
            {
                StubResultSet set = _sets[s];
                char[] types = Enumerable.Range(0, set.Columns.Length).Select(set.ColumnType).ToArray();
                tokens.ColumnMetadata(set.Columns, types);
                foreach (var row in set.Rows)
                {
                    tokens.Row(types, row.Select((value, i) => TdsTokens.FromJson(value, types[i])).ToArray());
                }
                ushort more = s < _sets.Count - 1 ? TdsTokens.DoneMore : (ushort)0;
                tokens.Done((ushort)(TdsTokens.DoneCount | more), TdsTokens.SelectCommand, set.Rows.Length);
            }
        }
        else
        {
            tokens.Error(50000, 16, "The SQL Server stand-in does not run this batch.");
            tokens.Done(TdsTokens.DoneError, 0, 0);
        }
    }

    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();

    [GeneratedRegex(@"check-up v[0-9]")]
    private static partial Regex ScriptHeader();

    /// <summary>Reads one TDS message: packets up to the one whose status has the end bit (0x01).</summary>
    private static async Task<(byte Type, byte[] Body)?> ReadMessageAsync(Stream stream)
    {
        var body = new MemoryStream();
        byte[] header = new byte[8];
        while (true)
        {
            if (await stream.ReadAtLeastAsync(header, 8, throwOnEndOfStream: false) < 8)
            {
                return null;
            }
            byte[] data = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
            await stream.ReadExactlyAsync(data);
            body.Write(data);
            if ((header[1] & 0x01) != 0)
            {
                return (header[0], body.ToArray());
            }
        }
    }

    /// <summary>Writes one TDS message in packets of at most 4096 bytes.</summary>
    internal static async Task WriteMessageAsync(Stream stream, byte type, byte[] body)
    {
        // Packets are always at most 4096 bytes. The packet size a client asks for in LOGIN7 is
        // ignored, whereas SQL Server uses the size agreed at login.
        const int MaxData = 4096 - 8;
        byte packetId = 1;
        int at = 0;
        do
        {
            int length = Math.Min(MaxData, body.Length - at);
            bool last = at + length == body.Length;
            byte[] packet = new byte[length + 8];
            packet[0] = type;
            packet[1] = last ? (byte)0x01 : (byte)0x00;
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
            packet[6] = packetId++;
            body.AsSpan(at, length).CopyTo(packet.AsSpan(8));
            await stream.WriteAsync(packet);
            at += length;
        }
        while (at < body.Length);
        await stream.FlushAsync();
    }
}

/// <summary>
/// The stream under the server's TLS: while <see cref="Wrapped"/>, the handshake is read out of
/// and written into PRELOGIN packets; afterwards it passes bytes through.
/// </summary>
internal sealed class PreLoginTlsStream(Stream inner) : Stream
{
    private int _remaining;

    public bool Wrapped { get; set; } = true;

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
    {
        if (!Wrapped)
        {
            return await inner.ReadAsync(buffer, ct);
        }
        if (_remaining == 0)
        {
            byte[] header = new byte[8];
            await inner.ReadExactlyAsync(header, ct);
            _remaining = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8;
        }
        int read = await inner.ReadAsync(buffer[..Math.Min(buffer.Length, _remaining)], ct);
        _remaining -= read;
        return read;
    }

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default)
    {
        if (Wrapped)
        {
            await TdsServer.WriteMessageAsync(inner, 0x12, buffer.ToArray());
        }
        else
        {
            await inner.WriteAsync(buffer, ct);
        }
    }

    public override int Read(byte[] buffer, int offset, int count) =>
        ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

    public override void Write(byte[] buffer, int offset, int count) =>
        WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
        ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
        WriteAsync(buffer.AsMemory(offset, count), ct).AsTask();

    public override void Flush() => inner.Flush();

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}
