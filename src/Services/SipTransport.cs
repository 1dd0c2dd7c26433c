using System.Net;
using System.Net.Sockets;

namespace CallCenter.Windows.Services;

/// <summary>
/// The client's SIP flow to its server over UDP or TCP. Received messages are handed, one at a
/// time and in order, to the handler given at connect.
/// </summary>
internal sealed class SipTransport : IAsyncDisposable
{
    private readonly Socket _socket;
    private readonly NetworkStream? _stream;
    private readonly IPEndPoint _server;
    private readonly Func<SipMessage, Task> _onMessage;
    private readonly CancellationTokenSource _stop = new();
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    /// <summary>"UDP" or "TCP".</summary>
    public string Name { get; }

    /// <summary>The address the server reaches this client at, for Via and Contact.</summary>
    public IPEndPoint LocalEndPoint { get; private set; }

    public IPAddress BoundAddress => ((IPEndPoint)_socket.LocalEndPoint!).Address;

    private SipTransport(string name, Socket socket, IPEndPoint server, Func<SipMessage, Task> onMessage)
    {
        Name = name;
        _socket = socket;
        _server = server;
        _onMessage = onMessage;
        LocalEndPoint = (IPEndPoint)socket.LocalEndPoint!;
        if (name == "TCP") _stream = new NetworkStream(socket, ownsSocket: true);
    }

    /// <summary>
    /// Opens the flow; a transport other than UDP or TCP throws NotSupportedException naming it.
    /// Over UDP with a STUN server, the address it reports becomes the local end point.
    /// </summary>
    public static async Task<SipTransport> ConnectAsync(string transport, string host, int port, string? stunServer,
        Func<SipMessage, Task> onMessage)
    {
        var name = transport.Trim().ToUpperInvariant();
        if (name is not ("UDP" or "TCP"))
            throw new NotSupportedException($"Desteklenmeyen SIP transport: {transport}");

        var addresses = await Dns.GetHostAddressesAsync(host);
        var server = new IPEndPoint(addresses.First(a => a.AddressFamily == AddressFamily.InterNetwork), port);
        Socket socket;
        if (name == "UDP")
        {
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.Bind(new IPEndPoint(LocalAddressFor(server), 0));
        }
        else
        {
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            await socket.ConnectAsync(server);
        }
        var sipTransport = new SipTransport(name, socket, server, onMessage);
        if (name == "UDP" && stunServer is not null && await StunClient.GetMappedAddressAsync(socket, stunServer) is { } mapped)
            sipTransport.LocalEndPoint = mapped;
        _ = sipTransport.ReceiveLoopAsync();
        return sipTransport;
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
            if (_stream is not null) await _stream.WriteAsync(data);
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
                if (_stream is not null)
                {
                    message = await SipMessage.ReadAsync(_stream, _stop.Token);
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
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException or IOException)
        {
        }
    }

    public ValueTask DisposeAsync()
    {
        _stop.Cancel();
        if (_stream is not null) _stream.Dispose();
        else _socket.Dispose();
        return ValueTask.CompletedTask;
    }
}
