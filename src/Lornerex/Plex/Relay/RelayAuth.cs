using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Lornerex.Plex.Relay;

/// <summary>
/// ESPLEX bridge <b>per-device bearer</b> lifecycle for the relay. Also carries the
/// declared single-<b>household</b> scope sent at enrolment.
/// </summary>
/// <remarks>
/// <para>
/// The bearer is held in memory (<see cref="CurrentToken"/>) and persisted to the token
/// <b>FILE</b> (<c>/opt/esplex-roku-relay/state/bearer.txt</c>), which is read once at startup.
/// Enrolment is <c>POST /v1/auth/enroll</c> with <c>X-Bootstrap-Secret</c> (plus
/// <c>X-Edge-Key</c> when configured), body
/// <c>{"device_id","device_name","devices":[…],"users":[…],"household_id"}</c>;
/// on 201 the <c>token</c> is written verbatim. <c>devices</c> is always sent explicitly.
/// </para>
/// <para>
/// A 401 on a request that carried a stored bearer triggers one re-enrolment
/// (<see cref="ReenrollOnceAsync"/>).
/// </para>
/// </remarks>
public sealed class RelayAuth
{
    private readonly ILogger<RelayAuth> _log;
    private readonly IHttpClientFactory _http;
    private readonly string _upstream;
    private readonly string _bootstrapSecret;   // POST /v1/auth/enroll ONLY
    private readonly string _deviceId;
    private readonly string _deviceName;
    private readonly string _tokenFile;
    // Optional edge key, sent on enrolment only when configured.
    private readonly string _edgeKey;
    private readonly string _householdId;       // configured (declared) household
    private volatile bool _householdMismatch;   // sticky 403 household_mismatch → stop retrying
    private bool _loggedEnrollScope;            // log scope once at first enrol
    // Per-process cache of Authorization: Bearer <device-token>. Volatile: a
    // re-enrolment / rotation from another thread must be visible immediately.
    private volatile string? _token;
    private bool _lastEnrollOk;
    public string? HouseholdId { get; private set; }
    public string DeclaredHouseholdId => _householdId;
    public bool HouseholdMismatch => _householdMismatch;
    public bool Enrolled => !string.IsNullOrEmpty(_token);
    // True iff the MOST RECENT enrolment attempt succeeded. Distinct from .Enrolled so a
    // failed attempt (404 staged, 403 mismatch, 401 fault, 201-without-token) reports false.
    public bool LastEnrollOk { get => _lastEnrollOk; private set => _lastEnrollOk = value; }

    public string DeviceId => _deviceId;

    // Set true once a re-enrolment after a 401 has succeeded.
    public bool Reenrolled => _reenrolled;

    private bool _reenrolled;

    // Last `whoami` echo timestamp, for the once-per-60s household refresh.

    private DateTime _lastHouseholdEcho = DateTime.MinValue;

    /// <summary>
    /// Declared scope sets (<c>Relay:ScopeDevices</c> / <c>ScopeUsers</c>, CSV). Sent in the enrol
    /// body and logged.
    /// </summary>
    public IReadOnlyList<string> ScopeDevices { get; private set; } = Array.Empty<string>();
    public IReadOnlyList<string> ScopeUsers { get; private set; } = Array.Empty<string>();
    public string ScopeSource { get; private set; } = "feed-device";

    public RelayAuth(IConfiguration cfg, ILogger<RelayAuth> log, IHttpClientFactory http)
    {
        _log = log;
        _http = http;
        _upstream = (cfg["Relay:Upstream"] ?? "").TrimEnd('/');
        _bootstrapSecret = cfg["Relay:BootstrapSecret"] ?? "";
        _edgeKey = cfg["Relay:EdgeKey"] ?? "";
        _deviceId = cfg["Relay:DeviceId"] ?? "bb-relay";
        _householdId = (cfg["Relay:HouseholdId"] ?? "").Trim(); // declared; matched, source of truth stays server-side
        _deviceName = cfg["Relay:DeviceName"] ?? _deviceId;
        _tokenFile = cfg["Relay:TokenFile"] ?? "/opt/esplex-roku-relay/state/bearer.txt";

        // Declared scope: explicit Relay:ScopeDevices CSV present → sent verbatim. Unset → fall
        // back to the feed's own Feed:DeviceId so claimed == billed. ScopeUsers is sent as configured.
        List<string> devs = SplitList(cfg["Relay:ScopeDevices"]);
        ScopeSource = devs.Count > 0 ? "config" : "feed-device";
        if (devs.Count == 0)
        {
            string feedDevice = (cfg["Feed:DeviceId"] ?? "").Trim();
            // ScopeDevices always ends up with at least one entry, so the enrol body's devices
            // array is never empty.
            devs.Add(feedDevice.Length > 0 ? feedDevice : "roku-livingroom"); // align with Feed:DeviceId
        }
        ScopeDevices = devs;
        ScopeUsers = SplitList(cfg["Relay:ScopeUsers"]);

        _log.LogInformation("auth: scope devices=[{devices}] users=[{users}] source={src}",
            string.Join(",", ScopeDevices), string.Join(",", ScopeUsers), ScopeSource);

        _log.LogInformation("auth: scope device={dev} applies to identity+tailor legs", string.Join(",", ScopeDevices));

        // The token file is read only here. Later enrolments overwrite it, but nothing reads it
        // again while the process runs.
        _token = ReadTokenFile();
        if (_token is { Length: > 0 })
        {
            // A stored token counts as a successful enrolment, so EnsureEnrolledAsync returns true
            // without posting until a 401 forces ReenrollOnceAsync.
            _lastEnrollOk = true;
            if (string.IsNullOrEmpty(_bootstrapSecret))
            {
                _log.LogWarning("auth: token file present but Relay:BootstrapSecret is unset; " +
                    "serving stored bearer (rotation absent)");
            }
        }

        _log.LogInformation("auth: enabled={enabled} enrolled={enrolled} device={dev} token_file={path} household_declared={hh}",
            !string.IsNullOrEmpty(_bootstrapSecret), Enrolled, _deviceId, _tokenFile,
            _householdId.Length == 0 ? "(unset)" : _householdId);
    }

    /// <summary>
    /// Configured scope CSV → trimmed, order-kept, de-duped, empty ignored; [] when unset.
    /// Values are forwarded verbatim (no mapping or rejection here).
    /// </summary>
    private static List<string> SplitList(string? raw)
    {
        List<string> o = new();
        if (string.IsNullOrWhiteSpace(raw)) return o;
        // Splits on both ',' and ';'. Example: " tv1, tv2;tv1 ,," gives ["tv1","tv2"]. Duplicates
        // are compared ordinally, so "TV1" and "tv1" both stay.
        foreach (string item in raw.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string t = item.Trim();
            if (t.Length > 0 && !o.Contains(t)) o.Add(t);
        }
        return o;
    }

    /// <summary>Read the token file: trimmed non-empty → content; absent/empty → null (unenrolled).</summary>
    private string? ReadTokenFile()
    {
        try
        {
            if (!File.Exists(_tokenFile))
            {
                return null;
            }
            // Trim removes the trailing newline that WriteTokenFile appends, so a written token
            // reads back unchanged.
            string t = File.ReadAllText(_tokenFile).Trim();
            return t.Length == 0 ? null : t;
        }
        catch (Exception ex)
        {
            // Any read failure is treated like a missing file, so the relay starts without a token
            // instead of failing construction.
            _log.LogWarning("auth: token file {path} unreadable ({msg}) — starting unenrolled",
                _tokenFile, ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Idempotent startup step: enrolled with the last enrolment OK → <c>true</c> WITHOUT enrolling;
    /// earlier household mismatch or no secret → <c>false</c>; else POST <c>/v1/auth/enroll</c> on
    /// <b>Upstream</b> once and write the token verbatim. Failure → false with <b>Roku leg unaffected</b>.
    /// </summary>
    public async Task<bool> EnsureEnrolledAsync(CancellationToken ct = default)
    {
        // Valid token + last enrolment OK → skip.
        if (Enrolled && _lastEnrollOk) return true;
        // Nothing in this class clears the flag, so after a household mismatch every call returns
        // false until the process restarts.
        if (_householdMismatch) return false; // terminal 403 seen earlier — config change + restart needed
        if (string.IsNullOrEmpty(_bootstrapSecret))
        {
            LastEnrollOk = false;
            return false;
        }

        // The timeout is set on this client only. A timeout surfaces as an exception, which the
        // catch below logs as a transport error and turns into false.
        HttpClient httpC = _http.CreateClient();
        httpC.Timeout = TimeSpan.FromSeconds(10);

        HttpRequestMessage msg = new(HttpMethod.Post, _upstream + "/v1/auth/enroll");
        // The catch also absorbs cancellation through ct, so this method returns false rather than
        // throwing.
        try
        {
            msg.Headers.TryAddWithoutValidation("X-Bootstrap-Secret", _bootstrapSecret);
            if (!string.IsNullOrWhiteSpace(_edgeKey))
                msg.Headers.TryAddWithoutValidation("X-Edge-Key", _edgeKey);
            Dictionary<string, object> body = new()
            {
                ["device_id"]   = _deviceId,
                ["device_name"] = _deviceName,
                ["devices"]     = ScopeDevices,
                ["users"]       = ScopeUsers
            };
            if (_householdId.Length > 0) body["household_id"] = _householdId; // unset ⇒ omitted
            msg.Content = JsonContent.Create(body);

            using HttpResponseMessage resp = await httpC.SendAsync(msg, ct);

            if (resp.StatusCode == HttpStatusCode.Created)
            {
                // 201: {token, household_id, ...}.
                string raw = await resp.Content.ReadAsStringAsync(ct);
                using JsonDocument doc = JsonDocument.Parse(raw);
                string? tok = doc.RootElement.TryGetProperty("token", out JsonElement tv) ? tv.GetString() : null;
                // A 201 without a usable token leaves both the in-memory token and the file
                // untouched.
                if (string.IsNullOrWhiteSpace(tok))
                {
                    _log.LogError("auth: enroll returned 201 but no token field — NOT storing; refusing stale service");
                    LastEnrollOk = false;
                    return false;
                }
                if (doc.RootElement.TryGetProperty("household_id", out JsonElement hv) &&
                    hv.ValueKind == JsonValueKind.String)
                {
                    // HouseholdId keeps its previous value when the reply lacks a string
                    // household_id.
                    HouseholdId = hv.GetString() ?? HouseholdId;
                }
                // The file is written first, then memory is updated. WriteTokenFile never throws,
                // so a failed write still leaves the new token in use for this process only.
                WriteTokenFile(tok);
                _token = tok;
                LastEnrollOk = true;

                _log.LogInformation("auth: enroll ok device={dev} household={hh}",
                    _deviceId, HouseholdId ?? "(unknown)");
                // Logs the scope only after the first successful enrolment in a process;
                // re-enrolments skip it.
                if (!_loggedEnrollScope)
                {
                    _loggedEnrollScope = true;
                    _log.LogInformation("auth: enroll scope devices=[{devices}] users=[{users}] source={src}",
                        string.Join(",", ScopeDevices), string.Join(",", ScopeUsers), ScopeSource);
                }
                return true;
            }

            // Non-201 → unenrolled, Roku unaffected.
            if (resp.StatusCode == HttpStatusCode.NotFound)
            {
                LastEnrollOk = false;
                _log.LogInformation("auth: enroll not enabled at bridge (404, Auth:Enabled=false) — staying edge-key-only (staged)");
                return false;
            }
            if (resp.StatusCode == HttpStatusCode.Forbidden)
            {
                string reply = await resp.Content.ReadAsStringAsync(ct);
                // This is a substring match on the raw body, not a parsed field; any 403 body
                // containing the text is treated as terminal.
                if (reply.IndexOf("household_mismatch", StringComparison.Ordinal) >= 0)
                {
                    // TERMINAL and LOUD: a retry with the same secret + wrong household can
                    // never succeed. A FLAG (not a throw) keeps the process running.
                    _householdMismatch = true;
                    LastEnrollOk = false;
                    _log.LogCritical("auth: enroll REJECTED household_mismatch device={dev} declared={declared} " +
                        "— the bridge matched a DIFFERENT household for this secret. Enrolment is now DISABLED for this " +
                        "process (no retry loop); fix Relay:HouseholdId / Relay:BootstrapSecret and restart.",
                        _deviceId, _householdId.Length == 0 ? "(unset)" : _householdId);
                    return false;
                }
                LastEnrollOk = false;
                // The body is cut to its first 200 characters for the log.
                _log.LogError("auth: enroll returned 403 ({body}) — staying unenrolled",
                    reply.Length > 200 ? reply[..200] : reply);
                return false;
            }
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
            {
                // Unlike the mismatch case, no flag is set here, so a later call will post again.
                LastEnrollOk = false;
                _log.LogError("auth: enroll REJECTED for device={dev} — bad or rotated X-Bootstrap-Secret (401). " +
                    "The relay will NOT serve this leg; fix the secret and restart.", _deviceId);
                return false;
            }
            LastEnrollOk = false;
            _log.LogWarning("auth: enroll returned {st} — staying unenrolled", (int)resp.StatusCode);
            return false;
        }
        catch (Exception ex)
        {
            LastEnrollOk = false;
            _log.LogWarning("auth: enroll transport error ({msg}) — staying unenrolled", ex.Message);
            return false;
        }
        finally
        {
            // Disposing the request also disposes its JSON content on every path.
            msg.Dispose();
        }
    }

    /// <summary>
    /// One attempt to recover from a 401 reply on a request that carried a stored
    /// <c>Bearer</c>. Clears the in-memory token so the enrolment POSTs
    /// <c>/v1/auth/enroll</c> again (which overwrites the token file) and the caller's
    /// SECOND attempt picks up the fresh token via <see cref="CurrentToken"/>.
    /// Single retry only — the caller does not loop, so a genuinely-wrong bootstrap
    /// secret can't spin against the service; in that case the process keeps running
    /// and LOGS LOUD so the operator sees it.
    /// </summary>
    /// <returns><c>true</c> if a new token is in place and safe to retry;
    /// <c>false</c> if enrol failed (config issue — e.g. secret rotated).</returns>
    public async Task<bool> ReenrollOnceAsync(CancellationToken ct = default)
    {
        _log.LogWarning("auth: detected 401 with a stored bearer for device={dev} — re-enrolling once",
            _deviceId);
        // Both must be cleared: with a token present and LastEnrollOk true, EnsureEnrolledAsync
        // would return early without posting.
        LastEnrollOk = false;
        // If enrolment then fails, the token stays null, so Enrolled reads false. The file still
        // holds the old token, which a restart would load again.
        _token = null;
        bool ok = await EnsureEnrolledAsync(ct);
        if (!ok)
            _log.LogError("auth: re-enroll FAILED for device={dev} — refusing to serve stale state; " +
                "fix the bootstrap secret and restart", _deviceId);
        else
            _reenrolled = true;
        return ok;
    }

    /// <summary>Current bearer: loaded from the token file at startup, replaced on enrolment.</summary>
    public string? CurrentToken => _token;

    /// <summary>
    /// Re-issue the household-echo <c>whoami</c> GET at most once per 60s
    /// (<c>DateTime.UtcNow</c> vs <c>DateTime.MinValue</c>); skipped while unenrolled.
    /// </summary>
    public async Task RefreshHouseholdAsync(CancellationToken ct = default)
    {
        string? tok = _token;
        if (tok is not { Length: > 0 }) return;

        // At most one whoami per 60 s.
        if ((DateTime.UtcNow - _lastHouseholdEcho).TotalSeconds < 60) return;

        // Echo household_id only.
        try
        {
            using (var httpC = _http.CreateClient("upstream")) // named client
            {
                httpC.Timeout = TimeSpan.FromSeconds(5);
                using HttpResponseMessage r = await httpC.GetAsync(_upstream + "/v1/auth/whoami", ct);
                if (!r.IsSuccessStatusCode) return;
                string b = await r.Content.ReadAsStringAsync(ct);
                using JsonDocument doc = JsonDocument.Parse(b);
                if (doc.RootElement.TryGetProperty("household_id", out JsonElement hv)
                    && hv.ValueKind == JsonValueKind.String)
                {
                    string hh = hv.GetString() ?? "";
                    _lastHouseholdEcho = DateTime.UtcNow;
                    // Empty echoes and unchanged values neither overwrite HouseholdId nor log.
                    if (hh.Length > 0 && !string.Equals(hh, HouseholdId, StringComparison.Ordinal))
                    {
                        HouseholdId = hh;
                        _log.LogInformation("auth: whoami says household_id={hh} (declared {declared})",
                            hh, _householdId.Length == 0 ? "(unset)" : _householdId);
                    }
                }
            }
        }
        catch (Exception ex) { _log.LogDebug("auth: whoami household echo failed ({msg})", ex.Message); }
    }

    /// <summary>Atomic write: .tmp + chmod 0600 + move, all best-effort on POSIX.</summary>
    private void WriteTokenFile(string token)
    {
        try
        {
            string? dir = Path.GetDirectoryName(_tokenFile);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            // The token is written to a sibling .tmp first, so the token file is replaced whole by
            // the move rather than written in place.
            string tmp = _tokenFile + ".tmp";
            // ReadTokenFile's Trim strips this trailing newline again.
            File.WriteAllText(tmp, token + "\n");
            try
            {
                // The mode is set to owner-only (0600) before the move, so the file has it once it
                // takes the real name. Where Unix modes are unsupported this throws and is only
                // logged.
                File.SetUnixFileMode(tmp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
            catch (Exception ex)
            {
                _log.LogWarning("auth: could not chmod token file ({msg})", ex.Message);
            }
            File.Move(tmp, _tokenFile, overwrite: true);
        }
        catch (Exception ex)
        {
            // Failures are logged, never thrown; the caller still adopts the token in memory.
            _log.LogError("auth: token file write FAILED ({msg}) — enrolment is not durable", ex.Message);
        }
    }
}
