using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using CallCenter.Shared.DTOs;

namespace CallCenter.Windows.Services;

/// <summary>
/// The client's SIP flow to its server over UDP, TCP, TLS (the TCP flow in TLS) or WSS (one SIP
/// message a WebSocket message, subprotocol "sip"). Received messages are handed, one at a time
/// and in order, to the handler given at connect.
/// </summary>
internal sealed class SipTransport : IAsyncDisposable
{
    private readonly Socket _socket;
    private readonly Stream? _stream;
    private readonly WebSocket? _webSocket;
    private readonly IPEndPoint _server;
    private readonly Func<SipMessage, Task> _onMessage;
    private readonly CancellationTokenSource _stop = new();
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    /// <summary>"UDP", "TCP", "TLS" or "WSS".</summary>
    public string Name { get; }

    /// <summary>The address the server reaches this client at, for Via and Contact.</summary>
    public IPEndPoint LocalEndPoint { get; private set; }

    public IPAddress BoundAddress => ((IPEndPoint)_socket.LocalEndPoint!).Address;

    private SipTransport(string name, Socket socket, Stream? stream, WebSocket? webSocket, IPEndPoint server,
        Func<SipMessage, Task> onMessage)
    {
        Name = name;
        _socket = socket;
        _stream = stream;
        _webSocket = webSocket;
        _server = server;
        _onMessage = onMessage;
        LocalEndPoint = (IPEndPoint)socket.LocalEndPoint!;
    }

    /// <summary>
    /// Opens the flow; a transport other than UDP, TCP, TLS or WSS throws NotSupportedException
    /// naming it. TLS checks the certificate against the gateway's domain (or server), WSS against
    /// the host of its URI. Over UDP with a STUN server, the address it reports becomes the local
    /// end point.
    /// </summary>
    /// <param name="trustedCertificate">A certificate file (PEM or DER) trusted as a root besides the system's; null for none.</param>
    public static async Task<SipTransport> ConnectAsync(SipConnectionInfoDto info, string? stunServer, string? trustedCertificate,
        Func<SipMessage, Task> onMessage)
    {
        var name = info.Transport.Trim().ToUpperInvariant();
        if (name is not ("UDP" or "TCP" or "TLS" or "WSS"))
            throw new NotSupportedException($"Desteklenmeyen SIP transport: {info.Transport}");
        var validate = name is "TLS" or "WSS" ? CertificateValidator(trustedCertificate) : null;
        if (name == "WSS")
            return await ConnectWebSocketAsync(new Uri(string.IsNullOrEmpty(info.WsUri) ? $"wss://{info.Server}:8089/ws" : info.WsUri),
                validate!, onMessage);

        var server = new IPEndPoint(await ResolveAsync(info.Server), info.Port);
        Socket socket;
        Stream? stream = null;
        if (name == "UDP")
        {
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.Bind(new IPEndPoint(LocalAddressFor(server), 0));
        }
        else
        {
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            await socket.ConnectAsync(server);
            stream = new NetworkStream(socket, ownsSocket: true);
            if (name == "TLS")
            {
                var tls = new SslStream(stream, leaveInnerStreamOpen: false, validate);
                try
                {
                    await tls.AuthenticateAsClientAsync(string.IsNullOrEmpty(info.Domain) ? info.Server : info.Domain);
                }
                catch
                {
                    await tls.DisposeAsync();
                    throw;
                }
                stream = tls;
            }
        }
        var sipTransport = new SipTransport(name, socket, stream, null, server, onMessage);
        if (name == "UDP" && stunServer is not null && await StunClient.GetMappedAddressAsync(socket, stunServer) is { } mapped)
            sipTransport.LocalEndPoint = mapped;
        _ = sipTransport.ReceiveLoopAsync();
        return sipTransport;
    }

    /// <summary>The WebSocket flow; its own socket is kept so that Via, Contact and RTP know the local address.</summary>
    private static async Task<SipTransport> ConnectWebSocketAsync(Uri uri, RemoteCertificateValidationCallback validate,
        Func<SipMessage, Task> onMessage)
    {
        var server = new IPEndPoint(await ResolveAsync(uri.Host), uri.Port);
        Socket? socket = null;
        var handler = new SocketsHttpHandler
        {
            SslOptions = { RemoteCertificateValidationCallback = validate },
            ConnectCallback = async (_, cancellationToken) =>
            {
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                await socket.ConnectAsync(server, cancellationToken);
                return new NetworkStream(socket, ownsSocket: true);
            }
        };
        var webSocket = new ClientWebSocket();
        webSocket.Options.AddSubProtocol("sip");
        try
        {
            await webSocket.ConnectAsync(uri, new HttpMessageInvoker(handler), CancellationToken.None);
        }
        catch
        {
            webSocket.Dispose();
            socket?.Dispose();
            throw;
        }
        var sipTransport = new SipTransport("WSS", socket!, null, webSocket, server, onMessage);
        _ = sipTransport.ReceiveLoopAsync();
        return sipTransport;
    }

    private static async Task<IPAddress> ResolveAsync(string host) =>
        (await Dns.GetHostAddressesAsync(host)).First(a => a.AddressFamily == AddressFamily.InterNetwork);

    /// <summary>
    /// Certificates are checked as usual; one whose only fault is a root the system does not
    /// trust is taken when it chains to the trusted certificate file.
    /// </summary>
    private static RemoteCertificateValidationCallback CertificateValidator(string? trustedCertificate)
    {
        var trusted = string.IsNullOrEmpty(trustedCertificate) ? null : X509CertificateLoader.LoadCertificateFromFile(trustedCertificate);
        return (_, certificate, _, errors) =>
        {
            if (errors == SslPolicyErrors.None) return true;
            if (errors != SslPolicyErrors.RemoteCertificateChainErrors || trusted is null || certificate is null) return false;
            using var chain = new X509Chain();
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.Add(trusted);
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            return chain.Build(X509CertificateLoader.LoadCertificate(certificate.GetRawCertData()));
        };
    }

    /// <summary>The local address that routes to a remote one.</summary>
    public static IPAddress LocalAddressFor(IPEndPoint remote)
    {
        using var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        probe.Connect(remote);
        return ((IPEndPoint)probe.LocalEndPoint!).Address;
    }

    public async Task SendAsync(SipMessage message)
    {
        var data = message.ToBytes();
        await _sendLock.WaitAsync();
        try
        {
            if (_webSocket is not null) await _webSocket.SendAsync(data, WebSocketMessageType.Text, true, CancellationToken.None);
            else if (_stream is not null) await _stream.WriteAsync(data);
            else await _socket.SendToAsync(data, _server);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    private async Task ReceiveLoopAsync()
    {
        var buffer = new byte[65535];
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                SipMessage? message;
                if (_webSocket is not null || _stream is not null)
                {
                    message = _webSocket is not null
                        ? await SipMessage.ReadAsync(_webSocket, _stop.Token)
                        : await SipMessage.ReadAsync(_stream!, _stop.Token);
                    if (message is null) return;
                }
                else
                {
                    var received = await _socket.ReceiveFromAsync(buffer, new IPEndPoint(IPAddress.Any, 0), _stop.Token);
                    message = SipMessage.Parse(buffer.AsSpan(0, received.ReceivedBytes));
                    if (message is null) continue;
                }
                await _onMessage(message);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException or IOException
                                       or WebSocketException)
        {
        }
    }

    public ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _webSocket?.Dispose();
        if (_stream is not null) _stream.Dispose();
        else _socket.Dispose();
        return ValueTask.CompletedTask;
    }
}
