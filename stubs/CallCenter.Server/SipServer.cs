// Stand-in back end: the SIP server (gateway) stand-in on loopback UDP and TCP, TLS on its own
// port and WSS (SIP over WebSocket at wss://host:port/ws), the last two with a self-signed
// certificate made at start and written to the data folder as sip-tls.crt. A registrar with
// digest authentication against the seeded lines; it answers the agents' calls with the first
// offered codec it knows and an SRTP offer with the same key (or refuses the numbers the seed
// marks), echoes their RTP, keeps INFO digits, takes hold re-INVITEs, CANCEL,
// BYE and REFER (refusing a transfer to a number the seed refuses), sends message-summary
// NOTIFYs, and rings agents' lines for the control routes.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using CallCenter.Windows.Services;

namespace CallCenter.Server;

public sealed class SipServer : IHostedService
{
    private static readonly string[] SupportedCodecs = ["PCMU", "PCMA", "G722"];

    private readonly StubState _state;
    private readonly ILogger<SipServer> _logger;
    private readonly int _configuredPort;
    private readonly int _configuredTlsPort;
    private readonly int _configuredWssPort;
    private readonly string _certificatePath;
    private readonly int _ringMs;
    private readonly HashSet<string> _nonces = new();
    private readonly CancellationTokenSource _stop = new();
    private Socket _udp = null!;
    private TcpListener _tcp = null!;
    private TcpListener _tls = null!;
    private TcpListener _wss = null!;
    private X509Certificate2 _certificate = null!;

    public SipServer(StubState state, IConfiguration configuration, IWebHostEnvironment environment, ILogger<SipServer> logger)
    {
        _state = state;
        _logger = logger;
        Host = configuration["Sip:Host"] ?? "127.0.0.1";
        _configuredPort = configuration.GetValue("Sip:Port", 5070);
        _configuredTlsPort = configuration.GetValue("Sip:TlsPort", 5071);
        _configuredWssPort = configuration.GetValue("Sip:WssPort", 8089);
        _certificatePath = Path.Combine(StubState.DataFolder(configuration, environment), "sip-tls.crt");
        _ringMs = configuration.GetValue("Sip:RingMs", 300);
    }

    public string Host { get; }

    /// <summary>The port both transports listen on (the real one when Sip:Port is 0).</summary>
    public int Port { get; private set; }

    public int TlsPort { get; private set; }

    /// <summary>Where SIP over WebSocket is served.</summary>
    public string WsUri => $"wss://{Host}:{((IPEndPoint)_wss.LocalEndpoint).Port}/ws";

    private string ServerContact => $"<sip:{Host}:{Port}>";

    public Task StartAsync(CancellationToken cancellationToken)
    {
        var address = IPAddress.Parse(Host);
        // With port 0 the UDP port is free but may be taken for TCP: then both try another.
        for (var attempt = 1; ; attempt++)
        {
            _udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            _udp.Bind(new IPEndPoint(address, _configuredPort));
            Port = ((IPEndPoint)_udp.LocalEndPoint!).Port;
            _tcp = new TcpListener(address, Port);
            try { _tcp.Start(); break; }
            catch (SocketException) when (_configuredPort == 0 && attempt < 10) { _udp.Dispose(); }
        }
        _certificate = CreateCertificate();
        _tls = new TcpListener(address, _configuredTlsPort);
        _tls.Start();
        TlsPort = ((IPEndPoint)_tls.LocalEndpoint).Port;
        _wss = new TcpListener(address, _configuredWssPort);
        _wss.Start();
        _ = UdpLoopAsync();
        _ = AcceptLoopAsync(_tcp, client => StreamReadLoopAsync(client, "TCP"));
        _ = AcceptLoopAsync(_tls, client => StreamReadLoopAsync(client, "TLS"));
        _ = AcceptLoopAsync(_wss, WebSocketReadLoopAsync);
        _logger.LogInformation("SIP stand-in on {Host}:{Port} (UDP, TCP), TLS port {TlsPort}, {WsUri}; certificate {Path}",
            Host, Port, TlsPort, WsUri, _certificatePath);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _stop.Cancel();
        _udp.Dispose();
        _tcp.Stop();
        _tls.Stop();
        _wss.Stop();
        lock (_state.Lock)
            foreach (var call in _state.SipCalls) call.Rtp?.Dispose();
        return Task.CompletedTask;
    }

    private async Task UdpLoopAsync()
    {
        var buffer = new byte[65535];
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                var received = await _udp.ReceiveFromAsync(buffer, new IPEndPoint(IPAddress.Any, 0), _stop.Token);
                var message = SipMessage.Parse(buffer.AsSpan(0, received.ReceivedBytes));
                if (message is not null) await HandleAsync(message, new SipServerFlow(_udp, (IPEndPoint)received.RemoteEndPoint));
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// A self-signed certificate for this server's address and localhost, its public part written
    /// to the data folder for the app's Sip:TrustedCertificate setting.
    /// </summary>
    private X509Certificate2 CreateCertificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest($"CN={Host}", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Parse(Host));
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        Directory.CreateDirectory(Path.GetDirectoryName(_certificatePath)!);
        File.WriteAllText(_certificatePath, created.ExportCertificatePem());
        return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pkcs12), null);
    }

    private async Task AcceptLoopAsync(TcpListener listener, Func<TcpClient, Task> serve)
    {
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                var client = await listener.AcceptTcpClientAsync(_stop.Token);
                _ = serve(client);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException)
        {
        }
    }

    /// <summary>A TCP connection, or over TLS once this server's certificate is presented.</summary>
    private async Task StreamReadLoopAsync(TcpClient client, string transport)
    {
        using var _ = client;
        Stream stream = client.GetStream();
        try
        {
            if (transport == "TLS")
            {
                var tls = new SslStream(stream);
                await tls.AuthenticateAsServerAsync(_certificate);
                stream = tls;
            }
            var flow = new SipServerFlow(stream, (IPEndPoint)client.Client.RemoteEndPoint!, transport);
            while (await SipMessage.ReadAsync(stream, _stop.Token) is { } message)
                await HandleAsync(message, flow);
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException or ObjectDisposedException
                                       or System.Security.Authentication.AuthenticationException)
        {
        }
    }

    /// <summary>
    /// SIP over WebSocket: TLS, then the HTTP upgrade of GET /ws (RFC 6455, subprotocol "sip"),
    /// then one SIP message a WebSocket message; any other request gets 404.
    /// </summary>
    private async Task WebSocketReadLoopAsync(TcpClient client)
    {
        using var _ = client;
        try
        {
            var tls = new SslStream(client.GetStream());
            await tls.AuthenticateAsServerAsync(_certificate);
            var head = new List<byte>();
            var one = new byte[1];
            while (!(head.Count >= 4 && head[^4] == '\r' && head[^3] == '\n' && head[^2] == '\r' && head[^1] == '\n'))
            {
                if (await tls.ReadAsync(one, _stop.Token) == 0) return;
                head.Add(one[0]);
            }
            var lines = Encoding.ASCII.GetString(head.ToArray()).Split("\r\n");
            var key = lines.Select(l => l.Split(':', 2))
                .FirstOrDefault(h => h.Length == 2 && h[0].Trim().Equals("Sec-WebSocket-Key", StringComparison.OrdinalIgnoreCase))?[1].Trim();
            if (!lines[0].StartsWith("GET /ws ", StringComparison.Ordinal) || key is null)
            {
                await tls.WriteAsync("HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\n\r\n"u8.ToArray());
                return;
            }
            var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            await tls.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
                $"Sec-WebSocket-Accept: {accept}\r\nSec-WebSocket-Protocol: sip\r\n\r\n"));

            using var webSocket = WebSocket.CreateFromStream(tls, new WebSocketCreationOptions { IsServer = true, SubProtocol = "sip" });
            var flow = new SipServerFlow(webSocket, (IPEndPoint)client.Client.RemoteEndPoint!);
            while (await SipMessage.ReadAsync(webSocket, _stop.Token) is { } message)
                await HandleAsync(message, flow);
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException or ObjectDisposedException or WebSocketException
                                       or System.Security.Authentication.AuthenticationException)
        {
        }
    }

    /// <summary>One message; a fault in it is logged so that the server goes on.</summary>
    private async Task HandleAsync(SipMessage message, SipServerFlow flow)
    {
        try
        {
            if (!message.IsRequest)
            {
                await OnResponseAsync(message, flow);
                return;
            }
            var call = FindCall(message.CallId);
            switch (message.Method)
            {
                case "REGISTER":
                    await OnRegisterAsync(message, flow);
                    break;
                case "INVITE" when call is null:
                    await OnInviteAsync(message, flow);
                    break;
                case "INVITE" when message.CSeq > call.Invite.CSeq || call.Direction == "Inbound":
                    await OnReinviteAsync(call, message, flow);
                    break;
                case "INVITE" or "ACK":
                    break;
                case "CANCEL":
                    await OnCancelAsync(call, message, flow);
                    break;
                case "BYE" when call is not null:
                    await flow.SendAsync(message.CreateResponse(200, "OK"));
                    EndCall(call, "Ended");
                    break;
                case "INFO" when call is not null:
                    var signal = message.Body.Split('\n').Select(l => l.Trim())
                        .FirstOrDefault(l => l.StartsWith("Signal=", StringComparison.OrdinalIgnoreCase));
                    if (signal is not null) lock (_state.Lock) call.Digits += signal[7..].Trim();
                    await flow.SendAsync(message.CreateResponse(200, "OK"));
                    break;
                case "REFER" when call is not null:
                    await OnReferAsync(call, message, flow);
                    break;
                case "OPTIONS" or "NOTIFY":
                    await flow.SendAsync(message.CreateResponse(200, "OK"));
                    break;
                case "BYE" or "INFO" or "REFER":
                    await flow.SendAsync(message.CreateResponse(481, "Call/Transaction Does Not Exist"));
                    break;
                default:
                    await flow.SendAsync(message.CreateResponse(501, "Not Implemented"));
                    break;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "SIP stand-in could not handle {StartLine}", message.IsRequest ? message.Method : message.Status);
        }
    }

    /// <summary>
    /// Digest-checks a request against the line its From (or To, for REGISTER) names: unknown
    /// user 404, no or stale credentials a challenge, a wrong digest 403. Null once answered.
    /// </summary>
    private async Task<StubSipLine?> AuthenticateAsync(SipMessage request, SipServerFlow flow, bool proxy)
    {
        var user = SipMessage.UserOf(SipMessage.UriOf(request[request.Method == "REGISTER" ? "To" : "From"]));
        StubSipLine? line;
        string realm;
        lock (_state.Lock)
        {
            line = _state.SipLines.FirstOrDefault(l => l.Username == user && l.IsActive);
            var account = _state.SipAccounts.FirstOrDefault(a => a.Id == line?.SipAccountId);
            realm = account?.Domain ?? Host;
        }
        if (line is null)
        {
            await flow.SendAsync(request.CreateResponse(404, "Not Found"));
            return null;
        }

        var credentials = request[proxy ? "Proxy-Authorization" : "Authorization"];
        var nonce = credentials is null ? null : SipDigest.ParseParameters(credentials).GetValueOrDefault("nonce");
        bool knownNonce;
        lock (_nonces) knownNonce = nonce is not null && _nonces.Contains(nonce);
        if (!knownNonce)
        {
            var fresh = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            lock (_nonces) _nonces.Add(fresh);
            var challenge = request.CreateResponse(proxy ? 407 : 401, proxy ? "Proxy Authentication Required" : "Unauthorized");
            challenge[proxy ? "Proxy-Authenticate" : "WWW-Authenticate"] = $"Digest realm=\"{realm}\", nonce=\"{fresh}\", qop=\"auth\", algorithm=MD5";
            await flow.SendAsync(challenge);
            return null;
        }
        if (!SipDigest.Verify(credentials!, line.Password, request.Method!))
        {
            await flow.SendAsync(request.CreateResponse(403, "Forbidden"));
            return null;
        }
        return line;
    }

    private async Task OnRegisterAsync(SipMessage request, SipServerFlow flow)
    {
        var line = await AuthenticateAsync(request, flow, proxy: false);
        if (line is null) return;
        var contact = request["Contact"];
        var expires = int.TryParse(SipMessage.Param(contact, "expires") ?? request["Expires"], out var e) ? e : 3600;
        lock (_state.Lock)
        {
            _state.SipRegistrations.RemoveAll(r => r.LineId == line.Id);
            if (expires > 0 && contact is not null)
                _state.SipRegistrations.Add(new StubSipRegistration
                {
                    LineId = line.Id,
                    Contact = SipMessage.UriOf(contact),
                    Transport = flow.Transport,
                    ExpiresAt = DateTime.UtcNow.AddSeconds(expires),
                    Flow = flow
                });
        }
        var ok = request.CreateResponse(200, "OK");
        if (expires > 0 && contact is not null) ok["Contact"] = $"<{SipMessage.UriOf(contact)}>;expires={expires}";
        ok["Expires"] = expires.ToString();
        await flow.SendAsync(ok);
        if (expires > 0) await NotifyVoicemailAsync(line.Id);
    }

    /// <summary>
    /// An agent's call: authenticated with 407, refused with the seeded code for a marked number
    /// (and channel), 488 without a common codec; otherwise it rings and is answered with SDP.
    /// </summary>
    private async Task OnInviteAsync(SipMessage invite, SipServerFlow flow)
    {
        var line = await AuthenticateAsync(invite, flow, proxy: true);
        if (line is null) return;
        await flow.SendAsync(invite.CreateResponse(100, "Trying"));

        var number = SipMessage.UserOf(invite.RequestUri!);
        StubSipNumber? rule;
        lock (_state.Lock)
        {
            var account = _state.SipAccounts.First(a => a.Id == line.SipAccountId);
            if (account.UseChannelRoutingPrefix && !string.IsNullOrEmpty(account.OutboundDialPrefix)
                && number.StartsWith(account.OutboundDialPrefix, StringComparison.Ordinal))
                number = number[account.OutboundDialPrefix.Length..];
            rule = _state.SipNumbers.FirstOrDefault(n => n.Number == number);
        }

        var call = new StubSipCall
        {
            CallId = invite.CallId, LineId = line.Id, Direction = "Outbound", Number = number, Flow = flow, Invite = invite,
            LocalHeader = invite["To"]!, RemoteHeader = invite["From"]!, RemoteTarget = SipMessage.UriOf(invite["Contact"])
        };
        call.LocalHeader += ";tag=" + call.LocalTag;
        AddCall(call);

        if (RefusalOf(rule, line) is { } code)
        {
            await RefuseAsync(call, code, ReasonOf(code));
            return;
        }
        var offer = SdpMessage.Parse(invite.Body);
        var format = offer.Formats.FirstOrDefault(f => SupportedCodecs.Contains(f.Name, StringComparer.OrdinalIgnoreCase));
        if (format.Name is null)
        {
            await RefuseAsync(call, 488, "Not Acceptable Here");
            return;
        }

        OpenEcho(call, format.Name);
        call.CryptoKey = offer.Crypto;
        call.Srtp = offer.Crypto is not null;
        await flow.SendAsync(Response(call, invite, 180, "Ringing"));
        _ = Task.Run(async () =>
        {
            // The 200 OK is sent after a fixed wait: the seeded number's RingMs, or else
            // Sip:RingMs (300 ms by default). Nobody is called, unlike a real gateway, which
            // answers only once the dialed party picks up. A CANCEL or refusal that changes State
            // away from "Ringing" before the wait ends stops the answer.
            await Task.Delay(rule?.RingMs ?? _ringMs);
            lock (_state.Lock)
            {
                if (call.State != "Ringing") return;
                call.State = "Answered";
            }
            var ok = Response(call, invite, 200, "OK");
            ok["Content-Type"] = "application/sdp";
            ok.Body = Sdp(call, format, SdpMessage.AnswerDirection(offer.Direction)).ToString();
            await flow.SendAsync(ok);
        });
    }

    /// <summary>The code the seed refuses a number with on the line's channel; null when it goes through.</summary>
    private static int? RefusalOf(StubSipNumber? rule, StubSipLine line) =>
        rule?.ResponseCode is { } code && (rule.Channels is null || rule.Channels.Contains(line.ChannelNumber)) ? code : null;

    private static string ReasonOf(int code) => code == 486 ? "Busy Here" : code == 503 ? "Service Unavailable" : "Declined";

    private async Task RefuseAsync(StubSipCall call, int code, string reason)
    {
        lock (_state.Lock)
        {
            call.State = "Refused";
            call.ResponseCode = code;
        }
        await call.Flow.SendAsync(Response(call, call.Invite, code, reason));
    }

    /// <summary>Hold and resume: the direction is answered, and a sendonly offer marks the call held.</summary>
    private async Task OnReinviteAsync(StubSipCall call, SipMessage reinvite, SipServerFlow flow)
    {
        var offer = SdpMessage.Parse(reinvite.Body);
        lock (_state.Lock) call.HeldByAgent = offer.Direction is "sendonly" or "inactive";
        var ok = Response(call, reinvite, 200, "OK");
        ok["Content-Type"] = "application/sdp";
        ok.Body = Sdp(call, offer.Formats.First(), SdpMessage.AnswerDirection(offer.Direction)).ToString();
        await flow.SendAsync(ok);
    }

    private async Task OnCancelAsync(StubSipCall? call, SipMessage cancel, SipServerFlow flow)
    {
        bool ringing;
        lock (_state.Lock) ringing = call?.State == "Ringing";
        if (!ringing)
        {
            await flow.SendAsync(cancel.CreateResponse(481, "Call/Transaction Does Not Exist"));
            return;
        }
        await flow.SendAsync(cancel.CreateResponse(200, "OK"));
        await flow.SendAsync(Response(call!, call!.Invite, 487, "Request Terminated"));
        EndCall(call, "Cancelled");
    }

    /// <summary>
    /// REFER: 202 and a NOTIFY of how the transfer went. A target the seed refuses gets its code in
    /// the NOTIFY and the call stays with the agent; any other takes the call, and the agent a BYE.
    /// </summary>
    private async Task OnReferAsync(StubSipCall call, SipMessage refer, SipServerFlow flow)
    {
        var target = SipMessage.UserOf(SipMessage.UriOf(refer["Refer-To"]));
        int? refusal;
        lock (_state.Lock)
            refusal = RefusalOf(_state.SipNumbers.FirstOrDefault(n => n.Number == target), _state.SipLines.First(l => l.Id == call.LineId));
        await flow.SendAsync(Response(call, refer, 202, "Accepted"));
        var notify = CreateRequest(call, "NOTIFY");
        notify["Event"] = "refer";
        notify["Subscription-State"] = "terminated;reason=noresource";
        notify["Content-Type"] = "message/sipfrag;version=2.0";
        notify.Body = refusal is { } code ? $"SIP/2.0 {code} {ReasonOf(code)}\r\n" : "SIP/2.0 200 OK\r\n";
        await flow.SendAsync(notify);
        if (refusal is not null) return;
        await flow.SendAsync(CreateRequest(call, "BYE"));
        // Only the target's number is recorded. No call is placed to it, so the 200 in the NOTIFY
        // above reports nothing more than that the seed does not refuse the number. A real
        // transferee would first send a request to the Refer-To target and report how that request
        // went.
        lock (_state.Lock) call.TransferTarget = target;
        EndCall(call, "Transferred");
    }

    /// <summary>Answers to the requests this server sent: the INVITEs that ring agents.</summary>
    private async Task OnResponseAsync(SipMessage response, SipServerFlow flow)
    {
        var call = FindCall(response.CallId);
        if (call is null || response.CSeqMethod != "INVITE" || response.StatusCode < 200) return;
        lock (_state.Lock) call.RemoteHeader = response["To"]!;
        if (response.StatusCode >= 300)
        {
            await flow.SendAsync(call.Invite.CreateErrorAck(response));
            lock (_state.Lock)
            {
                if (call.State == "Ringing")
                {
                    call.State = "Refused";
                    call.ResponseCode = response.StatusCode;
                }
            }
            EndCall(call, call.State);
            return;
        }

        lock (_state.Lock)
        {
            call.RemoteTarget = SipMessage.UriOf(response["Contact"]);
            call.State = "Answered";
        }
        var answer = SdpMessage.Parse(response.Body);
        lock (_state.Lock) call.Codec = answer.Formats.FirstOrDefault().Name;
        var ack2xx = CreateRequest(call, "ACK");
        ack2xx["CSeq"] = $"{call.Invite.CSeq} ACK";
        await flow.SendAsync(ack2xx);
    }

    /// <summary>
    /// Rings the registered line the user holds, or else was last given, from a number (an INVITE
    /// to its contact); null when that line has no registration.
    /// </summary>
    public async Task<StubSipCall?> RingUserAsync(int userId, string fromNumber)
    {
        StubSipRegistration? registration;
        StubSipLine? line;
        string domain;
        lock (_state.Lock)
        {
            line = _state.SipLines.FirstOrDefault(l => l.AssignedUserId == userId)
                ?? _state.SipLines.FirstOrDefault(l => _state.SipLastLineOfUser.GetValueOrDefault(userId) == l.Id);
            registration = _state.SipRegistrations.FirstOrDefault(r => r.LineId == line?.Id && r.ExpiresAt > DateTime.UtcNow);
            domain = _state.SipAccounts.FirstOrDefault(a => a.Id == line?.SipAccountId)?.Domain ?? Host;
        }
        if (line is null || registration is null) return null;

        var call = new StubSipCall
        {
            CallId = SipMessage.NewTag() + "@stub", LineId = line.Id, Direction = "Inbound", Number = fromNumber,
            Flow = registration.Flow, RemoteHeader = $"<sip:{line.Username}@{domain}>", RemoteTarget = registration.Contact
        };
        call.LocalHeader = $"\"{fromNumber}\" <sip:{fromNumber}@{domain}>;tag={call.LocalTag}";
        OpenEcho(call, null);
        var offer = new SdpMessage { Address = Host, Port = ((IPEndPoint)call.Rtp!.LocalEndPoint!).Port };
        foreach (var (name, payloadType) in SupportedCodecs.Zip(new[] { 0, 8, 9 }))
            offer.Formats.Add((payloadType, name, 8000));
        var invite = call.Invite = CreateRequest(call, "INVITE");
        invite["Content-Type"] = "application/sdp";
        invite.Body = offer.ToString();
        AddCall(call);
        await registration.Flow.SendAsync(invite);
        return call;
    }

    /// <summary>Sends digits as INFO from the far end of an answered call.</summary>
    public async Task<bool> SendDtmfAsync(StubSipCall call, string digits)
    {
        lock (_state.Lock)
            if (call.State != "Answered") return false;
        foreach (var digit in digits)
        {
            var info = CreateRequest(call, "INFO");
            info["Content-Type"] = "application/dtmf-relay";
            info.Body = $"Signal={digit}\r\nDuration=160\r\n";
            await call.Flow.SendAsync(info);
        }
        return true;
    }

    /// <summary>The far end hangs up: CANCEL while an inbound call rings, BYE once answered.</summary>
    public async Task<bool> HangUpAsync(StubSipCall call)
    {
        string state;
        lock (_state.Lock) state = call.State;
        if (state == "Answered")
        {
            await call.Flow.SendAsync(CreateRequest(call, "BYE"));
            EndCall(call, "Ended");
            return true;
        }
        if (state != "Ringing" || call.Direction != "Inbound") return false;
        lock (_state.Lock) call.State = "Cancelled";
        await call.Flow.SendAsync(call.Invite.CreateCancel());
        return true;
    }

    /// <summary>A message-summary NOTIFY with the line's voicemail count to its registered client.</summary>
    public async Task NotifyVoicemailAsync(int lineId)
    {
        StubSipRegistration? registration;
        StubSipLine line;
        string domain;
        lock (_state.Lock)
        {
            registration = _state.SipRegistrations.FirstOrDefault(r => r.LineId == lineId);
            line = _state.SipLines.First(l => l.Id == lineId);
            domain = _state.SipAccounts.FirstOrDefault(a => a.Id == line.SipAccountId)?.Domain ?? Host;
        }
        if (registration is null) return;
        var notify = SipMessage.Request("NOTIFY", registration.Contact);
        notify["Via"] = $"SIP/2.0/{registration.Transport} {Host}:{Port};branch={SipMessage.NewBranch()}";
        notify["Max-Forwards"] = "70";
        notify["From"] = $"<sip:{line.Username}@{domain}>;tag={SipMessage.NewTag()}";
        notify["To"] = $"<sip:{line.Username}@{domain}>";
        notify["Call-ID"] = SipMessage.NewTag() + "@stub";
        notify["CSeq"] = "1 NOTIFY";
        notify["Event"] = "message-summary";
        notify["Subscription-State"] = "active";
        notify["Content-Type"] = "application/simple-message-summary";
        // The count is whatever the voicemail control route last set on the line, and the
        // old-message figures are always zero. No mailbox stands behind it, unlike a real gateway,
        // whose summary reflects stored messages.
        notify.Body = $"Messages-Waiting: {(line.VoicemailCount > 0 ? "yes" : "no")}\r\nVoice-Message: {line.VoicemailCount}/0 (0/0)\r\n";
        await registration.Flow.SendAsync(notify);
    }

    private StubSipCall? FindCall(string callId)
    {
        lock (_state.Lock) return _state.SipCalls.LastOrDefault(c => c.CallId == callId);
    }

    private void AddCall(StubSipCall call)
    {
        lock (_state.Lock)
        {
            call.Id = _state.NextId(_state.SipCalls, c => c.Id);
            _state.SipCalls.Add(call);
        }
    }

    private void EndCall(StubSipCall call, string state)
    {
        lock (_state.Lock) call.State = state;
        call.Rtp?.Dispose();
    }

    /// <summary>A request of this server within a call's dialog.</summary>
    private SipMessage CreateRequest(StubSipCall call, string method)
    {
        var request = SipMessage.Request(method, call.RemoteTarget);
        request["Via"] = $"SIP/2.0/{call.Flow.Transport} {Host}:{Port};branch={SipMessage.NewBranch()}";
        request["Max-Forwards"] = "70";
        request["From"] = call.LocalHeader;
        request["To"] = call.RemoteHeader;
        request["Call-ID"] = call.CallId;
        lock (_state.Lock) request["CSeq"] = $"{++call.LocalCSeq} {method}";
        request["Contact"] = ServerContact;
        return request;
    }

    /// <summary>A response within a call's dialog, with this server's tag in To.</summary>
    private SipMessage Response(StubSipCall call, SipMessage request, int code, string reason)
    {
        var response = request.CreateResponse(code, reason);
        if (SipMessage.Param(response["To"], "tag") is null) response["To"] += ";tag=" + call.LocalTag;
        response["Contact"] = ServerContact;
        return response;
    }

    private SdpMessage Sdp(StubSipCall call, (int PayloadType, string Name, int ClockRate) format, string direction)
    {
        var sdp = new SdpMessage
        {
            Address = Host, Port = ((IPEndPoint)call.Rtp!.LocalEndPoint!).Port, Direction = direction, Crypto = call.CryptoKey
        };
        sdp.Formats.Add(format);
        return sdp;
    }

    /// <summary>Opens the call's RTP port, which sends every packet back to where it came from.</summary>
    private void OpenEcho(StubSipCall call, string? codec)
    {
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        socket.Bind(new IPEndPoint(IPAddress.Parse(Host), 0));
        call.Rtp = socket;
        call.Codec = codec;
        _ = Task.Run(async () =>
        {
            var buffer = new byte[2048];
            try
            {
                // Each packet goes back to the address it came from, so the agent hears its own
                // audio with no far party. A real gateway would relay the media to the other side
                // of the call. Because the bytes are returned unchanged, SRTP packets also come
                // back under the agent's own key.
                while (true)
                {
                    var received = await socket.ReceiveFromAsync(buffer, new IPEndPoint(IPAddress.Any, 0));
                    await socket.SendToAsync(buffer.AsMemory(0, received.ReceivedBytes), received.RemoteEndPoint);
                    lock (_state.Lock) call.EchoedPackets++;
                }
            }
            catch (Exception ex) when (ex is ObjectDisposedException or SocketException)
            {
            }
        });
    }
}
