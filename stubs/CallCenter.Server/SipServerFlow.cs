// Stand-in back end: one way back to a SIP client of the stand-in: its UDP address, its TCP or
// TLS connection, or its WebSocket (one SIP message a text message).
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using CallCenter.Windows.Services;

namespace CallCenter.Server;

internal sealed class SipServerFlow
{
    private readonly Socket? _udp;
    private readonly Stream? _stream;
    private readonly WebSocket? _webSocket;
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    public SipServerFlow(Socket udp, IPEndPoint remote)
    {
        _udp = udp;
        Remote = remote;
        Transport = "UDP";
    }

    /// <summary>A stream flow: transport is "TCP" or "TLS".</summary>
    public SipServerFlow(Stream stream, IPEndPoint remote, string transport)
    {
        _stream = stream;
        Remote = remote;
        Transport = transport;
    }

    public SipServerFlow(WebSocket webSocket, IPEndPoint remote)
    {
        _webSocket = webSocket;
        Remote = remote;
        Transport = "WSS";
    }

    public IPEndPoint Remote { get; }
    public string Transport { get; }

    public async Task SendAsync(SipMessage message)
    {
        var data = message.ToBytes();
        await _sendLock.WaitAsync();
        try
        {
            if (_webSocket is not null) await _webSocket.SendAsync(data, WebSocketMessageType.Text, true, CancellationToken.None);
            else if (_stream is not null) await _stream.WriteAsync(data);
            else await _udp!.SendToAsync(data, Remote);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or SocketException or WebSocketException)
        {
            // The client went away; its calls end when it is asked again.
        }
        finally
        {
            _sendLock.Release();
        }
    }
}
