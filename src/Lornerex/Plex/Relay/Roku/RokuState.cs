using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Lornerex.Plex.Relay.Roku;

/// <summary>
/// Runtime state shared across /roku/* actions: the optional SERVICE-ALLOWLIST
/// (set of permitted deviceServiceIds; -32003 otherwise), the last kept/refused
/// playerId, and the SSDP-discovered ECP target.
/// </summary>
public static class RokuState
{
    public static readonly RokuDiscovery Discovery = new();
    private static HashSet<string> _allowed = new(StringComparer.OrdinalIgnoreCase);
    // SetAllowlist replaces the set, so every reader and writer locks this one object instead.
    private static readonly object _gate = new();
    public static volatile string LastKeptPlayer = "";
    public static volatile string LastRefusedPlayer = "";

    /// <summary>Count of admitted service ids (NEVER the ids themselves).</summary>
    public static int AllowlistCount { get { lock (_gate) return _allowed.Count; } }
    public static bool AllowlistConfigured { get { lock (_gate) return _allowed.Count > 0; } }

    public static void SetAllowlist(string? raw)
    {
        lock (_gate)
        {
            _allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(raw)) return;
            // Only ',' separates ids here. Matching is case-insensitive, e.g. allowlist "AbC"
            // admits "abc".
            foreach (var item in raw.Split(','))
            {
                var id = item.Trim();
                if (id.Length > 0) _allowed.Add(id);
            }
        }
    }

    /// <returns>false if an allowlist is configured and the platform's
    /// deviceServiceId is not in it (the action must answer -32003); an empty
    /// allowlist (default) keeps every admission.</returns>
    public static bool Allows(string? playerId)
    {
        bool configured;
        lock (_gate)
        {
            configured = _allowed.Count > 0;
            // The count check and the lookup happen under one lock, so both see the same set.
            if (configured && !string.IsNullOrEmpty(playerId) && _allowed.Contains(playerId))
            {
                LastKeptPlayer = playerId;
                return true;
            }
        }
        // REFUSED: remember the refused playerId.
        if (configured) LastRefusedPlayer = playerId!;
        // With an empty allowlist this returns true for any id, null included. When one is
        // configured it returns false unless the id matched above.
        return !configured;
    }

    public static async Task EnsureDiscoveredOnceAsync()
    {
        // Exceptions are swallowed. Results are read from Discovery's fields, which stay empty
        // when discovery fails.
        try { await Discovery.DiscoverAsync(CancellationToken.None); }
        catch (Exception) { /* best-effort */ }
    }
}

/// <summary>
/// ssdp:discover M-SEARCH ×2 on UDP/1900 (3.2s window) for the "roku:ecp" target.
/// ecpBase is set ONLY with exactly one Roku; otherwise it stays empty and only the
/// candidate count is recorded.
/// </summary>
public sealed class RokuDiscovery
{
    private const string Group = "239.255.255.250";
    private const int MSearchPort = 1900;
    private const string St = "roku:ecp";
    public volatile string EcpBase = "";        // "" until discovered
    public volatile string CompanionBase = "";  // derived from EcpBase :8324 when present
    public long LastDiscoveryUtcTicks;          // DateTime.UtcNow.Ticks snapshot
    public int CandidateCount;

    /// <summary>One M-SEARCH probe round; returns the candidate count, sets ecpBase
    /// when exactly one candidate responds.</summary>
    public async Task<int> DiscoverAsync(CancellationToken ct)
    {
        // These are reset first, so readers see "" while a round runs and whenever it finds
        // nothing.
        EcpBase = "";
        CompanionBase = "";
        CandidateCount = 0;
        var found = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        using var udp = new UdpClient(AddressFamily.InterNetwork);
        udp.ExclusiveAddressUse = false;
        udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);
        // Port 0 lets the OS pick; M-SEARCH replies come back unicast to this port.
        udp.Client.Bind(new IPEndPoint(IPAddress.Any, 0)); // OS-ephemeral reply port
        try { udp.JoinMulticastGroup(IPAddress.Parse(Group)); } catch (Exception) { }
        // two M-SEARCH probes over ~3.2s total
        var deadline = DateTime.UtcNow.AddSeconds(3.2);
        // A receive still pending when a probe's window closes is kept for the next probe, so a
        // late reply to the first probe is not lost to it.
        Task<UdpReceiveResult>? pending = null;
        for (int probe = 0; probe < 2 && DateTime.UtcNow < deadline; probe++)
        {
            string msg = "M-SEARCH * HTTP/1.1\r\n" +
                         $"HOST: {Group}:{MSearchPort}\r\n" +
                         $"MAN: \"ssdp:discover\"\r\nST: {St}\r\nMX: 2\r\n\r\n";
            byte[] bytes = Encoding.ASCII.GetBytes(msg);
            try
            {
                await udp.SendAsync(bytes, bytes.Length,
                    new IPEndPoint(IPAddress.Parse(Group), MSearchPort));
            }
            catch (Exception) { }

            while (DateTime.UtcNow < deadline)
            {
                var recvTask = pending ??= udp.ReceiveAsync();
                var done = await Task.WhenAny(recvTask, Task.Delay(1600, ct));
                // A 1.6 s gap without a reply ends listening for the current probe.
                if (done != recvTask) break;
                pending = null;
                var res = await recvTask;
                string text = Encoding.ASCII.GetString(res.Buffer);
                if (!text.Contains("200 OK", StringComparison.OrdinalIgnoreCase)) continue;
                string loc = LocOf(text);
                if (loc.Length == 0) continue;
                // LOCATION http://<ip>:8060/
                string scheme = loc.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? "https://" : "http://";
                string hp = loc.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ? loc["http://".Length..]
                    : loc.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? loc["https://".Length..]
                    : loc;
                if (hp.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                { scheme = "https://"; hp = hp["https://".Length..]; }
                string[] hostPort = hp.Split('/')[0].Split(':');
                string host = hostPort[0];
                string port = hostPort.Length > 1 ? hostPort[1] : "8060";
                if (host.Length == 0) continue;
                string cand = scheme + host + ":" + port;
                // Repeated replies from one device collapse to one candidate, so a box answering
                // both probes still counts once.
                if (seen.Add(cand)) found.Add(cand);
            }
            // A second probe is sent only when the first found nothing.
            if (found.Count > 0) break;
        }
        CandidateCount = found.Count;
        LastDiscoveryUtcTicks = DateTime.UtcNow.Ticks;
        // Two or more candidates leave EcpBase and CompanionBase empty; only CandidateCount
        // records them.
        if (found.Count == 1)
        {
            string only = found[0];
            // companion address is derived from the discovered ECP host
            string addr = only.Replace("http://", "").Replace("https://", "").Split(':')[0];
            EcpBase = only;
            CompanionBase = "http://" + addr + ":8324";
        }
        return CandidateCount;
    }

    private static string LocOf(string text)
    {
        foreach (string raw in text.Split('\n'))
        {
            string line = raw.TrimEnd('\r');
            int c = line.IndexOf(':');
            // c < 1 skips lines with no colon or starting with one. The split is at the first
            // colon, so the URL's own colons stay in the value.
            if (c < 1) continue;
            if (line[..c].Trim().Equals("LOCATION", StringComparison.OrdinalIgnoreCase))
                return line[(c + 1)..].Trim();
        }
        return "";
    }
}

/// <summary>SSDP listener status: whether the listener is active, independently
/// of when the last matching query arrived.</summary>
public sealed class SsdpState
{
    public volatile bool Listening;            // UDP/1900 bind active
    public long LastQueryUtcTicks;             // UTC ticks of last matching M-SEARCH; 0 = never
    public volatile int Port = 1900;
}
