/*
 * Finds the public IPv4 address and port that a STUN server sees for a UDP socket. It sends a
 * 20-byte binding request with a random transaction id and reads replies on the same socket until
 * one matches, then decodes that reply's mapped address. The whole exchange gets two seconds,
 * split across up to three sends.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace CallCenter.Windows.Services;

/// <summary>A STUN binding request (RFC 5389): the address a server sees a UDP socket's packets come from.</summary>
internal static class StunClient
{
    private const uint MagicCookie = 0x2112A442;
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Asks the server ("host:port", port 3478 when left out) from the socket, before anything else
    /// reads it; null when no binding response comes in time.
    /// </summary>
    public static async Task<IPEndPoint?> GetMappedAddressAsync(Socket socket, string server)
    {
        var parts = server.Split(':', 2);
        var addresses = await Dns.GetHostAddressesAsync(parts[0]);
        var target = new IPEndPoint(addresses.First(a => a.AddressFamily == AddressFamily.InterNetwork),
            parts.Length > 1 ? int.Parse(parts[1]) : 3478);

        var request = new byte[20];
        // Type 0x0001 is a binding request; the length field stays zero because no attributes
        // follow the header.
        BinaryPrimitives.WriteUInt16BigEndian(request, 0x0001);
        BinaryPrimitives.WriteUInt32BigEndian(request.AsSpan(4), MagicCookie);
        var transactionId = RandomNumberGenerator.GetBytes(12);
        transactionId.CopyTo(request, 8);

        using var timeout = new CancellationTokenSource(Timeout);
        var buffer = new byte[1024];
        try
        {
            for (var attempt = 0; attempt < 3; attempt++)
            {
                await socket.SendToAsync(request, target);
                using var wait = CancellationTokenSource.CreateLinkedTokenSource(timeout.Token);
                // Each attempt waits a third of the overall budget. The inner catch swallows only
                // this per-attempt lapse, which leads to a resend; once the overall timeout fires,
                // the outer catch ends the call with null.
                wait.CancelAfter(Timeout / 3);
                try
                {
                    while (true)
                    {
                        // Datagrams that are not a success response to this transaction are
                        // dropped, and reading goes on within the same wait.
                        var received = await socket.ReceiveFromAsync(buffer, new IPEndPoint(IPAddress.Any, 0), wait.Token);
                        var mapped = ParseResponse(buffer.AsSpan(0, received.ReceivedBytes), transactionId);
                        if (mapped is not null) return mapped;
                    }
                }
                catch (OperationCanceledException) when (!timeout.IsCancellationRequested)
                {
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        return null;
    }

    /// <summary>The XOR-MAPPED-ADDRESS (or MAPPED-ADDRESS) of a binding success response to this transaction.</summary>
    private static IPEndPoint? ParseResponse(ReadOnlySpan<byte> data, byte[] transactionId)
    {
        // 0x0101 is a binding success response; the magic cookie in bytes 4 to 8 is not checked.
        if (data.Length < 20 || BinaryPrimitives.ReadUInt16BigEndian(data) != 0x0101 || !data[8..20].SequenceEqual(transactionId))
            return null;
        var offset = 20;
        while (offset + 4 <= data.Length)
        {
            var type = BinaryPrimitives.ReadUInt16BigEndian(data[offset..]);
            var length = BinaryPrimitives.ReadUInt16BigEndian(data[(offset + 2)..]);
            // The value is clipped to the bytes that remain, so a declared length longer than the
            // packet cannot read past its end.
            var value = data.Slice(offset + 4, Math.Min(length, data.Length - offset - 4));
            // Family byte 0x01 is IPv4, so IPv6 entries are passed over; the first qualifying
            // attribute wins.
            if ((type is 0x0020 or 0x0001) && value.Length >= 8 && value[1] == 0x01)
            {
                var port = BinaryPrimitives.ReadUInt16BigEndian(value[2..]);
                var address = BinaryPrimitives.ReadUInt32BigEndian(value[4..]);
                if (type == 0x0020)
                {
                    // For example, port 5060 (0x13C4) arrives as 0x32D6, and XOR with 0x2112
                    // restores it.
                    port ^= (ushort)(MagicCookie >> 16);
                    address ^= MagicCookie;
                }
                var bytes = new byte[4];
                BinaryPrimitives.WriteUInt32BigEndian(bytes, address);
                return new IPEndPoint(new IPAddress(bytes), port);
            }
            // Attributes are padded to four bytes, so a length of 5 advances by 12.
            offset += 4 + (length + 3) / 4 * 4;
        }
        return null;
    }
}
