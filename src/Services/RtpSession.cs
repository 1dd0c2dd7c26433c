/*
 * Sets up and runs the media of one call across three threads of control. OpenAsync binds a UDP
 * socket and learns its public address, Start fixes the codec and SRTP contexts once and launches
 * the receive loop, and SetDevices opens the microphone and speaker. The microphone callback cuts
 * captured samples into frames and sends them, while the receive loop feeds decoded audio into a
 * shared buffer that the speaker pulls from. The receive loop sets a speech deadline that the
 * microphone callback reads for the echo guard, and DisposeAsync stops all of it.
 */
using System.Net;
using System.Net.Sockets;
using NAudio.Wave;

namespace CallCenter.Windows.Services;

/// <summary>
/// The media of one call: microphone frames of 20 ms are scaled, encoded, protected (SRTP) and
/// sent as RTP; received RTP is checked, decoded, scaled and played on the speaker. Held or muted,
/// no microphone audio is sent. With the echo guard on, the microphone is attenuated while the far
/// end is speaking. A recorder, when set, gets both directions.
/// </summary>
internal sealed class RtpSession : IAsyncDisposable
{
    private const int FrameMilliseconds = 20;
    /// <summary>
    /// A received frame counts as far-end speech when any sample's magnitude exceeds 2000; the echo
    /// guard then stays active for 300 ms past that frame.
    /// </summary>
    private const int SpeakingPeak = 2000;
    private const int SpeakingHoldMilliseconds = 300;
    /// <summary>
    /// While the guard is active the microphone is multiplied by 0.2, so a sample of 10000 at
    /// volume 1 leaves as 2000.
    /// </summary>
    private const float EchoGuardGain = 0.2f;

    private readonly Socket _socket;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// SSRC, sequence number and timestamp all start at random values, as RTP senders usually do.
    /// </summary>
    private readonly uint _ssrc = (uint)Random.Shared.NextInt64(uint.MaxValue);
    /// <summary>
    /// Captured samples not yet making a whole frame; the microphone callback locks it while
    /// appending and cutting frames.
    /// </summary>
    private readonly List<short> _unsent = new();
    private IPEndPoint? _remote;
    private RtpCodec? _codec;
    private SrtpContext? _sendSrtp;
    private SrtpContext? _receiveSrtp;
    private WaveInEvent? _microphone;
    private WaveOutEvent? _speaker;
    private BufferedWaveProvider? _playback;
    /// <summary>
    /// An Environment.TickCount64 deadline in milliseconds; the microphone is attenuated while the
    /// clock is below it.
    /// </summary>
    private long _farEndSpeakingUntil;
    private ushort _sequence = (ushort)Random.Shared.Next(ushort.MaxValue);
    private uint _timestamp = (uint)Random.Shared.NextInt64(uint.MaxValue);

    private RtpSession(Socket socket, IPEndPoint publicEndPoint)
    {
        _socket = socket;
        PublicEndPoint = publicEndPoint;
    }

    /// <summary>Where the far end sends RTP: the socket's address, or the one STUN reported.</summary>
    public IPEndPoint PublicEndPoint { get; }

    public bool IsMuted { get; set; }
    public bool IsHeld { get; set; }
    public float MicrophoneVolume { get; set; } = 1f;
    public float SpeakerVolume { get; set; } = 1f;
    public bool EchoGuard { get; set; }
    public CallRecorder? Recorder { get; set; }

    /// <summary>The codec the media runs with once started.</summary>
    public RtpCodec? Codec => _codec;

    public static async Task<RtpSession> OpenAsync(IPAddress localAddress, string? stunServer)
    {
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        socket.Bind(new IPEndPoint(localAddress, 0));
        // STUN is queried through the RTP socket itself, so the reported mapping belongs to the
        // port media will use; with no server or no answer the bound local address is advertised.
        var mapped = stunServer is null ? null : await StunClient.GetMappedAddressAsync(socket, stunServer);
        return new RtpSession(socket, mapped ?? (IPEndPoint)socket.LocalEndPoint!);
    }

    /// <summary>Starts the devices and both directions; a second call only moves the far end.</summary>
    public void Start(IPEndPoint remote, RtpCodec codec, int inputDevice, int outputDevice, SrtpContext? send, SrtpContext? receive)
    {
        _remote = remote;
        // Later calls return here after updating only the far end, so the codec, SRTP contexts and
        // receive loop of the first call stay in use.
        if (_codec is not null) return;
        _codec = codec;
        _sendSrtp = send;
        _receiveSrtp = receive;
        // One second of playback buffer; on overflow new audio is dropped rather than throwing,
        // which bounds latency when the speaker falls behind.
        _playback = new BufferedWaveProvider(new WaveFormat(codec.SampleRate, 16, 1), TimeSpan.FromSeconds(1)) { DiscardOnBufferOverflow = true };
        SetDevices(inputDevice, outputDevice);
        _ = ReceiveLoopAsync();
    }

    /// <summary>Moves a started call's microphone and speaker to other devices.</summary>
    public void SetDevices(int inputDevice, int outputDevice)
    {
        // Before Start there is no codec, playback buffer or sample rate, so a device change is
        // ignored.
        if (_codec is null) return;
        CloseDevices();
        _speaker = new WaveOutEvent { DeviceNumber = outputDevice };
        // The new speaker reads the same playback buffer, so audio already buffered survives a
        // device switch.
        _speaker.Init(_playback!);
        _speaker.Play();
        _microphone = new WaveInEvent
        {
            DeviceNumber = inputDevice, WaveFormat = new WaveFormat(_codec.SampleRate, 16, 1), BufferMilliseconds = FrameMilliseconds
        };
        _microphone.DataAvailable += OnMicrophoneData;
        _microphone.StartRecording();
    }

    private void OnMicrophoneData(object? sender, WaveInEventArgs e)
    {
        var codec = _codec!;
        // Samples per frame: 8000 * 20 / 1000 = 160 for PCMU and PCMA, 16000 * 20 / 1000 = 320 for
        // G.722.
        var frameSamples = codec.SampleRate * FrameMilliseconds / 1000;
        lock (_unsent)
        {
            // Bytes are read as little-endian 16-bit pairs; an odd trailing byte is dropped.
            for (var i = 0; i + 1 < e.BytesRecorded; i += 2)
                _unsent.Add(BitConverter.ToInt16(e.Buffer, i));
            while (_unsent.Count >= frameSamples)
            {
                var frame = _unsent.GetRange(0, frameSamples).ToArray();
                _unsent.RemoveRange(0, frameSamples);
                // The RTP clock of every codec here runs at 8 kHz, 160 ticks a frame.
                _timestamp += 8000 * FrameMilliseconds / 1000;
                _sequence++;
                // Frames are cut and the timestamp advances even when nothing is sent, so
                // timestamps keep tracking elapsed time when sending resumes.
                var silent = IsMuted || IsHeld || _remote is null;
                // Example: volume 0.5 with the guard active gives 0.5 * 0.2 = 0.1; muted, held or
                // with no far end the gain is 0, zeroing the frame.
                var gain = silent ? 0f : MicrophoneVolume * (EchoGuard && Environment.TickCount64 < _farEndSpeakingUntil ? EchoGuardGain : 1f);
                Scale(frame, gain);
                // A silent frame reaches the recorder as zeros, which keeps the local track
                // aligned in time.
                Recorder?.AddLocal(frame);
                if (silent) continue;
                var rtp = new RtpPacket
                {
                    PayloadType = codec.PayloadType, SequenceNumber = _sequence, Timestamp = _timestamp, Ssrc = _ssrc, Payload = codec.Encode(frame)
                }.ToBytes();
                // Disposing the socket during a callback ends it quietly instead of throwing on
                // the capture thread.
                try { _socket.SendTo(_sendSrtp?.Protect(rtp) ?? rtp, _remote!); }
                catch (ObjectDisposedException) { return; }
            }
        }
    }

    private async Task ReceiveLoopAsync()
    {
        var buffer = new byte[2048];
        try
        {
            // Cancellation from DisposeAsync, a disposed socket or a socket error end the loop
            // silently; any other exception faults the discarded task.
            while (!_stop.IsCancellationRequested)
            {
                var received = await _socket.ReceiveFromAsync(buffer, new IPEndPoint(IPAddress.Any, 0), _stop.Token);
                var data = buffer.AsSpan(0, received.ReceivedBytes);
                // SRTP returns null for a packet that fails its checks, and such a packet is
                // dropped just as unparsable data is.
                var rtp = _receiveSrtp is null ? data.ToArray() : _receiveSrtp.Unprotect(data);
                var packet = rtp is null ? null : RtpPacket.Parse(rtp);
                // Packets of any other payload type are ignored, and while held all incoming audio
                // is discarded rather than recorded or played.
                if (packet is null || packet.PayloadType != _codec!.PayloadType || IsHeld) continue;
                var pcm = _codec.Decode(packet.Payload);
                Recorder?.AddRemote(pcm);
                // Speech is detected before volume scaling, so SpeakerVolume does not change when
                // the echo guard engages.
                if (pcm.Any(s => Math.Abs((int)s) > SpeakingPeak))
                    _farEndSpeakingUntil = Environment.TickCount64 + SpeakingHoldMilliseconds;
                Scale(pcm, SpeakerVolume);
                var bytes = new byte[pcm.Length * 2];
                Buffer.BlockCopy(pcm, 0, bytes, 0, bytes.Length);
                _playback!.AddSamples(bytes, 0, bytes.Length);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException)
        {
        }
    }

    private static void Scale(short[] pcm, float gain)
    {
        // At gain 1 the samples stay untouched; otherwise results are clamped, so 30000 * 1.5
        // gives 32767 instead of wrapping.
        if (gain == 1f) return;
        for (var i = 0; i < pcm.Length; i++)
            pcm[i] = (short)Math.Clamp(pcm[i] * gain, short.MinValue, short.MaxValue);
    }

    private void CloseDevices()
    {
        _microphone?.StopRecording();
        _microphone?.Dispose();
        _speaker?.Stop();
        _speaker?.Dispose();
    }

    public ValueTask DisposeAsync()
    {
        // Cancelling first stops the receive loop; the socket goes last, so a microphone callback
        // still running meets ObjectDisposedException, which it handles.
        _stop.Cancel();
        CloseDevices();
        _socket.Dispose();
        return ValueTask.CompletedTask;
    }
}
