// Stand-in for the sound devices: a microphone that records a steady 440 Hz test tone, delivered
// in real time in buffers of BufferMilliseconds, as NAudio.WinMM's WaveInEvent delivers sound.
namespace NAudio.Wave;

public sealed class WaveInEvent : IDisposable
{
    private CancellationTokenSource? _stop;

    public static int DeviceCount => StandInDevices.Microphones.Length;

    public static WaveInCapabilities GetCapabilities(int devNumber) => new(StandInDevices.Microphones[devNumber]);

    /// <summary>
    /// DeviceNumber is never read here, so every microphone gives the same tone, while NAudio
    /// records from the chosen device.
    /// </summary>
    public int DeviceNumber { get; set; }
    public WaveFormat WaveFormat { get; set; } = new(8000, 16, 1);
    public int BufferMilliseconds { get; set; } = 100;

    public event EventHandler<WaveInEventArgs>? DataAvailable;

    public void StartRecording()
    {
        // A second StartRecording is ignored here, while NAudio's WaveInEvent throws
        // InvalidOperationException.
        if (_stop is not null) return;
        var stop = _stop = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            var rate = WaveFormat.SampleRate;
            var clock = System.Diagnostics.Stopwatch.StartNew();
            long produced = 0;
            try
            {
                while (!stop.IsCancellationRequested)
                {
                    await Task.Delay(BufferMilliseconds, stop.Token);
                    var due = clock.ElapsedMilliseconds * rate / 1000 - produced;
                    var buffer = new byte[due * 2];
                    for (var i = 0; i < due; i++)
                        BitConverter.TryWriteBytes(buffer.AsSpan(i * 2), (short)(8000 * Math.Sin(2 * Math.PI * 440 * (produced + i) / rate)));
                    produced += due;
                    DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, buffer.Length));
                }
            }
            catch (OperationCanceledException)
            {
            }
        });
    }

    public void StopRecording()
    {
        _stop?.Cancel();
        _stop = null;
    }

    public void Dispose() => StopRecording();
}
