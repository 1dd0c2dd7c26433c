using System.Security.Cryptography;
using NAudio.Wave;

namespace CallCenter.Windows.Services;

/// <summary>
/// Records both directions of a call into a stereo WAV (left: this side as sent, right: the far
/// end as received), paced by the microphone. Finished with a key, the WAV is encrypted into a
/// .enc file beside it and removed: 16 bytes salt, 16 bytes IV, then AES-256-CBC (PKCS7) of the
/// WAV with the key PBKDF2-SHA256(setting, salt, 100000 rounds).
/// </summary>
internal sealed class CallRecorder
{
    public const int KeyDerivationRounds = 100_000;

    private readonly WaveFileWriter _writer;
    private readonly Queue<short> _remote = new();
    private readonly int _sampleRate;

    public CallRecorder(string path, int sampleRate)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        Path = path;
        _sampleRate = sampleRate;
        _writer = new WaveFileWriter(path, new WaveFormat(sampleRate, 16, 2));
    }

    public string Path { get; }

    /// <summary>Far-end audio waits here (up to a second) for the microphone frame it sounds beside.</summary>
    public void AddRemote(short[] pcm)
    {
        lock (_remote)
            foreach (var sample in pcm)
                if (_remote.Count < _sampleRate) _remote.Enqueue(sample);
    }

    public void AddLocal(short[] pcm)
    {
        var frame = new short[pcm.Length * 2];
        lock (_remote)
        {
            for (var i = 0; i < pcm.Length; i++)
            {
                frame[2 * i] = pcm[i];
                frame[2 * i + 1] = _remote.TryDequeue(out var remote) ? remote : (short)0;
            }
            _writer.WriteSamples(frame, 0, frame.Length);
        }
    }

    /// <summary>Closes the WAV; with a key, encrypts it to .enc and removes it. Returns the file kept.</summary>
    public async Task<string> FinishAsync(string? key)
    {
        lock (_remote) _writer.Dispose();
        if (string.IsNullOrEmpty(key)) return Path;

        var encryptedPath = System.IO.Path.ChangeExtension(Path, ".enc");
        var salt = RandomNumberGenerator.GetBytes(16);
        using var aes = Aes.Create();
        aes.Key = Rfc2898DeriveBytes.Pbkdf2(key, salt, KeyDerivationRounds, HashAlgorithmName.SHA256, 32);
        await using (var output = File.Create(encryptedPath))
        {
            await output.WriteAsync(salt);
            await output.WriteAsync(aes.IV);
            await using var crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write);
            await using var input = File.OpenRead(Path);
            await input.CopyToAsync(crypto);
        }
        File.Delete(Path);
        return encryptedPath;
    }
}
