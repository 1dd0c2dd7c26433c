using NAudio.Wave;

namespace CallCenter.Windows.Services;

/// <summary>
/// Plays the ring of an incoming call on the speaker, over and over until stopped: a .wav file,
/// or without one a generated ring (425 Hz, one second on, three off).
/// </summary>
internal sealed class RingtonePlayer : IWaveProvider
{
    private readonly object _lock = new();
    private WaveOutEvent? _output;
    private byte[] _sound = [];
    private int _position;

    public WaveFormat WaveFormat { get; private set; } = new(8000, 16, 1);

    /// <summary>The file ringing now, "" for the generated ring, null when silent.</summary>
    public string? Playing { get; private set; }

    public void Start(string? path, int outputDevice)
    {
        Stop();
        lock (_lock)
        {
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                using var reader = new WaveFileReader(path);
                WaveFormat = reader.WaveFormat;
                _sound = new byte[reader.Length];
                reader.ReadExactly(_sound);
            }
            else
            {
                WaveFormat = new WaveFormat(8000, 16, 1);
                _sound = new byte[8000 * 2 * 4];
                for (var i = 0; i < 8000; i++)
                    BitConverter.TryWriteBytes(_sound.AsSpan(i * 2), (short)(6000 * Math.Sin(2 * Math.PI * 425 * i / 8000)));
            }
            _position = 0;
            Playing = path is not null && File.Exists(path) ? path : "";
            _output = new WaveOutEvent { DeviceNumber = outputDevice };
            _output.Init(this);
            _output.Play();
        }
    }

    public void Stop()
    {
        lock (_lock)
        {
            _output?.Stop();
            _output?.Dispose();
            _output = null;
            Playing = null;
        }
    }

    public int Read(Span<byte> buffer)
    {
        lock (_lock)
        {
            if (_sound.Length == 0) return 0;
            for (var i = 0; i < buffer.Length; i++)
            {
                buffer[i] = _sound[_position];
                _position = (_position + 1) % _sound.Length;
            }
            return buffer.Length;
        }
    }
}
