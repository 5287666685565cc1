/*
 * Checks relay startup through the Rig: health reports enrolment and an SSDP listener. The SSDP
 * responder ignores other search targets, answers its own and records when it was queried.
 */
namespace RelayTests;

public class StartTests
{
    [Fact]
    public async Task Start_EnrolsPollsAndAnswersHealth()
    {
        using var rig = new Rig();
        await rig.Up();

        var health = await rig.Health();
        Assert.True((bool)health["auth"]!["enrolled"]!);
        Assert.Equal("hh-harbour", (string?)health["auth"]!["household_id"]);
        Assert.True((bool)health["ssdp"]!["listening"]!);
    }

    [Fact]
    public async Task Ssdp_AnswersOnlyItsOwnSearchTarget_AndStampsTheQuery()
    {
        using var rig = new Rig();
        await rig.StartRelay("--Relay:AdvertiseIp=http://127.0.0.1:" + rig.RelayPort);
        await rig.HealthSays(h => (bool)h["ssdp"]!["listening"]!);

        // A foreign search target gets no reply and leaves last_query_utc null, so only matching
        // queries are stamped.
        Assert.Null(await Rig.Ssdp(rig.SsdpPort, "roku:ecp"));
        Assert.Null((await rig.Health())["ssdp"]!["last_query_utc"]);

        var reply = await Rig.Ssdp(rig.SsdpPort, "urn:esplex-companion:relay");
        Assert.NotNull(reply);
        Assert.Contains("ST: urn:esplex-companion:relay\r\n", reply);
        // LOCATION is the AdvertiseIp set at startup with "/" appended.
        Assert.Contains($"LOCATION: http://127.0.0.1:{rig.RelayPort}/\r\n", reply);
        Assert.NotNull((await rig.Health())["ssdp"]!["last_query_utc"]);
    }
}
