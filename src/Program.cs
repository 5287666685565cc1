/*
 * Starts the relay web host. It registers an auth handler on the "upstream" client, shared
 * singletons and background services, then enrols with the bridge before mapping the routes. Feed,
 * home, tailor, art and continue requests are answered through RelayFeedService, ContinueService
 * and local caches. When the bridge fails, a route falls back to its last-good, stored or disk
 * copy. When a row or response is flagged as a scope refusal, it answers 403 instead of falling
 * back. /roku forwards ECP POSTs to a discovered player after an allowlist check, and /health
 * reports the state these parts share.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using BbPlexRelay;
using EsplexRokuRelay;

var builder = WebApplication.CreateBuilder(args);
var cfg = builder.Configuration;

builder.Services.AddTransient<RelayAuthHandler>();
// Every bridge call but enrolment goes through "upstream", so it carries the bearer.
builder.Services.AddHttpClient("upstream").AddHttpMessageHandler<RelayAuthHandler>();
builder.Services.AddSingleton<RelayAuth>();
builder.Services.AddSingleton<SsdpState>();
builder.Services.AddSingleton<RelayFeedService>();
// The hosted service is resolved from the registered singleton. The background poller and the
// routes that inject RelayFeedService therefore share one instance, with its Last, Generation and
// caches.
builder.Services.AddHostedService(sp => sp.GetRequiredService<RelayFeedService>());
builder.Services.AddSingleton<ContinueService>();
builder.Services.AddSingleton<LastGoodCache>();
builder.Services.AddSingleton<HomeCache>();
builder.Services.AddHostedService<SsdpResponder>();
builder.Services.AddHostedService<HouseholdEchoService>();
builder.Services.AddHostedService<PrewarmService>();
// The allowlist lives in static RokuState and is set from configuration before the host is built,
// so /roku and /health see it from the first request.
RokuState.SetAllowlist(cfg["Roku:ServiceAllowlist"]);

var app = builder.Build();
// Resolving the service here builds the singleton early. Its cache directory then exists before
// enrolment, before the hosted services start at app.Run, and before any route writes into it.
Directory.CreateDirectory(app.Services.GetRequiredService<RelayFeedService>().CacheDir);
// A failed enrolment is only logged by RelayAuth; the relay still starts and serves last-good.
await app.Services.GetRequiredService<RelayAuth>().EnsureEnrolledAsync();

// The tick fields are read with Interlocked.Read because background services write them. Utc turns
// 0, meaning never, into null.
app.MapGet("/health", (RelayFeedService feed, RelayAuth auth, SsdpState ssdp) =>
{
    var last = feed.Last;
    var roku = RokuState.Discovery;
    return Results.Json(new
    {
        feed = new { bridge_up = last.BridgeUp, fetched_utc = last.FetchedUtc, generation = feed.Generation },
        auth = new
        {
            enrolled = auth.Enrolled, last_enroll_ok = auth.LastEnrollOk, household_id = auth.HouseholdId,
            declared_household_id = auth.DeclaredHouseholdId, household_mismatch = auth.HouseholdMismatch,
            reenrolled = auth.Reenrolled, scope_devices = auth.ScopeDevices, scope_users = auth.ScopeUsers,
            scope_source = auth.ScopeSource,
        },
        scope_refusals = RelayScopeStats.Refusals,
        ssdp = new { listening = ssdp.Listening, port = ssdp.Port, last_query_utc = Utc(Interlocked.Read(ref ssdp.LastQueryUtcTicks)) },
        roku = new
        {
            ecp_base = roku.EcpBase, companion_base = roku.CompanionBase, candidates = roku.CandidateCount,
            last_discovery_utc = Utc(Interlocked.Read(ref roku.LastDiscoveryUtcTicks)),
            allowlist_count = RokuState.AllowlistCount, last_kept_player = RokuState.LastKeptPlayer,
            last_refused_player = RokuState.LastRefusedPlayer,
        },
    });
});

// With a user, a refused row gives 403 and a row with no JSON falls through to the shared feed.
// Without a user the shared feed is served, and 503 means Last holds no payload yet.
app.MapGet("/v1/feed", async (string? user, RelayFeedService feed) =>
{
    if (!string.IsNullOrWhiteSpace(user))
    {
        var row = await feed.GetForUserAsync(user);
        if (row.Forbidden) return Refused();
        if (row.Json is not null) return Results.Content(row.Json, "application/json");
    }
    var json = feed.Last.Json;
    return json is null ? Results.StatusCode(503) : Results.Content(json, "application/json");
});

app.MapGet("/v1/home", async (HttpContext ctx, string? user, string? mood, string? prewarm,
    RelayFeedService feed, HomeCache home) =>
{
    // Prewarm's own requests are not live, so they don't make the prewarm yield to itself.
    var live = prewarm != "1";
    if (live) home.MarkInFlight();
    // The finally clears the in-flight mark on every exit, including the 403 and 503 returns and
    // any exception.
    try
    {
        // The raw query string is the stored-row key. "?user=alice&mood=calm" and the same pair in
        // the other order are separate entries, and so is a request that adds prewarm=1.
        var key = ctx.Request.QueryString.Value ?? "";
        var sw = Stopwatch.StartNew();
        // The two rows are awaited one after the other and timed separately. The durations go into
        // Server-Timing and are stored with the body.
        var moodRow = await feed.GetForUserMoodAsync(user ?? "", mood ?? "");
        var moodMs = (int)sw.ElapsedMilliseconds;
        sw.Restart();
        var feedRow = await feed.GetForUserAsync(user ?? "");
        var feedMs = (int)sw.ElapsedMilliseconds;
        // Refusal is checked before any fallback, so an out-of-scope user never receives a stored
        // row.
        if (moodRow.Forbidden || feedRow.Forbidden) return Refused();
        // The stored row is used only when both rows are missing. With one row present, a fresh
        // body is built using the defaults below.
        if (moodRow.Json is null && feedRow.Json is null)
        {
            var hit = home.Get(key);
            return hit is { } h ? Home(ctx, h.Json, h.Etag, h.MoodMs, h.FeedMs) : Results.StatusCode(503);
        }
        // A missing mood row becomes an unavailable, empty mood. A missing user feed falls back to
        // the shared feed, then to JSON null.
        var body = "{\"mood\":" + (moodRow.Json ?? "{\"available\":false,\"items\":[]}")
                   + ",\"feed\":" + (feedRow.Json ?? feed.Last.Json ?? "null") + "}";
        // The ETag is the first 16 hex digits of the body's SHA-256, quoted. The same body always
        // gives the same tag, so a conditional request can also get 304 from a stored row.
        var etag = "\"" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(body)))[..16] + "\"";
        home.Put(key, body, etag, moodMs, feedMs);
        return Home(ctx, body, etag, moodMs, feedMs);
    }
    finally
    {
        if (live) home.ClearInFlight();
    }
});

app.MapGet("/v1/tailor", async (HttpContext ctx, IHttpClientFactory http, RelayFeedService feed, LastGoodCache lastGood) =>
{
    // Path plus query string is both the upstream path and the last-good key, so each distinct
    // query is cached on its own.
    var key = ctx.Request.Path + ctx.Request.QueryString;
    try
    {
        using var resp = await http.CreateClient("upstream").GetAsync(feed.Upstream + key, ctx.RequestAborted);
        // A scope refusal returns before last-good is consulted, so an out-of-scope caller gets no
        // cached tiles.
        if (RelayScopeStats.IsRefusal(resp)) return Refused();
        // Only successful bodies replace last-good, stored with their ETag and Cache-Control. An
        // empty string stands for a header the bridge did not send, and no header is set for it
        // when replaying.
        if (resp.IsSuccessStatusCode)
            lastGood.Put(key, await resp.Content.ReadAsStringAsync(ctx.RequestAborted),
                resp.Headers.ETag?.ToString() ?? "", resp.Headers.CacheControl?.ToString() ?? "");
        else
            app.Logger.LogWarning("tailor: bridge -> HTTP {code} (serving last-good)", (int)resp.StatusCode);
    }
    catch (Exception e) when (!ctx.RequestAborted.IsCancellationRequested)
    {
        app.Logger.LogWarning("tailor: bridge unreachable: {msg} (serving last-good)", e.Message);
    }
    // Gives 502 only when this exact path and query has never succeeded.
    if (lastGood.Get(key) is not { } entry) return Results.StatusCode(502);
    if (entry.Etag.Length > 0) ctx.Response.Headers.ETag = entry.Etag;
    if (entry.CacheControl.Length > 0) ctx.Response.Headers.CacheControl = entry.CacheControl;
    return Results.Content(entry.Body, "application/json");
});

app.MapGet("/v1/art/{key}", async (string key, IHttpClientFactory http, RelayFeedService feed) =>
{
    // Posters are kept as cache/art/<key>.jpg. The bridge is asked only when that file is missing,
    // so each key is fetched once and afterwards served from disk, even with the bridge down.
    var path = Path.GetFullPath(Path.Combine(feed.CacheDir, "art", key + ".jpg"));
    if (!File.Exists(path))
    {
        using var resp = await http.CreateClient("upstream").GetAsync(feed.Upstream + "/v1/art/" + Uri.EscapeDataString(key));
        // A failed fetch writes nothing, so the next request for the key asks the bridge again.
        if (!resp.IsSuccessStatusCode) return Results.NotFound();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await File.WriteAllBytesAsync(path, await resp.Content.ReadAsByteArrayAsync());
    }
    return Results.File(path, "image/jpeg");
});

app.MapGet("/v1/continue", async (string? user, ContinueService cont) =>
    Results.Content(await cont.GetRawAsync(user ?? ""), "application/json"));

// The catch-all keeps slashes, so POST /roku/keypress/Home is sent to ecpBase + "/keypress/Home".
app.MapPost("/roku/{**ecp}", async (string ecp, string? playerId, IHttpClientFactory http) =>
{
    if (!RokuState.Allows(playerId))
        return Results.Json(new { error = new { code = -32003, message = "service not in Roku:ServiceAllowlist" } }, statusCode: 403);
    // Discovery runs on demand only while no ECP base is known. If it still finds none, the 503
    // reports how many candidates were seen.
    if (RokuState.Discovery.EcpBase.Length == 0) await RokuState.EnsureDiscoveredOnceAsync();
    var ecpBase = RokuState.Discovery.EcpBase;
    if (ecpBase.Length == 0)
        return Results.Json(new { error = "roku_not_found", candidates = RokuState.Discovery.CandidateCount }, statusCode: 503);
    // The unnamed client lacks RelayAuthHandler, so the bearer is not sent to the player. Only the
    // player's status code is passed back.
    using var resp = await http.CreateClient().PostAsync(ecpBase + "/" + ecp, null);
    return Results.StatusCode((int)resp.StatusCode);
});

app.Run();

static DateTime? Utc(long ticks) => ticks == 0 ? null : new DateTime(ticks, DateTimeKind.Utc);

static IResult Refused() => Results.Json(new { error = "out_of_scope" }, statusCode: 403);

// Headers are set before the check, so a 304 still carries the ETag and Server-Timing.
// If-None-Match must equal the tag exactly, so a list of tags or a weak tag gets the full body.
static IResult Home(HttpContext ctx, string body, string etag, int moodMs, int feedMs)
{
    ctx.Response.Headers.ETag = etag;
    ctx.Response.Headers["Server-Timing"] = $"mood;dur={moodMs}, feed;dur={feedMs}";
    return ctx.Request.Headers.IfNoneMatch == etag
        ? Results.StatusCode(304)
        : Results.Content(body, "application/json");
}
