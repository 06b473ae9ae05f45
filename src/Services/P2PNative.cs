using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace SmpEssentials.Services;

/// <summary>
/// Native backend for the P2P tunnel: direct UDP hole-punch + STUN
/// public-address discovery.
///
/// STUN protocol implementation follows RFC 5389 (messages/attributes) on a
/// raw UDP socket, so there's no dependency on external STUN client libraries.
/// </summary>
public static class P2PNative
{
    /// <summary>
    /// Public STUN servers, tried in order until one responds.
    /// </summary>
    private static readonly (string Host, int Port)[] StunServers =
    {
        ("stun.l.google.com",   19302),
        ("stun1.l.google.com",  19302),
        ("stun.cloudflare.com", 3478),
    };

    /// <summary>
    /// Kept in network byte order; the header copy and the un-XOR of both port and IPv4 index these
    /// bytes one by one, so their order matters.
    /// </summary>
    private static readonly byte[] MagicCookie = { 0x21, 0x12, 0xA4, 0x42 }; // 0x2112A442

    /// <summary>
    /// Discovers this client's public IP:port by sending an RFC 5389 STUN
    /// Binding Request from the bound tunnel socket and parsing the
    /// XOR-MAPPED-ADDRESS (or legacy MAPPED-ADDRESS) the server reflects back.
    /// Tries each host in <see cref="StunServers"/> in order until one returns
    /// a parseable binding response or all have been exhausted.
    /// </summary>
    /// <returns>
    /// The publicly observable IP:port, or null if every server failed/timed out.
    /// </returns>
    public static async Task<ObservedAddress?> DiscoverPublicAddressAsync(
        UdpClient socket,
        CancellationToken ct = default)
    {
        // Servers are tried in array order and the first parseable reply wins, so a later server
        // is contacted only when every earlier one fails DNS or both attempts.
        foreach (var (host, port) in StunServers)
        {
            IPAddress[] addresses;
            try
            {
                addresses = await Dns.GetHostAddressesAsync(host, ct);
            }
            catch
            {
                continue; // DNS name didn't resolve; try next server
            }

            // Only the first resolved address is used; other records for the same host are never
            // tried.
            var serverEndpoint = new IPEndPoint(addresses[0], port);

            // A couple of attempts per server to recover from dropped first packets.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                try
                {
                    // A fresh ID per attempt makes a late reply to the previous attempt fail the
                    // ID check and be ignored. Any non-matching datagram ends the attempt, so
                    // stray traffic uses up one of the two tries.
                    var txId = RandomNumberGenerator.GetBytes(12);
                    var request = BuildBindingRequest(txId);
                    await socket.SendAsync(request, request.Length, serverEndpoint);

                    using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    // Each attempt waits at most 2 s, so the worst case is 3 servers × 2 attempts
                    // × 2 s = 12 s, plus DNS time.
                    cts.CancelAfter(TimeSpan.FromSeconds(2));
                    UdpReceiveResult result = await socket.ReceiveAsync(cts.Token);

                    var observed = ParseBindingResponse(result.Buffer, txId);
                    if (observed != null)
                        return observed;
                }
                catch (OperationCanceledException)
                {
                    // Timed out (or caller cancelled); try again/next server.
                }
                catch (SocketException)
                {
                    // e.g. ICMP port unreachable; try again/next server.
                }
            }
        }

        // If the caller cancels, every remaining DNS lookup and receive fails at once, so this
        // returns null rather than throwing.
        return null;
    }

    /// <summary>
    /// Minimal STUN Binding Request (RFC 5389 §6): 20-byte header with the
    /// Binding method, magic cookie, and a random 12-byte transaction ID.
    /// </summary>
    private static byte[] BuildBindingRequest(byte[] txId)
    {
        var msg = new byte[20];
        msg[0] = 0x00; msg[1] = 0x01; // Message Type: Binding Request
        // Zero is valid only because no attributes follow. Adding an attribute means setting these
        // bytes to its padded size.
        msg[2] = 0x00; msg[3] = 0x00; // Message Length: 0 (no attributes)
        Array.Copy(MagicCookie, 0, msg, 4, 4);
        Array.Copy(txId, 0, msg, 8, 12);
        return msg;
    }

    /// <summary>
    /// Parses a Binding Success Response (0x0101) and extracts the mapped
    /// IPv4 address. XOR-MAPPED-ADDRESS (0x0020) is un-XORed against the magic
    /// cookie per RFC 5389/8489; the legacy MAPPED-ADDRESS (0x0001) is also
    /// accepted for old servers.
    /// </summary>
    private static ObservedAddress? ParseBindingResponse(byte[] data, byte[] expectedTxId)
    {
        if (data.Length < 20) return null;
        // STUN fields are big-endian: the high byte is shifted left 8.
        int msgType = (data[0] << 8) | data[1];
        if (msgType != 0x0101) return null; // 0x0101 = Binding Success Response

        // Verify magic cookie + transaction ID so a stray datagram on this
        // same socket can't be mistaken for a reply to our request.
        for (int i = 0; i < 4; i++)
            if (data[4 + i] != MagicCookie[i]) return null;
        for (int i = 0; i < 12; i++)
            if (data[8 + i] != expectedTxId[i]) return null;

        int offset = 20; // attributes start after the 20-byte header
        // A full 4-byte type and length header must fit; fewer trailing bytes are ignored.
        while (offset + 4 <= data.Length)
        {
            int attrType = (data[offset] << 8) | data[offset + 1];
            int attrLen  = (data[offset + 2] << 8) | data[offset + 3];
            int valueStart = offset + 4;
            // A truncated attribute stops the scan and yields null rather than reading past the
            // buffer.
            if (valueStart + attrLen > data.Length) break;

            // STUN attributes are padded to a 4-byte boundary.
            int padded = attrLen + ((4 - (attrLen % 4)) % 4);

            // Attributes are checked in arrival order, and the first IPv4 mapping of either type
            // wins. A non-IPv4 XOR-MAPPED-ADDRESS falls through to the next attribute.
            if (attrType == 0x0020 && attrLen >= 8) // XOR-MAPPED-ADDRESS
            {
                if (data[valueStart + 1] == 0x01) // family: IPv4
                {
                    // For example, wire bytes 0xE0DA ^ 0x2112 = 0xC1C8, which is port 49608.
                    int xPort = ((data[valueStart + 2] << 8) | data[valueStart + 3])
                                ^ ((MagicCookie[0] << 8) | MagicCookie[1]); // xor'd against cookie top 16 bits
                    var xIp = new byte[4];
                    for (int i = 0; i < 4; i++)
                        xIp[i] = (byte)(data[valueStart + 4 + i] ^ MagicCookie[i]); // xor'd against cookie

                    // The bytes are in network order, so IPAddress yields the dotted form
                    // directly.
                    return new ObservedAddress(new IPAddress(xIp).ToString(), xPort);
                }
            }
            else if (attrType == 0x0001 && attrLen >= 8 && data[valueStart + 1] == 0x01) // legacy MAPPED-ADDRESS, IPv4
            {
                int port = (data[valueStart + 2] << 8) | data[valueStart + 3];
                var ipBytes = new byte[4];
                Array.Copy(data, valueStart + 4, ipBytes, 0, 4);
                return new ObservedAddress(new IPAddress(ipBytes).ToString(), port);
            }

            // The value is padded to 4 bytes, e.g. attrLen 5 gives padded 8, so the next attribute
            // starts 8 bytes after valueStart.
            offset = valueStart + padded;
        }

        return null;
    }

    /// <summary>
    /// A publicly observable endpoint (e.g. reported by a STUN server).
    /// </summary>
    public readonly record struct ObservedAddress(string Ip, int Port);

    /// <summary>
    /// Result of a hole-punch attempt against a specific peer endpoint.
    /// </summary>
    public readonly record struct PunchResult(
        bool Success,
        bool ReceivedPunch,
        bool ReceivedAck,
        string Detail);

    /// <summary>
    /// Sends PUNCH datagrams to a peer's endpoint from the bound tunnel socket,
    /// answers the peer's PUNCH with a PUNCH-ACK, and waits until both the
    /// peer's PUNCH and its PUNCH-ACK have arrived, confirming a live direct
    /// UDP path.
    /// </summary>
    /// <param name="token">
    /// A shared nonce both sides already know (e.g. the invite token), so a
    /// PUNCH datagram can be attributed to the right peer.
    /// </param>
    public static async Task<PunchResult> AttemptPunchAsync(
        UdpClient socket,
        IPEndPoint peer,
        string token,
        TimeSpan timeout,
        CancellationToken ct = default)
    {
        // Matching is exact string equality on UTF-8 text, so both sides must use the identical
        // token string.
        var punchMsg = Encoding.UTF8.GetBytes($"PUNCH {token}");
        var ackMsg   = Encoding.UTF8.GetBytes($"PUNCH-ACK {token}");
        var expectedPunch = $"PUNCH {token}";
        var expectedAck   = $"PUNCH-ACK {token}";

        bool receivedPunch = false, receivedAck = false;
        var deadline = DateTime.UtcNow + timeout;
        // MinValue makes the first PUNCH go out on the first pass.
        var lastSent = DateTime.MinValue;

        // The loop ends on the deadline, on both flags, or on cancellation. Cancellation returns a
        // failed result, not an exception.
        while (DateTime.UtcNow < deadline && !(receivedPunch && receivedAck) && !ct.IsCancellationRequested)
        {
            // Re-send the punch at ~200ms cadence.
            if (DateTime.UtcNow - lastSent >= TimeSpan.FromMilliseconds(200))
            {
                await socket.SendAsync(punchMsg, punchMsg.Length, peer);
                lastSent = DateTime.UtcNow;
            }

            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Each receive is capped at 200 ms so the resend cadence holds even when nothing
                // arrives.
                cts.CancelAfter(TimeSpan.FromMilliseconds(200));
                UdpReceiveResult result = await socket.ReceiveAsync(cts.Token);

                string text = Encoding.UTF8.GetString(result.Buffer);
                if (text == expectedPunch)
                {
                    // Every PUNCH is answered, including repeats, so the peer still gets an ACK if
                    // an earlier one was lost.
                    receivedPunch = true;
                    // Acknowledge so the *peer* also gets proof the path works.
                    await socket.SendAsync(ackMsg, ackMsg.Length, peer);
                }
                else if (text == expectedAck)
                {
                    receivedAck = true;
                }
                // Anything else (stray traffic, wrong token) loops again.
            }
            catch (OperationCanceledException)
            {
                // recv timed out; loop re-checks overall deadline & resends.
            }
        }

        // Success needs both directions: the peer's ACK proves our PUNCH reached it, and its PUNCH
        // proves the reverse.
        bool success = receivedPunch && receivedAck;
        return new PunchResult(
            success,
            receivedPunch,
            receivedAck,
            success
                ? $"bidirectional direct UDP link confirmed with {peer}"
                : $"no bidirectional confirmation within {timeout.TotalSeconds}s " +
                  $"(receivedPunch={receivedPunch} receivedAck={receivedAck})");
    }
}
