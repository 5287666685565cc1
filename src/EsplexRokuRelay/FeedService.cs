using System.Collections.Concurrent;
using System.Text.Json;

namespace EsplexRokuRelay;

/// <summary>
/// Refreshes the household session every 5 minutes, starting 5 s after launch.
/// A failed tick is logged and retried on the next one.
/// </summary>
public sealed class HouseholdEchoService : BackgroundService
{
    private readonly RelayAuth _auth;
    private readonly ILogger<HouseholdEchoService> _log;

    public HouseholdEchoService(RelayAuth auth, ILogger<HouseholdEchoService> log)
    {
        _auth = auth;
        _log  = log;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Cancelled before the first tick: exit without refreshing.
        try { await Task.Delay(TimeSpan.FromSeconds(5), ct); }
        catch { return; }

        while (!ct.IsCancellationRequested)
        {
            // Every failure, cancellation included, is only logged at Debug; the delay below is
            // what ends the loop on shutdown.
            try { await _auth.RefreshHouseholdAsync(ct); }
            catch (Exception e) { _log.LogDebug("household echo tick failed ({msg})", e.Message); }
            try { await Task.Delay(TimeSpan.FromMinutes(5), ct); }
            catch { break; }
        }
    }
}

/// <summary>
/// Polls the bridge's /v1/feed every RefreshSeconds (default 30) and keeps the
/// last GOOD payload cached (in memory and on disk). On a bridge fault the
/// last-good payload stays in place and the bridge is marked down. Identity
/// feeds that were requested once are refreshed after every successful poll.
/// </summary>
public sealed class RelayFeedService : BackgroundService
{
    private readonly ILogger<RelayFeedService> _log;
    private readonly IHttpClientFactory _http;
    private readonly IConfiguration _cfg;
    private string? _json;
    private DateTime? _fetchedUtc;
    private bool _bridgeUp;
    private readonly object _gate = new();
    private readonly ConcurrentDictionary<string, (string Json, DateTime Fetched)> _byUser = new();
    private readonly ConcurrentDictionary<string, (string Json, DateTime Fetched)> _byUserMood = new();

    public RelayFeedService(IConfiguration cfg, ILogger<RelayFeedService> log, IHttpClientFactory http)
    {
        _cfg        = cfg;
        _log        = log;
        _http       = http;
        var u = cfg.GetSection("Relay");
        // Both bases lose any trailing slash so "/v1/feed" joins cleanly and the poster rewrite
        // can cut off exactly Upstream.Length characters.
        Upstream    = (u["Upstream"] ?? "").TrimEnd('/');
        PublicBase  = (u["PublicBaseUrl"] ?? "").TrimEnd('/');
        CacheDir    = u["CacheDir"] ?? "/opt/esplex-roku-relay/cache";
    }

    public (string? Json, DateTime? FetchedUtc, bool BridgeUp) Last
    {
        // All three fields are read under one lock, so a payload is never paired with another
        // poll's time or bridge state.
        get { lock (_gate) return (_json, _fetchedUtc, _bridgeUp); }
    }
    public string Upstream { get; }
    public string PublicBase { get; }
    public string CacheDir { get; }

    /// <summary>`generated` from the cached feed (empty before the first
    /// prime or when the field is missing).</summary>
    public string Generation
    {
        get
        {
            // The feed is parsed on each read while holding _gate, so a slow parse also delays
            // Last and poll updates; malformed JSON or a non-string field gives "".
            lock (_gate)
            {
                if (_json is null) return "";
                try
                {
                    using var d = JsonDocument.Parse(_json);
                    return d.RootElement.TryGetProperty("generated", out var g)
                        && g.ValueKind == JsonValueKind.String
                        ? g.GetString() ?? "" : "";
                }
                catch { return ""; }
            }
        }
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Prime from disk so a relay restart doesn't hang on a slow bridge.
        try
        {
            var p = Path.Combine(CacheDir, "feed.json");
            if (File.Exists(p))
            {
                // A disk-primed feed carries the file's write time as its fetch time and reports
                // the bridge down until a poll succeeds.
                lock (_gate) { _json = File.ReadAllText(p); _fetchedUtc = File.GetLastWriteTimeUtc(p); _bridgeUp = false; }
                _log.LogInformation("primed from disk cache (age_s={age})", (int)(DateTime.UtcNow - File.GetLastWriteTimeUtc(p)).TotalSeconds);
            }
        }
        catch (Exception e) { _log.LogWarning("disk prime failed: {msg}", e.Message); }

        while (!ct.IsCancellationRequested)
        {
            try { await PollAsync(ct); }
            catch (Exception e) { _log.LogWarning("poll failed: {msg}", e.Message); }
            // Read on every pass, so a changed RefreshSeconds applies from the next wait; values
            // below 5 become 5, unparsable ones 30.
            var sec = int.TryParse(_cfg["Relay:RefreshSeconds"], out var s) ? Math.Max(5, s) : 30;
            await Task.Delay(TimeSpan.FromSeconds(sec), ct);
        }
    }

    public async Task PollAsync(CancellationToken ct)
    {
        try
        {
            // Values below 3 become 3; unparsable ones 10.
            var timeout = int.TryParse(_cfg["Relay:FeedTimeoutSeconds"], out var t) ? Math.Max(3, t) : 10;
            var cli = _http.CreateClient("upstream");
            cli.Timeout = TimeSpan.FromSeconds(timeout);
            using var resp = await cli.GetAsync(Upstream + "/v1/feed", ct);
            if (!resp.IsSuccessStatusCode)
            {
                // Only the flag changes; the cached payload and its fetch time stay.
                SetBridge(false);  // an HTTP fault IS a bridge-reachability reading
                _log.LogWarning("bridge /v1/feed -> HTTP {code} (serving last-good)", (int)resp.StatusCode);
                return;
            }
            var raw      = await resp.Content.ReadAsStringAsync(ct);
            // The bridge emits absolute poster_uri pointing at ITSELF; rewrite
            // that origin to the relay-public base before storing/serving.
            var rewritten = RewritePosterUris(raw);
            // Memory is updated before the disk write, so a failed write costs only the restart
            // copy; the new payload is already being served.
            lock (_gate) { _json = rewritten; _fetchedUtc = DateTime.UtcNow; _bridgeUp = true; }
            try { await File.WriteAllTextAsync(Path.Combine(CacheDir, "feed.json"), rewritten, ct); } catch { }
            _log.LogInformation("feed refreshed -> bridge up, feed cached");
            // Refresh every identity feed that has been requested before.
            foreach (var id in _byUser.Keys.ToArray())
            {
                // Identities are warmed one after another, so each slow one holds back the next
                // poll by up to FeedTimeoutSeconds.
                try { await GetForUserAsync(id); }
                catch (Exception e) { _log.LogWarning("feed[{id}] warm failed: {msg}", id, e.Message); }
            }
        }
        catch (Exception e)
        {
            // This catch also takes timeouts and cancellation, so PollAsync never throws and a
            // shutdown mid-poll marks the bridge down.
            SetBridge(false);
            _log.LogWarning("bridge unreachable: {msg} (serving last-good)", e.Message);
        }
    }

    /// <summary>Per-(identity,mood) feed, cached for MoodFeedTtlSeconds
    /// (default 90, at least 15). Forbidden is set when the bridge refuses
    /// the scope; no cached body is returned then.</summary>
    public async Task<(string? Json, DateTime? FetchedUtc, bool Forbidden)>
        GetForUserMoodAsync(string identity, string mood)
    {
        // Identities are trimmed and lower-cased so case variants share one cache entry; moods are
        // only trimmed, so their case still splits entries.
        var id = (identity ?? "").Trim().ToLowerInvariant();
        var m  = (mood ?? "").Trim();
        // A blank identity or mood returns at once, with no request and no refusal flag.
        if (id.Length == 0 || m.Length == 0) return (null, null, false);
        // Example: identity " Kid " with mood "calm" gives the key "kid|calm".
        var key = id + "|" + m;
        // Values below 15 become 15; unparsable ones 90.
        var ttl = int.TryParse(_cfg["Relay:MoodFeedTtlSeconds"], out var tr)
            ? Math.Max(15, tr) : 90;
        if (_byUserMood.TryGetValue(key, out var hit)
            && DateTime.UtcNow - hit.Fetched < TimeSpan.FromSeconds(ttl))
            return (hit.Json, hit.Fetched, false);
        try
        {
            var timeout = int.TryParse(_cfg["Relay:MoodFeedTimeoutSeconds"], out var tt)
                ? Math.Max(5, tt) : 22;
            var cli = _http.CreateClient("upstream");
            cli.Timeout = TimeSpan.FromSeconds(timeout);
            var moodUrl = $"{Upstream}/v1/feed?user={Uri.EscapeDataString(id)}&mood={Uri.EscapeDataString(m)}";
            // No cancellation token is passed, so only the client timeout (at least 5 s, default
            // 22) ends this request, whatever happens to the caller.
            using var resp = await cli.GetAsync(moodUrl, CancellationToken.None);
            if (!resp.IsSuccessStatusCode)
            {
                if (RelayScopeStats.IsRefusal(resp))
                {
                    _log.LogError("feed[{id}|{m}] SCOPE REFUSED by bridge (403 out_of_scope) — last-good WITHHELD", id, m);
                    // A refusal leaves any existing entry for this key in place; that entry was
                    // already past its TTL to reach this point.
                    return (null, null, true);
                }
                _log.LogWarning("feed[{id}|{m}] -> HTTP {code} (falling back to household row)",
                    id, m, (int)resp.StatusCode);
                return (null, null, false);
            }
            var raw      = await resp.Content.ReadAsStringAsync();
            var j        = RewritePosterUris(raw);
            var fetched = DateTime.UtcNow;
            _byUserMood[key] = (j, fetched);
            _log.LogInformation("feed[{id}|{m}] refreshed ({bytes} bytes)", id, m, j.Length);
            return (j, fetched, false);
        }
        catch (Exception e)
        {
            _log.LogWarning("feed[{id}|{m}] fetch failed: {msg}", id, m, e.Message);
            return (null, null, false);
        }
    }

    /// <summary>Per-identity feed, cached for UserFeedTtlSeconds (default 45,
    /// at least 5). Forbidden is set when the bridge refuses the scope; any
    /// other fault returns no body.</summary>
    public async Task<(string? Json, DateTime? FetchedUtc, bool Forbidden)>
        GetForUserAsync(string identity)
    {
        var id = (identity ?? "").Trim().ToLowerInvariant();
        if (id.Length == 0) return (null, null, false);
        // Values below 5 become 5, default 45; an entry exactly at TTL age is refetched.
        var ttl = int.TryParse(_cfg["Relay:UserFeedTtlSeconds"], out var tt) ? Math.Max(5, tt) : 45;
        if (_byUser.TryGetValue(id, out var hit)
            && DateTime.UtcNow - hit.Fetched < TimeSpan.FromSeconds(ttl))
            return (hit.Json, hit.Fetched, false);
        try
        {
            // Shares FeedTimeoutSeconds with the main poll: at least 3 s, default 10.
            var timeout = int.TryParse(_cfg["Relay:FeedTimeoutSeconds"], out var tt2) ? Math.Max(3, tt2) : 10;
            var cli = _http.CreateClient("upstream");
            cli.Timeout = TimeSpan.FromSeconds(timeout);
            var userFeedUrl = Upstream + "/v1/feed?user=" + Uri.EscapeDataString(id);
            // As above, only the client timeout ends this request.
            using var resp = await cli.GetAsync(userFeedUrl, CancellationToken.None);
            if (!resp.IsSuccessStatusCode)
            {
                if (RelayScopeStats.IsRefusal(resp))
                {
                    _log.LogError("feed[{id}] SCOPE REFUSED by bridge (403 out_of_scope) — last-good WITHHELD", id);
                    return (null, null, true);
                }
                _log.LogWarning("feed[{id}] -> HTTP {code} (falling back to last-good)",
                    id, (int)resp.StatusCode);
                return (null, null, false);
            }
            var raw      = await resp.Content.ReadAsStringAsync();
            var j        = RewritePosterUris(raw);
            var fetched = DateTime.UtcNow;
            _byUser[id] = (j, fetched);
            _log.LogInformation("feed[{id}] refreshed ({bytes} bytes)", id, j.Length);
            return (j, fetched, false);
        }
        catch (Exception e)
        {
            _log.LogWarning("feed[{id}] fetch failed: {msg}", id, e.Message);
            return (null, null, false);
        }
    }

    /// <summary>
    /// Parses the bridge feed JSON and rewrites every `poster_uri` (or `posterUri`)
    /// string that starts with the bridge's own origin (Upstream) to the
    /// relay-public base (PublicBase). Every other field is re-serialized as-is.
    /// </summary>
    private string RewritePosterUris(string raw)
    {
        // Invalid JSON throws here. In PollAsync that lands in the outer catch, so a malformed
        // body marks the bridge down and never replaces the last-good copy; the per-identity
        // fetches return no body instead.
        using var doc = JsonDocument.Parse(raw);
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms))
        {
            RewriteNode(w, doc.RootElement);
        }
        // The writer's using block must close before this read; disposing flushes its buffer into
        // ms, and reading earlier could return a truncated or empty document.
        return System.Text.Encoding.UTF8.GetString(ms.ToArray());

        // Serializes one parsed-JSON element, rewriting `poster_uri` origins in
        // place; everything else is re-serialized as-is.
        void RewriteNode(Utf8JsonWriter w, JsonElement el)
        {
            switch (el.ValueKind)
            {
                case JsonValueKind.Object:
                    w.WriteStartObject();
                    foreach (var p in el.EnumerateObject())
                    {
                        // Property order and any duplicate names are kept.
                        w.WritePropertyName(p.Name);
                        // Only string values under these two names are rewritten; any other value
                        // under them goes through RewriteNode like a normal field.
                        if (p.Value.ValueKind == JsonValueKind.String && p.Name is "poster_uri" or "posterUri")
                        {
                            var s = p.Value.GetString();
                            // Example: with Upstream U and a value of U + "/art/7.jpg", the stored
                            // value is PublicBase + "/art/7.jpg". The prefix match ignores case,
                            // and with no PublicBase configured the value is written unchanged.
                            if (s is { Length: > 0 } && s.StartsWith(Upstream, StringComparison.OrdinalIgnoreCase))
                                w.WriteStringValue(string.IsNullOrEmpty(PublicBase)
                                    ? s
                                    : PublicBase + s[Upstream.Length..]);
                            else
                                RewriteNode(w, p.Value);
                        }
                        else
                        {
                            RewriteNode(w, p.Value);
                        }
                    }
                    w.WriteEndObject();
                    break;
                case JsonValueKind.Array:
                    w.WriteStartArray();
                    foreach (var item in el.EnumerateArray()) RewriteNode(w, item);
                    w.WriteEndArray();
                    break;
                default:
                    // Primitives are copied verbatim, number text included.
                    el.WriteTo(w);
                    break;
            }
        }
    }

    public void SetBridge(bool up) { lock (_gate) _bridgeUp = up; }
}

/// <summary>
/// Last-known-good response cache, keyed by the request's URI (path + query).
/// Each entry keeps the body, its ETag and Cache-Control values, and the time
/// it was stored; a read never touches the network.
/// </summary>
public sealed class LastGoodCache
{
    private readonly ConcurrentDictionary<string, (string Body, string Etag, string CacheControl, DateTime StoredAt)> _m = new();
    public (string Body, string Etag, string CacheControl, DateTime StoredAt)? Get(string key) =>
        _m.TryGetValue(key, out var e) ? e : null;
    /// <summary>
    /// A second Put for the same key replaces the entry and its UTC StoredAt.
    /// </summary>
    public void Put(string key, string body, string etag, string cacheControl) =>
        _m[key] = (body, etag, cacheControl, DateTime.UtcNow);
    public int Count => _m.Count;
}

/// <summary>
/// Cache for GET /v1/home bodies, keyed by the query string:
/// (Json, ETag, moodMs, feedMs). Also tracks how many live home requests are
/// in flight so that prewarming yields to them.
/// </summary>
public sealed class HomeCache
{
    private readonly ConcurrentDictionary<string, (string Json, string Etag, int MoodMs, int FeedMs)> _m = new();
    private int _inflight;
    public (string Json, string Etag, int MoodMs, int FeedMs)? Get(string key) =>
        _m.TryGetValue(key, out var e) ? e : null;
    public void Put(string key, string json, string etag, int moodMs, int feedMs) =>
        _m[key] = (json, etag, moodMs, feedMs);
    /// <summary>
    /// Each MarkInFlight needs exactly one ClearInFlight; an unmatched mark keeps the count above
    /// zero and stops every later prewarm.
    /// </summary>
    public void MarkInFlight() => Interlocked.Increment(ref _inflight);
    public void ClearInFlight() => Interlocked.Decrement(ref _inflight);

    // Unix time of the last prewarm run.
    private long _lastPrewarmAt;

    /// <summary>Off-clock keep-warm: requests the home row for each identity and
    /// mood so the first open doesn't pay a cold compute, and fetches up to 20
    /// missing posters into the art cache. Skipped while a live request is in
    /// flight or when the last run started less than 120 s ago.</summary>
    public async Task Prewarm(string[] identities, string[] configuredMoods,
        IHttpClientFactory http, string publicBase, string artDir, CancellationToken ct)
    {
        // CompareExchange with equal values is an atomic read of the counter.
        if (Interlocked.CompareExchange(ref _inflight, 0, 0) > 0) return;
        // at most one run per 120 s window
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var last = Interlocked.Read(ref _lastPrewarmAt);
        if (now - last < 120) return;
        // The window is stamped when a run starts, so a run that yields, fails or warms nothing
        // still blocks the next one for 120 s.
        Interlocked.Exchange(ref _lastPrewarmAt, now);
        var sw = System.Diagnostics.Stopwatch.StartNew();
        int warmed = 0, posters = 0, failed = 0;
        var failures   = new List<string>();
        var moodsUsed  = new List<string>();

        // The outer try keeps an unexpected throw from skipping the summary line below.
        try
        {
        foreach (var user in identities)
        {
            // Configured moods apply to every identity; otherwise use the
            // identity's own ready tiles.
            var moods = configuredMoods.Length > 0
                ? configuredMoods
                : await TileIdsAsync(http, publicBase, user, ct);
            // Without configured moods, warm at most 3 'user:' tiles per identity.
            if (configuredMoods.Length == 0)
            {
                // Example: tiles [a, user:1, user:2, b, user:3, user:4] become [a, user:1, user:2,
                // b, user:3]; other tiles are never dropped.
                var kept = new List<string>();
                int users = 0;
                foreach (var mid in moods)
                {
                    if (mid.StartsWith("user:", StringComparison.OrdinalIgnoreCase))
                    { if (users >= 3) continue; users++; }
                    kept.Add(mid);
                }
                moods = kept.ToArray();
            }
            if (moods.Length == 0) continue;
            foreach (var mood in moods)
            {
                // The 90 s budget only ends the current identity's mood loop; each later identity
                // still makes its tile request and then stops at its first mood.
                if (sw.Elapsed.TotalSeconds > 90) break;
                // a live navigation request showed up — yield
                if (Interlocked.CompareExchange(ref _inflight, 0, 0) > 0) return;

                // Each attempted mood is listed once for the summary line.
                if (!moodsUsed.Contains(mood)) moodsUsed.Add(mood);
                try
                {
                    var cli = http.CreateClient();
                    cli.Timeout = TimeSpan.FromSeconds(30);
                    var url = publicBase + "/v1/home?device=roku-livingroom&mood=" + Uri.EscapeDataString(mood)
                              + "&kind=both&user=" + Uri.EscapeDataString(user)
                              + "&prewarm=1&mode=test";
                    using var r = await cli.GetAsync(url, ct);
                    // A non-success status counts as a failure and the next mood is tried.
                    if (!r.IsSuccessStatusCode) { failed++; failures.Add(((int)r.StatusCode)+":"+mood); continue; }
                    var body = await r.Content.ReadAsStringAsync(ct);
                    // Only count a mood the home reports as available.
                    using var doc = JsonDocument.Parse(body);
                    // A body without a mood object counts as neither warmed nor failed.
                    if (!doc.RootElement.TryGetProperty("mood", out var moodEl)
                        || moodEl.ValueKind != JsonValueKind.Object)
                        continue;
                    bool avail = moodEl.TryGetProperty("available", out var av)
                                 && av.ValueKind == JsonValueKind.True;
                    if (!avail) continue;
                    warmed++;
                    // Warm the row's posters from the body already fetched; a poster
                    // already in the on-disk art cache counts as warmed.
                    if (moodEl.TryGetProperty("items", out var all) && all.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var it in all.EnumerateArray())
                        {
                            // The 20-poster cap spans the whole run, not one mood, and posters
                            // already on disk use up the cap too.
                            if (posters >= 20) break;
                            if (it.TryGetProperty("poster_key", out var pk) && pk.ValueKind == JsonValueKind.String)
                            {
                                var key = pk.GetString();
                                if (!string.IsNullOrEmpty(key))
                                {
                                    if (File.Exists(Path.Combine(artDir, key + ".jpg"))) posters++;
                                    else
                                    {
                                        // cache-warm poster; failure here MUST NOT fail the mood warm.
                                        try
                                        {
                                            using var ac = http.CreateClient();
                                            ac.Timeout = TimeSpan.FromSeconds(15);
                                            // No token is passed, so a cancelled run still waits
                                            // out this fetch, up to 15 s.
                                            using var ar = await ac.GetAsync(publicBase + "/v1/art/" + Uri.EscapeDataString(key));
                                            if (ar.IsSuccessStatusCode) posters++;
                                        }
                                        catch { }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // never let one mood kill the whole prewarm run
                    failed++; failures.Add("err:"+mood+":"+e.GetType().Name);
                }
            }
        }
        }
        catch { }

        string line =
            $"[prewarm] warmed={warmed} posters={posters} elapsed_s={sw.Elapsed.TotalSeconds:F1} identities={string.Join(",", identities)} moods={string.Join(",", moodsUsed)} errors={failed}"
            + (failures.Count > 0 ? " failed=" + string.Join(" ", failures) : "");
        Console.WriteLine(line);
        try
        {
            // A failed append is ignored; the console line is already out.
            File.AppendAllText(
                Path.Combine(StateDir(), "prewarm.log"),
                DateTime.UtcNow.ToString("o") + " " + line + "\n");
        }
        catch { }
    }

    /// <summary>The ready mood-tile IDs from /v1/tailor for one identity, in
    /// order and without duplicates. [] on any failure.</summary>
    private static async Task<string[]> TileIdsAsync(IHttpClientFactory http,
        string publicBase, string user, CancellationToken ct)
    {
        try
        {
            var cli = http.CreateClient();
            cli.Timeout = TimeSpan.FromSeconds(15);
            // An empty identity sends no user parameter.
            var url = publicBase + "/v1/tailor?device=roku-livingroom&kind=both&mode=test"
                      + (user.Length > 0 ? "&user=" + Uri.EscapeDataString(user) : "");
            using var r = await cli.GetAsync(url, ct);
            if (!r.IsSuccessStatusCode) return Array.Empty<string>();
            var body = await r.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(body);
            if (!doc.RootElement.TryGetProperty("tiles", out var tiles)
                || tiles.ValueKind != JsonValueKind.Array)
                return Array.Empty<string>();
            var ids = new List<string>();
            foreach (var t in tiles.EnumerateArray())
            {
                if (t.ValueKind != JsonValueKind.Object) continue;
                if (!t.TryGetProperty("id", out var id)
                    || id.ValueKind != JsonValueKind.String) continue;
                var s = (id.GetString() ?? "").Trim();
                if (s.Length == 0) continue;
                // Ready tiles only: warming an empty tile is wasted work.
                bool avail = t.TryGetProperty("available", out var av)
                             && av.ValueKind == JsonValueKind.True;
                // The first occurrence wins, so the response's tile order is kept.
                if (avail && !ids.Contains(s)) ids.Add(s);
            }
            return ids.ToArray();
        }
        catch { return Array.Empty<string>(); }
    }

    private static string StateDir()
    {
        var d = Environment.GetEnvironmentVariable("RELAY_STATE_DIR") ?? "/opt/esplex-roku-relay/state";
        // Runs on every call; a failure here only shows up as the ignored append failure.
        try { Directory.CreateDirectory(d); } catch { }
        return d;
    }

}
