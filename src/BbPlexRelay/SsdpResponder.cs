using System.Net;
using System.Net.Sockets;
using System.Text;

namespace BbPlexRelay;

/// <summary>
/// SSDP/UPnP re-advertiser. Listens on UDP 239.255.255.250:1900 (port can be
/// overridden with <c>Relay:SsdpPort</c>) for M-SEARCH queries with
/// ST="urn:esplex-companion:relay" and answers with
/// LOCATION={advertiseBase}/. USN is uuid:{Relay:Id}, or a random uuid when
/// no id is configured. Only queries whose ST matches are answered, and the
/// response carries that same ST.
///
/// Runs as a hosted BackgroundService inside the existing ASP.NET Core host.
/// Adds no system dependencies; just a UDP socket that sets REUSEADDR so it
/// can share the port with any other SSDP listener.
/// </summary>
public sealed class SsdpResponder : BackgroundService
{
    private const string St = "urn:esplex-companion:relay";
    private const string Group = "239.255.255.250";
    private const int DefaultPort = 1900;

    private readonly ILogger<SsdpResponder> _log;
    private readonly string _advertiseBase;   // http://192.168.x.y  (no trailing slash)
    private readonly string _relayUuid;       // lowercase
    private readonly SsdpState _state;

    public SsdpResponder(ILogger<SsdpResponder> log, IConfiguration cfg, SsdpState state)
    {
        _log = log; _state = state;
        _state.Port = int.TryParse(cfg["Relay:SsdpPort"], out var p) ? p : DefaultPort;
        // Prefer explicit AdvertiseIp; fall back to Relay:PublicBaseUrl.
        _advertiseBase = (cfg["Relay:AdvertiseIp"] ?? cfg["Relay:PublicBaseUrl"] ?? "").TrimEnd('/');
        // With no Relay:Id, a new uuid is made on each start, so the USN changes across restarts.
        _relayUuid = (cfg["Relay:Id"] ?? Guid.NewGuid().ToString("D")).ToLowerInvariant();
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        try
        {
            // Build the listening socket manually so we can set REUSEADDR and
            // join the multicast group. UdpClient(IPEndPoint) doesn't expose
            // SO_REUSEADDR. We DO want REUSEADDR — harmless if no other listener.
            using var sock = new UdpClient(AddressFamily.InterNetwork);
            sock.ExclusiveAddressUse = false;
            sock.Client.SetSocketOption(SocketOptionLevel.Socket,
                                        SocketOptionName.ReuseAddress, true);
            sock.Client.Bind(new IPEndPoint(IPAddress.Any, _state.Port));
            // A failed join is logged only; the bound socket can still receive datagrams sent
            // straight to the port.
            try { sock.JoinMulticastGroup(IPAddress.Parse(Group)); }
            catch (Exception ex)
            {
                _log.LogWarning("ssdp: could not join multicast {g}: {msg}", Group, ex.Message);
            }
            _state.Listening = true;
            _log.LogInformation("ssdp: listening on udp :{port} (joined {g}); advertise {base}",
                                _state.Port, Group, _advertiseBase);

            while (!ct.IsCancellationRequested)
            {
                UdpReceiveResult result;
                try { result = await sock.ReceiveAsync(ct); }
                catch (OperationCanceledException) { break; }
                catch (ObjectDisposedException)   { break; }
                catch (SocketException se) { _log.LogWarning("ssdp: recv {msg}", se.Message); await Task.Delay(250, ct); continue; }

                var text = Encoding.ASCII.GetString(result.Buffer);
                if (!text.Contains("M-SEARCH", StringComparison.OrdinalIgnoreCase)) continue;
                if (!TryFindSt(text, out var queried)) continue;
                // The value match is ordinal and case-sensitive after trimming, while the header
                // name in TryFindSt matches in any case.
                if (!string.Equals(queried.Trim(), St, StringComparison.Ordinal)) continue;

                // Stamped only for answered queries, so other SSDP traffic on the group leaves it
                // unchanged.
                Volatile.Write(ref _state.LastQueryUtcTicks, DateTime.UtcNow.Ticks);
                var resp =
                    "HTTP/1.1 200 OK\r\n" +
                    $"ST: {St}\r\n" +
                    $"USN: uuid:{_relayUuid}::{St}\r\n" +
                    $"LOCATION: {_advertiseBase}/\r\n" +
                    "\r\n";
                var bytes = Encoding.ASCII.GetBytes(resp);
                // The reply goes unicast to the sender; a failed send skips only this query.
                try { await sock.SendAsync(bytes, bytes.Length, result.RemoteEndPoint); }
                catch (Exception ex) { _log.LogWarning("ssdp: send to {remote} failed: {msg}", result.RemoteEndPoint, ex.Message); continue; }
                _log.LogInformation("ssdp: answered ST={st} loc={loc}/ to={remote}",
                                    St, _advertiseBase, result.RemoteEndPoint);
            }
        }
        catch (Exception ex)
        {
            _log.LogError("ssdp: responder exiting: {msg}", ex.Message);
        }
        finally
        {
            // Runs on every exit, including a failed bind, so Listening is never left true.
            _state.Listening = false;
        }
    }

    private static bool TryFindSt(string text, out string st)
    {
        st = "";
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            if (line.Length < 3) continue;
            var colon = line.IndexOf(':');
            // Skips lines with no colon or a leading colon, which includes the M-SEARCH request
            // line.
            if (colon < 1) continue;
            // The header name matches in any case; the first ST line wins and later ones are
            // ignored.
            var key = line[..colon].Trim().ToUpperInvariant();
            if (key != "ST") continue;
            st = line[(colon + 1)..].Trim();
            return true;
        }
        return false;
    }
}
