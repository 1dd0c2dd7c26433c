using NAudio.Codecs;

namespace CallCenter.Windows.Services;

/// <summary>
/// An audio codec of RTP payloads, using NAudio.Core's codecs; 16-bit mono PCM on the audio side.
/// G.722 keeps coder state, so each call's media takes its own instance from Find.
/// </summary>
internal sealed class RtpCodec
{
    private readonly G722Codec _g722 = new();
    private readonly G722CodecState _encoderState = new(64000, G722Flags.None);
    private readonly G722CodecState _decoderState = new(64000, G722Flags.None);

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
    public static IReadOnlyList<RtpCodec> All { get; } = [new("PCMU", 0, 8000), new("PCMA", 8, 8000), new("G722", 9, 16000)];

    /// <summary>A fresh instance of a codec by its SDP name; null for one this client lacks.</summary>
    public static RtpCodec? Find(string name) =>
        All.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)) is { } known
            ? new RtpCodec(known.Name, known.PayloadType, known.SampleRate)
            : null;

    public byte[] Encode(short[] pcm)
    {
        if (PayloadType == 9)
        {
            var coded = new byte[pcm.Length / 2];
            var length = _g722.Encode(_encoderState, coded, pcm, pcm.Length);
            return coded[..length];
        }
        var payload = new byte[pcm.Length];
        for (var i = 0; i < pcm.Length; i++)
            payload[i] = PayloadType == 0 ? MuLawEncoder.LinearToMuLawSample(pcm[i]) : ALawEncoder.LinearToALawSample(pcm[i]);
        return payload;
    }

    public short[] Decode(byte[] payload)
    {
        if (PayloadType == 9)
        {
            var decoded = new short[payload.Length * 2];
            var length = _g722.Decode(_decoderState, decoded, payload, payload.Length);
            return decoded[..length];
        }
        var pcm = new short[payload.Length];
        for (var i = 0; i < payload.Length; i++)
            pcm[i] = PayloadType == 0 ? MuLawDecoder.MuLawToLinearSample(payload[i]) : ALawDecoder.ALawToLinearSample(payload[i]);
        return pcm;
    }
}
