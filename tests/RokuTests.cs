using System.Net;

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

        var refused = await rig.Http.PostAsync("/roku/keypress/Home?playerId=kitchen", null);
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.Contains("\"code\":-32003", await refused.Content.ReadAsStringAsync());
        Assert.Equal("kitchen", (string?)(await rig.Health())["roku"]!["last_refused_player"]);

        Assert.Equal(HttpStatusCode.OK, (await rig.Http.PostAsync("/roku/keypress/Home?playerId=Living-Room", null)).StatusCode);
        await roku.Logged("roku: keypress Home");
        var health = (await rig.Health())["roku"]!;
        Assert.Equal($"http://127.0.0.1:{ecp}", (string?)health["ecp_base"]);
        Assert.Equal("http://127.0.0.1:8324", (string?)health["companion_base"]);
        Assert.Equal(1, (int)health["candidates"]!);
        Assert.Equal(HttpStatusCode.NotFound, (await rig.Http.PostAsync("/roku/query/apps?playerId=den", null)).StatusCode);
    }

    [Fact]
    public async Task Action_WithNoRokuAnswering_Is503WithNoCandidates()
    {
        using var rig = new Rig();
        await rig.StartRelay();

        var reply = await rig.Http.PostAsync("/roku/launch/12?playerId=any", null);
        Assert.Equal(HttpStatusCode.ServiceUnavailable, reply.StatusCode);
        Assert.Equal(0, (int)(await rig.Health())["roku"]!["candidates"]!);
    }
}
