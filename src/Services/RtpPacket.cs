using System.Buffers.Binary;

namespace CallCenter.Windows.Services;

/// <summary>An RTP packet (RFC 3550): the fixed header fields a one-stream call uses, and the payload.</summary>
internal sealed class RtpPacket
{
    public const int HeaderLength = 12;

    public int PayloadType { get; init; }
    public ushort SequenceNumber { get; init; }
    public uint Timestamp { get; init; }
    public uint Ssrc { get; init; }
    public byte[] Payload { get; init; } = [];

    public byte[] ToBytes()
    {
        var data = new byte[HeaderLength + Payload.Length];
        data[0] = 0x80; // version 2, no padding, extension or CSRC
        data[1] = (byte)(PayloadType & 0x7F);
        BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(2), SequenceNumber);
        BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(4), Timestamp);
        BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(8), Ssrc);
        Payload.CopyTo(data, HeaderLength);
        return data;
    }

    /// <summary>The length of a packet's header with its CSRC list and extension.</summary>
    public static int HeaderLengthOf(ReadOnlySpan<byte> data)
    {
        var headerLength = HeaderLength + 4 * (data[0] & 0x0F);
        if ((data[0] & 0x10) != 0 && data.Length >= headerLength + 4)
            headerLength += 4 + 4 * BinaryPrimitives.ReadUInt16BigEndian(data[(headerLength + 2)..]);
        return headerLength;
    }

    /// <summary>Null for anything that is not an RTP version 2 packet.</summary>
    public static RtpPacket? Parse(ReadOnlySpan<byte> data)
    {
        if (data.Length < HeaderLength || data[0] >> 6 != 2) return null;
        var headerLength = HeaderLengthOf(data);
        if (data.Length < headerLength) return null;
        return new RtpPacket
        {
            PayloadType = data[1] & 0x7F,
            SequenceNumber = BinaryPrimitives.ReadUInt16BigEndian(data[2..]),
            Timestamp = BinaryPrimitives.ReadUInt32BigEndian(data[4..]),
            Ssrc = BinaryPrimitives.ReadUInt32BigEndian(data[8..]),
            Payload = data[headerLength..].ToArray()
        };
    }
}
