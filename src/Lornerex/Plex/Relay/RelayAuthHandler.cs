using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Lornerex.Plex.Relay;

/// <summary>
/// Outbound handler that stamps <c>Authorization: Bearer &lt;token&gt;</c> on
/// every relay → headend request. Reads the current bearer per request
/// (<see cref="RelayAuth.CurrentToken"/>) so rotation is immediate; a token that
/// the bridge rejects triggers ONE re-enrol + retry, then falls back to a
/// synthetic 401 with a helpful body.
/// </summary>
public sealed class RelayAuthHandler : DelegatingHandler
{
    private readonly RelayAuth _auth;
    private readonly ILogger<RelayAuthHandler> _log;
    /// <summary>
    /// This is static, so the once-per path|param log dedupe spans all handler instances for the
    /// life of the process, and entries are never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> _logged
        = new(StringComparer.Ordinal);

    public RelayAuthHandler(RelayAuth auth, ILogger<RelayAuthHandler> log) { _auth = auth; _log = log; }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        string? token = _auth.CurrentToken;
        if (token is { Length: > 0 })
        {
            // The header is set rather than added, so the same request can be stamped again with
            // the fresh token on retry.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        HttpResponseMessage resp = await base.SendAsync(request, ct);
        resp = await ClassifyAsync(resp, request, ct);

        // 401 with a stored Bearer: re-enrol once (fresh token lands in memory and
        // in the file) and retry with the new bearer.
        // 403 is not re-enrolled: out_of_scope/household_mismatch are not token faults.
        // ClassifyAsync above already logged+relabelled the per-param refusal.
        if (resp.StatusCode == HttpStatusCode.Unauthorized && _auth.Enrolled)
        {
            // Enrolled is checked after the reply. Once a failed re-enrol has cleared the token,
            // later 401s are returned unchanged, which bounds the attempts.
            resp.Dispose();
            bool recovered = await _auth.ReenrollOnceAsync(ct);
            if (recovered)
            {
                string? fresh = _auth.CurrentToken;
                if (fresh is { Length: > 0 })
                {
                    _log.LogWarning("auth: retrying once after re-enroll for device={dev}",
                        _auth.DeviceId);
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", fresh);
                    // The retry's reply is returned even if it is another 401; there is no second
                    // re-enrolment.
                    HttpResponseMessage retried = await base.SendAsync(request, ct);
                    return await ClassifyAsync(retried, request, ct);
                }
            }

            // Re-enrol failed. Surface a clear error rather than the misleading
            // upstream 401 that looks like an app fault.
            return new HttpResponseMessage(HttpStatusCode.Unauthorized)
            {
                ReasonPhrase = "esplex-bridge re-enroll failed",
                Content = new StringContent(
                    "{\"error\":\"unauthorized\",\"detail\":\"re-enroll failed; fix Relay:BootstrapSecret\"}",
                    Encoding.UTF8, "application/json"),
            };
        }

        return resp;
    }

    /// <summary>
    /// Post-hit classification of 403 replies: tag a scope-refusal 403 <b>LOUDLY</b>
    /// (RelayScopeStats counter + once-per-path-and-param logger line + header). A 403 without
    /// <c>"out_of_scope"</c> is passed on unchanged; the body is re-streamed in both cases, so
    /// status and body stay byte-identical apart from the additive header.
    /// </summary>
    private async Task<HttpResponseMessage> ClassifyAsync(HttpResponseMessage resp, HttpRequestMessage req,
        CancellationToken ct)
    {
        if (resp.StatusCode != HttpStatusCode.Forbidden) return resp;
        // Reading consumes the content, so both branches below must attach a new StringContent.
        string body = await resp.Content.ReadAsStringAsync(ct);
        if (body.IndexOf("\"out_of_scope\"", StringComparison.Ordinal) < 0)
        {
            resp.Content = new StringContent(body, Encoding.UTF8, "application/json");
            return resp; // plain upstream refusal — untouched
        }
        // This default stays when the body has no string "param" or is not valid JSON; parse
        // errors are swallowed.
        string param = "unscoped";
        try
        {
            using JsonDocument j = JsonDocument.Parse(body);
            if (j.RootElement.TryGetProperty("param", out JsonElement pe)
                && pe.ValueKind == JsonValueKind.String)
                param = pe.GetString() ?? param;
        }
        catch { }
        string path = req.RequestUri?.AbsolutePath ?? "";
        // The counter rises on every refusal; only the log line is deduplicated.
        RelayScopeStats.Refused();
        if (_logged.TryAdd(path + "|" + param, 0))
            _log.LogError("scope: bridge refused param={param} path={path} relay={relay}", param, path,
                _auth.DeviceId);
        // RelayScopeStats.IsRefusal recognises a refusal by this header.
        resp.Headers.TryAddWithoutValidation(RelayScopeStats.HeaderName, param);
        resp.Content = new StringContent(body, Encoding.UTF8, "application/json"); // consume-once re-stream
        return resp;
    }
}
