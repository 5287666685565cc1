namespace EsplexRokuRelay;

/// <summary>
/// Runs HomeCache.Prewarm for the declared scope users every 120 s, starting 5 s after launch,
/// against the relay's own public base.
/// </summary>
public sealed class PrewarmService : BackgroundService
{
    private readonly HomeCache _home;
    private readonly RelayAuth _auth;
    private readonly RelayFeedService _feed;
    private readonly IHttpClientFactory _http;
    private readonly string[] _moods;

    public PrewarmService(HomeCache home, RelayAuth auth, RelayFeedService feed, IHttpClientFactory http, IConfiguration cfg)
    {
        _home  = home;
        _auth  = auth;
        _feed  = feed;
        _http  = http;
        _moods = (cfg["Relay:PrewarmMoods"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        try { await Task.Delay(TimeSpan.FromSeconds(5), ct); }
        catch { return; }

        while (!ct.IsCancellationRequested)
        {
            // Prewarm catches its own faults and always writes its summary line.
            await _home.Prewarm(_auth.ScopeUsers.ToArray(), _moods, _http, _feed.PublicBase,
                Path.Combine(_feed.CacheDir, "art"), ct);
            try { await Task.Delay(TimeSpan.FromSeconds(120), ct); }
            catch { break; }
        }
    }
}
