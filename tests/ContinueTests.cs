/*
 * Checks /v1/continue in its two modes. The default mode builds the list from the bridge's
 * insights packet and, when there is none, says why. The legacy mode uses the Tautulli and Plex
 * stubs, skips finished series, and reports missing credentials when the API key is absent.
 */
using System.Text.Json.Nodes;

namespace RelayTests;

public class ContinueTests
{
    [Fact]
    public async Task Packet_ResolvesTheCanonicalIdentity_AndSaysWhyWhenThereIsNoList()
    {
        using var rig = new Rig();
        await rig.Up();

        // The mixed-case name must resolve to the packet's alice.
        var alice = JsonNode.Parse(await rig.Http.GetStringAsync("/v1/continue?user=aLiCe"))!;
        Assert.Equal("packet", (string?)alice["source"]);
        Assert.Equal("Next up - Harbour Lights S2E6", (string?)alice["items"]![0]!["reason"]!["sentence"]);
        Assert.Equal("100", (string?)alice["items"]![0]!["poster_key"]);

        var bob = JsonNode.Parse(await rig.Http.GetStringAsync("/v1/continue?user=bob"))!;
        // Bob has a packet but no continue list, while an unknown user has no packet at all, so
        // the two reasons differ.
        Assert.Equal("no_continue_block", (string?)bob["reason"]);
        var stranger = JsonNode.Parse(await rig.Http.GetStringAsync("/v1/continue?user=stranger"))!;
        Assert.Equal("no_history", (string?)stranger["reason"]);
    }

    [Fact]
    public async Task Legacy_NextEpisodeFromHistory_SkipsFinishedSeries_AndWantsCredentials()
    {
        using var rig = new Rig();
        // Ports come from Rig's shared counter, so they don't collide with the rig's own bridge,
        // relay and SSDP ports.
        int tautulli = Rig.Port(), plex = Rig.Port();
        await rig.StartBridge();
        await rig.Stub("tautulli", tautulli);
        await rig.Stub("plex", plex);
        string[] legacy = ["--Continue:LegacyLive=true", $"--Tautulli:BaseUrl=http://127.0.0.1:{tautulli}",
                           $"--Plex:BaseUrl=http://127.0.0.1:{plex}", "--Plex:Token=stub-plex-token"];
        await rig.StartRelay([.. legacy, "--Tautulli:ApiKey=stub-tautulli-key"]);

        var alice = JsonNode.Parse(await rig.Http.GetStringAsync("/v1/continue?user=alice"))!;
        Assert.Equal(["Next up - Harbour Lights S2E6", "Next up - Deep Field S2E1"],
            alice["items"]!.AsArray().Select(i => (string?)i!["reason"]!["sentence"]));
        Assert.Equal(5, (int)alice["items"]![0]!["reason"]!["evidence"]!["last_watched_episode"]!);
        Assert.Equal("finished:Short Run", (string?)alice["skipped"]![0]);

        // This restart omits only the Tautulli API key, which must yield missing_credentials
        // rather than a list.
        await rig.StartRelay(legacy);
        var missing = JsonNode.Parse(await rig.Http.GetStringAsync("/v1/continue?user=alice"))!;
        Assert.Equal("missing_credentials", (string?)missing["reason"]);
    }
}
