// Stand-in for the sound devices: a speaker that reads its source at real-time pace and drops
// what it reads, as NAudio.WinMM's WaveOutEvent plays it.
namespace NAudio.Wave;

public sealed class WaveOutEvent : IDisposable
{
    private IWaveProvider? _source;
    private CancellationTokenSource? _stop;

    public static int DeviceCount => StandInDevices.Speakers.Length;

    public static WaveOutCapabilities GetCapabilities(int devNumber) => new(StandInDevices.Speakers[devNumber]);

    public int DeviceNumber { get; set; }

    public void Init(IWaveProvider waveProvider) => _source = waveProvider;

    public void Play()
    {
        // Play before Init returns silently here, while NAudio's WaveOutEvent throws
        // InvalidOperationException.
        if (_source is null || _stop is not null) return;
        var source = _source;
        var stop = _stop = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            var format = source.WaveFormat;
            var clock = System.Diagnostics.Stopwatch.StartNew();
            long consumed = 0;
            try
            {
                while (!stop.IsCancellationRequested)
                {
                    await Task.Delay(20, stop.Token);
                    var due = clock.ElapsedMilliseconds * format.AverageBytesPerSecond / 1000 - consumed;
                    due -= due % format.BlockAlign;
                    consumed += due;
                    if (source.Read(new byte[due]) == 0) break;
                }
            }
            catch (OperationCanceledException)
            {
            }
            _stop = null;
        });
    }

    public void Stop()
    {
        _stop?.Cancel();
        _stop = null;
    }

    public void Dispose() => Stop();
}
