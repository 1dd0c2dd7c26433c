// Stand-in back end: one way back to a SIP client of the stand-in: its UDP address, or its TCP
// connection.
using System.Net;
using System.Net.Sockets;
using CallCenter.Windows.Services;

namespace CallCenter.Server;

internal sealed class SipServerFlow
{
    private readonly Socket? _udp;
    private readonly Stream? _tcp;
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    public SipServerFlow(Socket udp, IPEndPoint remote)
    {
        _udp = udp;
        Remote = remote;
    }

    public SipServerFlow(Stream tcp, IPEndPoint remote)
    {
        _tcp = tcp;
        Remote = remote;
    }

    public IPEndPoint Remote { get; }
    public string Transport => _tcp is null ? "UDP" : "TCP";

    public async Task SendAsync(SipMessage message)
    {
        var data = message.ToBytes();
        await _sendLock.WaitAsync();
        try
        {
            if (_tcp is not null) await _tcp.WriteAsync(data);
            else await _udp!.SendToAsync(data, Remote);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or SocketException)
        {
            // The client went away; its calls end when it is asked again.
        }
        finally
        {
            _sendLock.Release();
        }
    }
}
