using NAudio.Codecs;

namespace CallCenter.Windows.Services;

/// <summary>An audio codec of RTP payloads, using NAudio.Core's codecs; 16-bit mono PCM on the audio side.</summary>
internal sealed class RtpCodec
{
    public string Name { get; }
    public int PayloadType { get; }

    /// <summary>The rate of the PCM side (G.722 codes 16 kHz audio although SDP names 8000).</summary>
    public int SampleRate { get; }

    private RtpCodec(string name, int payloadType, int sampleRate)
    {
        Name = name;
        PayloadType = payloadType;
        SampleRate = sampleRate;
    }

    /// <summary>Every codec this client can encode, in its default order of preference.</summary>
    public static IReadOnlyList<RtpCodec> All { get; } = [new("PCMU", 0, 8000), new("PCMA", 8, 8000)];

    public static RtpCodec? Find(string name) => All.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));

    public byte[] Encode(ReadOnlySpan<short> pcm)
    {
        var payload = new byte[pcm.Length];
        for (var i = 0; i < pcm.Length; i++)
            payload[i] = PayloadType == 0 ? MuLawEncoder.LinearToMuLawSample(pcm[i]) : ALawEncoder.LinearToALawSample(pcm[i]);
        return payload;
    }

    public short[] Decode(ReadOnlySpan<byte> payload)
    {
        var pcm = new short[payload.Length];
        for (var i = 0; i < payload.Length; i++)
            pcm[i] = PayloadType == 0 ? MuLawDecoder.MuLawToLinearSample(payload[i]) : ALawDecoder.ALawToLinearSample(payload[i]);
        return pcm;
    }
}
