using System.Buffers.Binary;
using System.Security.Cryptography;

namespace CallCenter.Windows.Services;

/// <summary>
/// One direction of SRTP (RFC 3711) with AES_CM_128_HMAC_SHA1_80 and a key from an SDES crypto
/// line (RFC 4568): AES counter-mode encryption of the payload and an 80-bit HMAC-SHA1 tag over
/// the packet and its rollover counter.
/// </summary>
internal sealed class SrtpContext
{
    private const int TagLength = 10;

    private readonly Aes _cipher = Aes.Create();
    private readonly byte[] _salt;
    private readonly byte[] _authKey;
    private uint _rollover;
    private int _lastSequence = -1;

    /// <summary>A context from the base64 master key and salt (30 bytes) of an inline key.</summary>
    public SrtpContext(string inlineKey)
    {
        var master = Convert.FromBase64String(inlineKey);
        using var prf = Aes.Create();
        prf.Key = master[..16];
        var masterSalt = master[16..30];
        _cipher.Key = Derive(prf, masterSalt, 0, 16);
        _authKey = Derive(prf, masterSalt, 1, 20);
        _salt = Derive(prf, masterSalt, 2, 14);
    }

    public static string NewInlineKey() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(30));

    /// <summary>The session key of a label: AES-CM keystream of the master key at IV (salt XOR label) * 2^16.</summary>
    private static byte[] Derive(Aes prf, byte[] masterSalt, byte label, int length)
    {
        var iv = new byte[16];
        masterSalt.CopyTo(iv, 0);
        iv[7] ^= label;
        return KeyStream(prf, iv, length);
    }

    private static byte[] KeyStream(Aes aes, byte[] iv, int length)
    {
        var blocks = new byte[(length + 15) / 16 * 16];
        for (var i = 0; i < blocks.Length / 16; i++)
        {
            iv.CopyTo(blocks, i * 16);
            BinaryPrimitives.WriteUInt16BigEndian(blocks.AsSpan(i * 16 + 14), (ushort)(BinaryPrimitives.ReadUInt16BigEndian(iv.AsSpan(14)) + i));
        }
        return aes.EncryptEcb(blocks, PaddingMode.None)[..length];
    }

    public byte[] Protect(byte[] rtp)
    {
        var sequence = BinaryPrimitives.ReadUInt16BigEndian(rtp.AsSpan(2));
        if (_lastSequence > sequence && _lastSequence - sequence > 0x8000) _rollover++;
        _lastSequence = sequence;
        var packet = new byte[rtp.Length + TagLength];
        rtp.CopyTo(packet, 0);
        Crypt(packet.AsSpan(0, rtp.Length), _rollover);
        Tag(packet.AsSpan(0, rtp.Length), _rollover).CopyTo(packet.AsSpan(rtp.Length));
        return packet;
    }

    /// <summary>The RTP packet of an SRTP one; null when its tag does not authenticate it.</summary>
    public byte[]? Unprotect(ReadOnlySpan<byte> srtp)
    {
        if (srtp.Length < RtpPacket.HeaderLength + TagLength) return null;
        var body = srtp[..^TagLength];
        var sequence = BinaryPrimitives.ReadUInt16BigEndian(body[2..]);
        var rollover = _rollover;
        if (_lastSequence >= 0 && _lastSequence - sequence > 0x8000) rollover++;
        else if (_lastSequence >= 0 && sequence - _lastSequence > 0x8000 && rollover > 0) rollover--;
        if (!CryptographicOperations.FixedTimeEquals(Tag(body, rollover), srtp[^TagLength..])) return null;
        if (rollover > _rollover || (rollover == _rollover && sequence > _lastSequence))
        {
            _rollover = rollover;
            _lastSequence = sequence;
        }
        var rtp = body.ToArray();
        Crypt(rtp, rollover);
        return rtp;
    }

    /// <summary>XORs the payload with the keystream at IV = salt XOR SSRC * 2^64 XOR index * 2^16.</summary>
    private void Crypt(Span<byte> packet, uint rollover)
    {
        var headerLength = RtpPacket.HeaderLengthOf(packet);
        var iv = new byte[16];
        _salt.CopyTo(iv, 0);
        for (var i = 0; i < 4; i++) iv[4 + i] ^= packet[8 + i];
        var index = ((ulong)rollover << 16) | BinaryPrimitives.ReadUInt16BigEndian(packet[2..]);
        for (var i = 0; i < 6; i++) iv[8 + i] ^= (byte)(index >> (8 * (5 - i)));
        var payload = packet[headerLength..];
        var stream = KeyStream(_cipher, iv, payload.Length);
        for (var i = 0; i < payload.Length; i++) payload[i] ^= stream[i];
    }

    private byte[] Tag(ReadOnlySpan<byte> packet, uint rollover)
    {
        var data = new byte[packet.Length + 4];
        packet.CopyTo(data);
        BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(packet.Length), rollover);
        return HMACSHA1.HashData(_authKey, data)[..TagLength];
    }
}
