using System.Net;
using System.Net.Sockets;
using SmpEssentials.Services;

namespace SmpEssentials.Tests;

public class P2PNativeTests
{
    private static UdpClient LoopbackSocket() => new(new IPEndPoint(IPAddress.Loopback, 0));

    private static IPEndPoint EndPointOf(UdpClient socket) => (IPEndPoint)socket.Client.LocalEndPoint!;

    [Fact]
    public async Task Two_peers_punching_each_other_confirm_the_link()
    {
        using var a = LoopbackSocket();
        using var b = LoopbackSocket();

        var results = await Task.WhenAll(
            P2PNative.AttemptPunchAsync(a, EndPointOf(b), "invite-42", TimeSpan.FromSeconds(5)),
            P2PNative.AttemptPunchAsync(b, EndPointOf(a), "invite-42", TimeSpan.FromSeconds(5)));

        Assert.All(results, result => Assert.True(result.Success, result.Detail));
    }

    [Fact]
    public async Task A_silent_peer_fails_after_the_timeout()
    {
        using var a = LoopbackSocket();
        using var silent = LoopbackSocket();

        var result = await P2PNative.AttemptPunchAsync(a, EndPointOf(silent), "invite-42", TimeSpan.FromSeconds(1));

        Assert.False(result.Success);
        Assert.False(result.ReceivedPunch);
        Assert.False(result.ReceivedAck);
    }
}
