/*
 * Builds a per-identity "continue watching" list as a JSON string in a fixed wire shape, cached in
 * memory for 15 minutes. GetRawAsync first maps the caller's identity to a canonical user name
 * through a shared lowercased lookup table, which is filled from the upstream insights packet and
 * refreshed at most every 30 minutes. By default the items come from that user's packet "continue"
 * list. Only when Continue:LegacyLive is true does it compute next episodes itself, from Tautulli
 * watch history plus each series' Plex episode list. Both paths emit the same item fields and
 * reason code.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Lornerex.Plex.Relay;

// "Continue watching" engine.
//
// Resolves the requested identity to its canonical key, reads the insights packet's
// "continue" list, and emits the contract shape
//   { available, reason, items:[{ rating_key, series_key, series_title, season, episode,
//     episode_title, poster_key, reason:{code,evidence,sentence} }],
//     generated, source, total }
//
// LEGACY PATH (Continue:LegacyLive = true): the in-relay Tautulli+Plex
// computation (BuildAsync). Opt-in only; Continue:LegacyLive defaults to false.
public sealed class ContinueService
{
    private readonly IConfiguration _cfg;
    private readonly IHttpClientFactory _httpFactory;
    /// <summary>
    /// Result cache keyed by the trimmed raw identity, not the canonical name, so two spellings of
    /// one user are cached separately. Each entry keeps its creation time for the 15-minute
    /// freshness check.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string Json, DateTime At)> _cache = new();
    private readonly ConcurrentDictionary<string, string> _canon = new();   // lowercased family -> canonical plex_user
    /// <summary>
    /// Time of the last successful canon refresh; MinValue makes the first call always fetch.
    /// </summary>
    private DateTime _canonAt = DateTime.MinValue;
    public ContinueService(IConfiguration cfg, IHttpClientFactory http) { _cfg = cfg; _httpFactory = http; }

    public async Task<string> GetRawAsync(string identity)
    {
        // Blank or null identities share the "dflt" slot; no canonical name is resolved for them.
        var cacheKey = (identity ?? "").Trim();
        if (cacheKey.Length == 0) cacheKey = "dflt";
        // A hit younger than 15 minutes skips all upstream work, including cached "unavailable"
        // answers.
        if (_cache.TryGetValue(cacheKey, out var c) && DateTime.UtcNow - c.At < TimeSpan.FromMinutes(15)) return c.Json;

        var canonical = await ResolveCanonicalAsync(identity, cacheKey);

        // Read from the packet "continue" field. No in-relay Tautulli/Plex fetch.
        var legacyLive = bool.TryParse(_cfg["Continue:LegacyLive"], out var leg) && leg;
        // An empty canonical name (blank identity) never reaches the packet path and falls through
        // to the legacy branch.
        if (!legacyLive && canonical.Length > 0)
        {
            var onServer = await FromPacketAsync(canonical);
            // Null is a packet without a "continue" list: no_continue_block, cached for the full 15
            // minutes. A failed fetch throws out of here instead, and nothing is cached.
            if (onServer != null) { _cache[cacheKey] = (onServer, DateTime.UtcNow); return onServer; }
            // packet lacks "continue": honest empty, never a silent legacy fetch
            var none = "{\"available\":false,\"reason\":\"no_continue_block\",\"items\":[],\"total\":0}";
            // The empty answer is cached like a real one, so the packet is not asked again for 15
            // minutes.
            _cache[cacheKey] = (none, DateTime.UtcNow);
            return none;
        }

        // LEGACY: in-relay Tautulli + Plex computation; opt-in only.
        var tautulliKey = _cfg["Tautulli:ApiKey"] ?? "";
        var plexToken = _cfg["Plex:Token"] ?? "";
        var tautulliBase = (_cfg["Tautulli:BaseUrl"] ?? "http://203.0.113.10:8181").TrimEnd('/');
        var plexBase = (_cfg["Plex:BaseUrl"] ?? "http://203.0.113.10:32400").TrimEnd('/');
        string result;
        // Any missing credential or an empty canonical name yields a fixed "missing_credentials"
        // answer, which is cached like any other result.
        if (tautulliKey.Length == 0 || plexToken.Length == 0 || canonical.Length == 0)
            result = "{\"available\":false,\"reason\":\"missing_credentials\"}";
        else
            result = await BuildAsync(canonical, tautulliBase, tautulliKey, plexBase, plexToken);
        // Only completed results are cached; an exception from BuildAsync leaves the cache
        // untouched.
        _cache[cacheKey] = (result, DateTime.UtcNow);
        return result;
    }

    // identity (any production surface's lookup value) -> canonical plex_user,
    // case-insensitive family match against the packet's insights identities.
    private async Task<string> ResolveCanonicalAsync(string? identity, string cacheKey)
    {
        var trimmed = (identity ?? "").Trim();
        if (trimmed.Length == 0) return "";
        // An identity that is literally "dflt" collides with the blank-identity key and resolves
        // to empty as well.
        if (cacheKey == "dflt") return "";
        var upstream = (_cfg["Relay:Upstream"] ?? "").TrimEnd('/');
        // Refreshes the lookup table when it is empty or older than 30 minutes.
        if (_canon.Count == 0 || DateTime.UtcNow - _canonAt > TimeSpan.FromMinutes(30))
        {
            try
            {
                var hc = _httpFactory.CreateClient("upstream"); hc.Timeout = TimeSpan.FromSeconds(10);
                var pkt = await hc.GetStringAsync(upstream + "/v1/insights");
                using var pj = JsonDocument.Parse(pkt);
                // Keys are lowercased plex_user values and values keep the original casing, e.g.
                // "alice" -> "Alice". Entries without a non-empty string plex_user are skipped.
                var map = new Dictionary<string, string>();
                if (pj.RootElement.TryGetProperty("users", out var usersEl) && usersEl.ValueKind == JsonValueKind.Array)
                    foreach (var u in usersEl.EnumerateArray())
                        if (u.TryGetProperty("identity", out var idEl) && idEl.TryGetProperty("plex_user", out var pu) && pu.ValueKind == JsonValueKind.String)
                        {
                            var p = pu.GetString() ?? ""; if (p.Length > 0) map[p.ToLowerInvariant()] = p;
                        }
                // Merges into the shared table and never removes names, so users dropped from the
                // packet still resolve.
                foreach (var kv in map) _canon[kv.Key] = kv.Value;
                // Set only after a full parse; on any failure the catch below leaves the old table
                // and timestamp, so the next call retries the fetch.
                _canonAt = DateTime.UtcNow;
            }
            catch { }
        }
        // The exact lookup can only hit an identity that is already lowercase, since all keys are
        // lowercased.
        if (_canon.TryGetValue(trimmed, out var exact)) return exact;
        if (_canon.TryGetValue(trimmed.ToLowerInvariant(), out var lower)) return lower;
        // Unknown identities pass through unchanged, so the upstream query uses whatever the
        // caller sent.
        return trimmed;
    }

    // Fetch packet for the user and return its "continue" block as the wire contract
    // (JSON string) or null if the packet lacks the field; a failed fetch throws.
    private async Task<string?> FromPacketAsync(string canonical)
    {
        var upstream = (_cfg["Relay:Upstream"] ?? "").TrimEnd('/');
        string pkt;
        try
        {
            var hc = _httpFactory.CreateClient("upstream"); hc.Timeout = TimeSpan.FromSeconds(10);
            // The packet is requested for this one user; the response may still be the multi-user
            // form handled below.
            pkt = await hc.GetStringAsync(upstream + "/v1/insights?user=" + Uri.EscapeDataString(canonical));
        }
        catch (Exception ex) { Console.WriteLine("[continue] packet fetch failed: " + ex.Message); throw; }
        // A body that is not valid JSON throws here, and GetRawAsync caches nothing.
        using var doc = JsonDocument.Parse(pkt);
        var root = doc.RootElement;
        // An explicit "available": false wins over any "continue" content. Its reason is passed
        // through, or "unavailable" is used when none is given.
        if (root.TryGetProperty("available", out var av) && av.ValueKind == JsonValueKind.False)
        {
            var why = root.TryGetProperty("reason", out var rEl) ? rEl.ToString() : "unavailable";
            return "{\"available\":false,\"reason\":" + JsonSerializer.Serialize(why) + ",\"items\":[],\"total\":0}";
        }
        if (!root.TryGetProperty("continue", out var cont) || cont.ValueKind != JsonValueKind.Array)
        {
            // Resets to an Undefined element so the check below fails unless a users[] entry
            // supplies an array.
            cont = default;
            // packet may be multi-user; take the first users[] entry carrying "continue"
            if (root.TryGetProperty("users", out var usersEl) && usersEl.ValueKind == JsonValueKind.Array)
                foreach (var u in usersEl.EnumerateArray())
                    if (u.ValueKind == JsonValueKind.Object && u.TryGetProperty("continue", out var uContinue) && uContinue.ValueKind == JsonValueKind.Array)
                    { cont = uContinue; break; }
            // Only this case returns null, and the caller turns it into no_continue_block.
            if (cont.ValueKind != JsonValueKind.Array) return null;
        }
        // Each packet item is copied into the contract shape. Missing strings become "" and
        // missing numbers become 0 through I.
        var outArr = new JsonArray();
        foreach (var it in cont.EnumerateArray())
        {
            // build contract shape: reason.evidence/sentence from the item
            var o = new JsonObject
            {
                ["rating_key"] = it.TryGetProperty("rating_key", out var rk) ? rk.ToString() : "",
                ["series_key"] = it.TryGetProperty("series_key", out var sk) ? sk.ToString() : "",
                ["series_title"] = it.TryGetProperty("series_title", out var st) ? st.GetString() ?? "" : "",
                ["season"] = I(it, "season"),
                ["episode"] = I(it, "episode"),
                ["episode_title"] = it.TryGetProperty("episode_title", out var et) ? et.GetString() ?? "" : "",
            };
            // Poster art reuses the series key; no separate poster field is read from the packet.
            o["poster_key"] = o["series_key"]?.ToString() ?? "";
            o["reason"] = new JsonObject
            {
                ["code"] = "next_episode",
                ["evidence"] = new JsonObject
                {
                    ["last_watched_at"] = it.TryGetProperty("last_watched_at", out var lat) ? lat.ToString() : "",
                    ["series_plays"] = I(it, "series_plays"),
                },
                ["sentence"] = "Next up - " + o["series_title"] + " S" + (o["season"]?.ToString() ?? "0") + "E" + (o["episode"]?.ToString() ?? "0"),
            };
            // Example: series_title "Show", season 2, episode 5 gives the sentence "Next up - Show
            // S2E5".
            outArr.Add(o);
        }
        // An empty "continue" array gives available false with no reason field. A non-empty one
        // gives available true, and total equals the item count.
        var wire = new JsonObject
        {
            ["available"] = outArr.Count > 0,
            ["generated"] = DateTime.UtcNow.ToString("o"),
            ["source"] = "packet",
            ["items"] = outArr,
            ["total"] = outArr.Count,
        };
        return wire.ToJsonString();
    }

    // ---- LEGACY IN-RELAY COMPUTATION (opt-in via Continue:LegacyLive) ----
    private async Task<string> BuildAsync(string identity, string tautulliBase, string tautulliKey, string plexBase, string plexToken)
    {
        // History arrives newest first, so the first row seen for a series is its most recent
        // play.
        var hist = await FetchHistory(identity, tautulliBase, tautulliKey);
        var seenSeries = new HashSet<long>();
        var latest = new List<(long series, string title, int lastSeason, int lastEp, long rk, long watchedAt, long plays)>();
        foreach (var h in hist)
            if (!seenSeries.Contains(h.series)) { seenSeries.Add(h.series); latest.Add(h); }
        // At most 30 distinct series are considered, and each costs one Plex request below.
        latest = latest.Take(30).ToList();
        var outItems = new JsonArray();
        var skipped = new List<string>();
        foreach (var f in latest)
        {
            if (f.series <= 0) continue;
            // A Plex failure throws out of the whole build instead of skipping that series.
            var next = await NextEpisode(plexBase, plexToken, f.series, f.lastSeason, f.lastEp);
            // No later episode means the series is treated as finished and recorded under its
            // title.
            if (next == null) { skipped.Add("finished:" + f.title); continue; }
            var item = new JsonObject
            {
                ["rating_key"] = next.Value.key.ToString(),
                ["series_key"] = f.series.ToString(),
                ["series_title"] = f.title,
                ["season"] = next.Value.season,
                ["episode"] = next.Value.ep,
                ["episode_title"] = next.Value.title,
                ["poster_key"] = f.series.ToString(),
                ["reason"] = new JsonObject
                {
                    ["code"] = "next_episode",
                    ["evidence"] = new JsonObject { ["last_watched_season"] = f.lastSeason, ["last_watched_episode"] = f.lastEp,
                        ["last_watched_at"] = DateTimeOffset.FromUnixTimeSeconds(f.watchedAt).UtcDateTime.ToString("o"), ["series_plays"] = f.plays },
                    ["sentence"] = "Next up - " + f.title + " S" + next.Value.season + "E" + next.Value.ep,
                },
            };
            outItems.Add(item);
        }
        var resp = new JsonObject
        {
            ["available"] = outItems.Count > 0,
        };
        // With no items, the reason is the first skip, e.g. "finished:Show", or "no_series" if
        // nothing was skipped.
        if (outItems.Count == 0) resp["reason"] = skipped.Count > 0 ? skipped[0] : "no_series";
        resp["generated"] = DateTime.UtcNow.ToString("o");
        resp["items"] = outItems;
        // The skipped list is only emitted on this path; the packet path has no such field.
        if (skipped.Count > 0) { var sk = new JsonArray(); foreach (var f in skipped) sk.Add(f); resp["skipped"] = sk; }
        resp["total"] = outItems.Count;
        return resp.ToJsonString();
    }

    private async Task<List<(long series, string title, int lastSeason, int lastEp, long rk, long watchedAt, long plays)>> FetchHistory(string identity, string tautulliBase, string tautulliKey)
    {
        var outList = new List<(long, string, int, int, long, long, long)>();
        var hc = _httpFactory.CreateClient(); hc.Timeout = TimeSpan.FromSeconds(10);
        // Asks for up to 200 episode plays for the user, sorted by date descending.
        var url = $"{tautulliBase}/api/v2?apikey={Uri.EscapeDataString(tautulliKey)}&cmd=get_history&user={Uri.EscapeDataString(identity)}&media_type=episode&length=200&order_column=date&order_dir=desc";
        using var r = await hc.GetAsync(url);
        // Non-success status and unexpected JSON shapes both throw, so nothing partial is
        // returned.
        if (!r.IsSuccessStatusCode) throw new Exception("tautulli_http_" + (int)r.StatusCode);
        using var j = JsonDocument.Parse(await r.Content.ReadAsStringAsync());
        var root = j.RootElement;
        if (!root.TryGetProperty("response", out var resp) || !resp.TryGetProperty("data", out var data) ||
            !data.TryGetProperty("data", out var rows) || rows.ValueKind != JsonValueKind.Array) throw new Exception("tautulli_shape");
        foreach (var el in rows.EnumerateArray())
        {
            if (el.ValueKind == JsonValueKind.Null) continue;
            // Plays lacking a positive series or episode key are dropped.
            var series = L(el, "grandparent_rating_key"); var rk = L(el, "rating_key"); var started = L(el, "started");
            if (series <= 0 || rk <= 0) continue;
            var season = I(el, "parent_media_index"); var ep = I(el, "media_index");
            // group_count counts grouped plays and is clamped to at least 1; it becomes
            // series_plays.
            long groupCount = el.TryGetProperty("group_count", out var gcEl) && gcEl.ValueKind == JsonValueKind.Number ? Math.Max(1L, gcEl.GetInt64()) : 1L;
            if (groupCount <= 0) groupCount = 1;
            // Negative start times are clamped to 0, the Unix epoch.
            outList.Add((series, S(el, "grandparent_title"), season, ep, rk, Math.Max(0L, started), groupCount));
        }
        return outList;
    }

    private async Task<(long key, int season, int ep, string title)?> NextEpisode(string plexBase, string plexToken, long seriesKey, int lastSeason, int lastEp)
    {
        var hc = _httpFactory.CreateClient(); hc.Timeout = TimeSpan.FromSeconds(10);
        // allLeaves lists every episode of the series, so the next one can be chosen across
        // seasons.
        using var req = new HttpRequestMessage(HttpMethod.Get, plexBase + "/library/metadata/" + seriesKey + "/allLeaves");
        req.Headers.TryAddWithoutValidation("Accept", "application/json");
        req.Headers.TryAddWithoutValidation("X-Plex-Token", plexToken);
        using var r = await hc.SendAsync(req);
        if (!r.IsSuccessStatusCode) throw new Exception("plex_http_" + (int)r.StatusCode);
        using var j = JsonDocument.Parse(await r.Content.ReadAsStringAsync());
        // A response without a Metadata array is treated like a finished series.
        if (!j.RootElement.TryGetProperty("MediaContainer", out var mc) || !mc.TryGetProperty("Metadata", out var md) || md.ValueKind != JsonValueKind.Array) return null;
        (int s, int n, long rk, string title)? next = null;
        foreach (var it in md.EnumerateArray())
        {
            var season = I(it, "parentIndex"); var episode = I(it, "index");
            // Keeps only episodes strictly after the last watched one, then takes the smallest
            // season/episode pair. Example: last S2E5 with leaves S3E1, S2E7, S2E6 gives S2E6
            // whatever order they arrive in.
            if (season < lastSeason) continue;
            if (season == lastSeason && episode <= lastEp) continue;
            if (next == null || season < next.Value.s || (season == next.Value.s && episode < next.Value.n))
                next = (season, episode, V(it, "ratingKey"), S(it, "title"));
        }
        if (next == null) return null;
        return (next.Value.rk, next.Value.s, next.Value.n, next.Value.title);
    }

    /// <summary>
    /// Reads a JSON number as long, or 0 when it is missing or not a number.
    /// </summary>
    private static long L(JsonElement e, string n) { if (!e.TryGetProperty(n, out var v) || v.ValueKind != JsonValueKind.Number) return 0; return v.GetInt64(); }
    /// <summary>
    /// Accepts a number or a numeric string, since ratingKey may arrive in either form; anything
    /// else is 0.
    /// </summary>
    private static long V(JsonElement e, string n) { if (!e.TryGetProperty(n, out var v)) return 0; if (v.ValueKind == JsonValueKind.Number) return v.GetInt64(); if (v.ValueKind == JsonValueKind.String && long.TryParse(v.GetString(), out var x)) return x; return 0; }
    /// <summary>
    /// Reads an int from a number or numeric text. Out-of-range numbers, non-numeric text and
    /// missing keys all give 0.
    /// </summary>
    private static int I(JsonElement e, string n) { if (!e.TryGetProperty(n, out var v)) return 0; if (v.ValueKind == JsonValueKind.Number) { try { return v.GetInt32(); } catch { return 0; } } var s2 = v.ToString(); return s2.Length == 0 ? 0 : (int.TryParse(s2, out var i) ? i : 0); }
    /// <summary>
    /// Returns strings as-is, other kinds as their raw JSON text, and "" when the property is
    /// missing.
    /// </summary>
    private static string S(JsonElement e, string n) => !e.TryGetProperty(n, out var v) ? "" : (v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "") : v.ToString());
}
