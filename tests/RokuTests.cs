/*
 * Exercises the relay's Roku forwarding end to end. A Rig starts the relay with command-line
 * overrides, and each test posts /roku/... actions over HTTP. Each test then reads the "roku"
 * section of the health JSON to see what discovery and the allowlist recorded. The second test
 * plays the Roku itself on the SSDP multicast group, so it needs UDP 1900 too.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace RelayTests;

// The Roku stand-in takes UDP 1900, so these run one after another.
public class RokuTests
{
    [Fact]
    public async Task Action_RefusesServicesOutsideTheAllowlist_DiscoversTheRoku_AndForwardsToItsEcp()
    {
        using var rig = new Rig();
        int ecp = Rig.Port();
        var roku = await rig.Stub("roku", ecp);
        await rig.StartRelay("--Roku:ServiceAllowlist=living-room,den");

        // kitchen is not in the allowlist, so the relay refuses it before any discovery and
        // records it as last_refused_player.
        var refused = await rig.Http.PostAsync("/roku/keypress/Home?playerId=kitchen", null);
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.Contains("\"code\":-32003", await refused.Content.ReadAsStringAsync());
        Assert.Equal("kitchen", (string?)(await rig.Health())["roku"]!["last_refused_player"]);

        // The allowlist holds "living-room" but the request says "Living-Room", so this passing
        // shows that player names are compared without regard to case.
        Assert.Equal(HttpStatusCode.OK, (await rig.Http.PostAsync("/roku/keypress/Home?playerId=Living-Room", null)).StatusCode);
        await roku.Logged("roku: keypress Home");
        var health = (await rig.Health())["roku"]!;
        Assert.Equal($"http://127.0.0.1:{ecp}", (string?)health["ecp_base"]);
        Assert.Equal("http://127.0.0.1:8324", (string?)health["companion_base"]);
        Assert.Equal(1, (int)health["candidates"]!);
        // den is allowlisted, and a refusal would be 403, so this 404 comes from the query/apps
        // path itself.
        Assert.Equal(HttpStatusCode.NotFound, (await rig.Http.PostAsync("/roku/query/apps?playerId=den", null)).StatusCode);
    }

    [Fact]
    public async Task Action_WithNoRokuAnswering_Is503WithNoCandidates_ButALateAnswerToTheFirstProbeCounts()
    {
        using var rig = new Rig();
        await rig.StartRelay();

        var reply = await rig.Http.PostAsync("/roku/launch/12?playerId=any", null);
        Assert.Equal(HttpStatusCode.ServiceUnavailable, reply.StatusCode);
        Assert.Equal(0, (int)(await rig.Health())["roku"]!["candidates"]!);

        // A Roku that answers only the first probe, 1.9 s later (within its MX of 2), after the second probe has gone out.
        using var udp = new UdpClient(AddressFamily.InterNetwork);
        udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        // ReuseAddress lets this socket share port 1900 so that it hears the relay's multicast
        // probes.
        udp.Client.Bind(new IPEndPoint(IPAddress.Any, 1900));
        udp.JoinMulticastGroup(IPAddress.Parse("239.255.255.250"));
        var late = Task.Run(async () =>
        {
            // Only the first probe is read; the reply goes back to that probe's source endpoint.
            var query = await udp.ReceiveAsync();
            await Task.Delay(1900);
            await udp.SendAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nST: roku:ecp\r\nLOCATION: http://127.0.0.1:1/\r\n\r\n"), query.RemoteEndPoint);
        });
        await rig.Http.PostAsync("/roku/launch/12?playerId=any", null);
        await late;
        Assert.Equal("http://127.0.0.1:1", (string?)(await rig.Health())["roku"]!["ecp_base"]);
    }
}
