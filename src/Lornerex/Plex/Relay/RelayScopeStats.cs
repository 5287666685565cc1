using System.Net;

namespace Lornerex.Plex.Relay;

/// <summary>
/// Upstream 403 out_of_scope — the bridge's refusal on an authenticated request
/// (enforcement lives at the bridge, not here). Counted and LOGGED LOUDLY by
/// <see cref="RelayAuthHandler"/>.
/// </summary>
public static class RelayScopeStats
{
    public const string HeaderName = "X-Relay-Scope-Refused";
    private static int _refusals;
    /// <summary>
    /// Volatile.Read pairs with Interlocked.Increment, so readers on other threads see the latest
    /// count without a lock.
    /// </summary>
    public static int Refusals => Volatile.Read(ref _refusals);
    public static void Refused() => Interlocked.Increment(ref _refusals);
    /// <summary>
    /// This only matches 403s tagged by RelayAuthHandler; an untagged upstream 403 returns false.
    /// </summary>
    public static bool IsRefusal(HttpResponseMessage r)
        => r.StatusCode == HttpStatusCode.Forbidden && r.Headers.Contains(HeaderName);
}
