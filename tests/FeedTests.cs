/*
 * Drives the relay's feed-facing routes through Rig. It covers the shared feed with its disk copy
 * and 503 before any payload, and per-user feed caching by TTL. It also covers the home row's
 * ETag, Server-Timing and stored fallback, tailor's last-good replay, the art file cache, and the
 * prewarm run's log and posters.
 */
using System.Net;
using System.Text.Json.Nodes;

namespace RelayTests;

public class FeedTests
{
    [Fact]
    public async Task Feed_RewritesPosters_CachesToDisk_AndARestartWithoutBridgeServesTheDiskCopy()
    {
        using var rig = new Rig();
        await rig.Up();

        var feed = await rig.Http.GetStringAsync("/v1/feed");
        // Poster URIs point at the relay's own art route, not at the bridge origin the stub wrote
        // into them.
        Assert.Equal($"http://127.0.0.1:{rig.RelayPort}/v1/art/news", (string?)JsonNode.Parse(feed)!["items"]![0]!["poster_uri"]);
        Assert.Equal(feed, File.ReadAllText(Path.Combine(rig.Dir, "cache", "feed.json")));

        // With the bridge stopped and the relay restarted, the feed must come from the disk copy,
        // byte for byte. Health reports the bridge down and the payload's generated value as the
        // generation.
        rig.Stop(rig.Bridge!);
        await rig.StartRelay();
        Assert.Equal(feed, await rig.Http.GetStringAsync("/v1/feed"));
        var health = await rig.Health();
        Assert.False((bool)health["feed"]!["bridge_up"]!);
        Assert.Equal((string?)JsonNode.Parse(feed)!["generated"], (string?)health["feed"]!["generation"]);
    }

    [Fact]
    public async Task Feed_BeforeAnyPayload_Is503()
    {
        // No bridge is started, so the relay never has a payload.
        using var rig = new Rig();
        await rig.StartRelay();
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await rig.Http.GetAsync("/v1/feed")).StatusCode);
    }

    [Fact]
    public async Task UserFeed_IsTheIdentitysOwn_CachedForItsTtl_AndWarmedByEachPoll()
    {
        using var rig = new Rig();
        // A 5 s TTL matches Rig's 5 s refresh, so a poll re-warms the entry.
        await rig.Up("--Relay:UserFeedTtlSeconds=5");
        var relay = rig.Relay!;

        var first = JsonNode.Parse(await rig.Http.GetStringAsync("/v1/feed?user=Alice"))!;
        Assert.Equal("Deep Field", (string?)first["items"]![0]!["title"]);
        // "Alice" and "alice" share one cache entry: two requests log one refresh. A second
        // refresh is then awaited with no further request, coming from the poll.
        await rig.Http.GetStringAsync("/v1/feed?user=alice");
        Assert.Equal(1, relay.Count("feed[alice] refreshed"));

        await relay.Logged("feed[alice] refreshed", times: 2);
    }

    [Fact]
    public async Task Home_BuildsMoodAndFeedRows_WithEtagAndTimings_AndRefusesOutOfScope()
    {
        using var rig = new Rig();
        await rig.Up();

        var calm = await rig.Http.GetAsync("/v1/home?user=alice&mood=calm");
        var body = JsonNode.Parse(await calm.Content.ReadAsStringAsync())!;
        Assert.True((bool)body["mood"]!["available"]!);
        Assert.Equal(2, body["mood"]!["items"]!.AsArray().Count);
        Assert.Equal("Deep Field", (string?)body["feed"]!["items"]![0]!["title"]);
        Assert.Matches(@"^mood;dur=\d+, feed;dur=\d+$", calm.Headers.GetValues("Server-Timing").Single());

        var bold = JsonNode.Parse(await rig.Http.GetStringAsync("/v1/home?user=alice&mood=bold"))!;
        Assert.Equal("Storm Front", (string?)bold["mood"]!["items"]![0]!["title"]);
        // An unknown mood still returns a body: the mood is unavailable and the feed row is filled
        // in.
        var unknown = JsonNode.Parse(await rig.Http.GetStringAsync("/v1/home?user=alice&mood=nope"))!;
        Assert.False((bool)unknown["mood"]!["available"]!);
        Assert.Equal("Deep Field", (string?)unknown["feed"]!["items"]![0]!["title"]);

        var again = new HttpRequestMessage(HttpMethod.Get, "/v1/home?user=alice&mood=calm");
        again.Headers.TryAddWithoutValidation("If-None-Match", calm.Headers.ETag!.ToString());
        // Sending back the first response's ETag for the same query gives 304.
        Assert.Equal(HttpStatusCode.NotModified, (await rig.Http.SendAsync(again)).StatusCode);

        Assert.Equal(HttpStatusCode.Forbidden, (await rig.Http.GetAsync("/v1/home?user=outsider&mood=calm")).StatusCode);
    }

    [Fact]
    public async Task Home_WithTheBridgeGone_ServesTheStoredRowWithItsTimings_Else503()
    {
        using var rig = new Rig();
        await rig.Up("--Relay:MoodFeedTtlSeconds=15", "--Relay:UserFeedTtlSeconds=5");
        var live = await rig.Http.GetAsync("/v1/home?user=alice&mood=calm");
        var body = await live.Content.ReadAsStringAsync();

        rig.Stop(rig.Bridge!);
        // Waiting 16 s outlasts both TTLs set above. With the bridge stopped, the stored home row,
        // timings included, is what is served.
        await Task.Delay(TimeSpan.FromSeconds(16));
        var stored = await rig.Http.GetAsync("/v1/home?user=alice&mood=calm");
        Assert.Equal(body, await stored.Content.ReadAsStringAsync());
        Assert.Equal(live.Headers.GetValues("Server-Timing"), stored.Headers.GetValues("Server-Timing"));
        // Bob's home row was never stored, since only alice was requested, so the relay has
        // nothing to fall back on.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await rig.Http.GetAsync("/v1/home?user=bob&mood=calm")).StatusCode);
    }

    [Fact]
    public async Task Tailor_IsStoredAsLastGood_AndServedFromItWhenTheBridgeIsGone()
    {
        using var rig = new Rig();
        await rig.Up();

        var live = await rig.Http.GetAsync("/v1/tailor?user=alice&kind=both");
        var tiles = await live.Content.ReadAsStringAsync();
        // Tiles follow the order of alice's moods in the data file, and a mood with an empty list
        // is unavailable.
        Assert.Equal("""{"tiles":[{"id":"calm","available":true},{"id":"bold","available":true},{"id":"quiet","available":false}]}""", tiles);
        Assert.Equal(HttpStatusCode.Forbidden, (await rig.Http.GetAsync("/v1/tailor?user=outsider")).StatusCode);

        rig.Stop(rig.Bridge!);
        // The same path and query, kind=both included, is the last-good key, so the tiles, ETag
        // and Cache-Control are replayed. Bob was never fetched, which gives 502.
        var stored = await rig.Http.GetAsync("/v1/tailor?user=alice&kind=both");
        Assert.Equal(tiles, await stored.Content.ReadAsStringAsync());
        Assert.Equal(live.Headers.ETag, stored.Headers.ETag);
        Assert.Equal("max-age=60", stored.Headers.CacheControl!.ToString());
        Assert.Equal(HttpStatusCode.BadGateway, (await rig.Http.GetAsync("/v1/tailor?user=bob")).StatusCode);
    }

    [Fact]
    public async Task Art_IsFetchedOnceIntoTheArtCache_AndABridgeMissIs404()
    {
        using var rig = new Rig();
        await rig.Up();

        var bytes = await rig.Http.GetByteArrayAsync("/v1/art/news");
        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(rig.Dir, "cache", "art", "news.jpg")));
        // "short" is not in the bridge's art list, so the relay answers 404 and caches no file.
        Assert.Equal(HttpStatusCode.NotFound, (await rig.Http.GetAsync("/v1/art/short")).StatusCode);

        rig.Stop(rig.Bridge!);
        Assert.Equal(bytes, await rig.Http.GetByteArrayAsync("/v1/art/news"));
    }

    [Fact]
    public async Task Prewarm_WarmsEachReadyTileAndItsPosters_AndLogsTheRun()
    {
        using var rig = new Rig();
        // Limiting scope to alice makes the prewarm run's identities exactly alice.
        await rig.Up("--Relay:ScopeUsers=alice");
        var relay = rig.Relay!;
        // A live home request, refused here, must not leave the prewarm yielding to it.
        Assert.Equal(HttpStatusCode.Forbidden, (await rig.Http.GetAsync("/v1/home?user=outsider&mood=calm")).StatusCode);

        await relay.Logged("[prewarm] ");
        var line = relay.Output.Split('\n').Single(l => l.StartsWith("[prewarm] "));
        // The two warmed tiles are calm and bold, the available ones. Their posters are the three
        // files checked below.
        Assert.StartsWith("[prewarm] warmed=2 posters=3 ", line);
        Assert.Contains("identities=alice moods=calm,bold errors=0", line);
        // The relay runs with RELAY_STATE_DIR set to the test directory, so prewarm.log is read
        // from there.
        Assert.Contains(line.Trim(), File.ReadAllText(Path.Combine(rig.Dir, "prewarm.log")));
        Assert.Equal(["field.jpg", "rivers.jpg", "storm.jpg"],
            Directory.GetFiles(Path.Combine(rig.Dir, "cache", "art")).Select(Path.GetFileName).Order());
    }
}
