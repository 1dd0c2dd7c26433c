using System.Net;
using System.Net.Sockets;
using NAudio.Wave;

namespace CallCenter.Windows.Services;

/// <summary>
/// The media of one call: microphone frames of 20 ms are encoded and sent as RTP, received RTP is
/// decoded and played on the speaker. Held or muted, no microphone audio is sent.
/// </summary>
internal sealed class RtpSession : IAsyncDisposable
{
    private const int FrameMilliseconds = 20;

    private readonly Socket _socket;
    private readonly CancellationTokenSource _stop = new();
    private readonly uint _ssrc = (uint)Random.Shared.NextInt64(uint.MaxValue);
    private readonly List<short> _unsent = new();
    private IPEndPoint? _remote;
    private RtpCodec? _codec;
    private WaveInEvent? _microphone;
    private WaveOutEvent? _speaker;
    private BufferedWaveProvider? _playback;
    private ushort _sequence = (ushort)Random.Shared.Next(ushort.MaxValue);
    private uint _timestamp = (uint)Random.Shared.NextInt64(uint.MaxValue);

    private RtpSession(Socket socket) => _socket = socket;

    public int LocalPort => ((IPEndPoint)_socket.LocalEndPoint!).Port;

    public bool IsMuted { get; set; }
    public bool IsHeld { get; set; }

    /// <summary>The codec the media runs with once started.</summary>
    public RtpCodec? Codec => _codec;

    public static RtpSession Open(IPAddress localAddress)
    {
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        socket.Bind(new IPEndPoint(localAddress, 0));
        return new RtpSession(socket);
    }

    /// <summary>Starts the devices and both directions; a second call only moves the far end.</summary>
    public void Start(IPEndPoint remote, RtpCodec codec, int inputDevice, int outputDevice)
    {
        _remote = remote;
        if (_codec is not null) return;
        _codec = codec;
        var format = new WaveFormat(codec.SampleRate, 16, 1);
        _playback = new BufferedWaveProvider(format, TimeSpan.FromSeconds(1)) { DiscardOnBufferOverflow = true };
        _speaker = new WaveOutEvent { DeviceNumber = outputDevice };
        _speaker.Init(_playback);
        _speaker.Play();
        _microphone = new WaveInEvent { DeviceNumber = inputDevice, WaveFormat = format, BufferMilliseconds = FrameMilliseconds };
        _microphone.DataAvailable += OnMicrophoneData;
        _microphone.StartRecording();
        _ = ReceiveLoopAsync();
    }

    private void OnMicrophoneData(object? sender, WaveInEventArgs e)
    {
        var codec = _codec!;
        var frameSamples = codec.SampleRate * FrameMilliseconds / 1000;
        lock (_unsent)
        {
            for (var i = 0; i + 1 < e.BytesRecorded; i += 2)
                _unsent.Add(BitConverter.ToInt16(e.Buffer, i));
            while (_unsent.Count >= frameSamples)
            {
                var frame = _unsent.GetRange(0, frameSamples).ToArray();
                _unsent.RemoveRange(0, frameSamples);
                // The RTP clock of every codec here runs at 8 kHz, 160 ticks a frame.
                _timestamp += 8000 * FrameMilliseconds / 1000;
                _sequence++;
                if (IsMuted || IsHeld || _remote is null) continue;
                var packet = new RtpPacket
                {
                    PayloadType = codec.PayloadType,
                    SequenceNumber = _sequence,
                    Timestamp = _timestamp,
                    Ssrc = _ssrc,
                    Payload = codec.Encode(frame)
                };
                try { _socket.SendTo(packet.ToBytes(), _remote); }
                catch (ObjectDisposedException) { return; }
            }
        }
    }

    private async Task ReceiveLoopAsync()
    {
        var buffer = new byte[2048];
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                var received = await _socket.ReceiveFromAsync(buffer, new IPEndPoint(IPAddress.Any, 0), _stop.Token);
                var packet = RtpPacket.Parse(buffer.AsSpan(0, received.ReceivedBytes));
                if (packet is null || packet.PayloadType != _codec!.PayloadType || IsHeld) continue;
                var pcm = _codec.Decode(packet.Payload);
                var bytes = new byte[pcm.Length * 2];
                Buffer.BlockCopy(pcm, 0, bytes, 0, bytes.Length);
                _playback!.AddSamples(bytes, 0, bytes.Length);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException)
        {
        }
    }

    public ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _microphone?.StopRecording();
        _microphone?.Dispose();
        _speaker?.Stop();
        _speaker?.Dispose();
        _socket.Dispose();
        return ValueTask.CompletedTask;
    }
}
