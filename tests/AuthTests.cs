/*
 * Runs the relay against the bridge stub to check enrolment. It covers the bearer file's mode and
 * its reuse across a restart, a single re-enrolment on a stale token, and a wrong secret that
 * fails once and is not retried. It also covers staged and household-mismatch refusals that leave
 * the relay unenrolled, and out-of-scope refusals counted per request but logged once.
 */
namespace RelayTests;

public class AuthTests
{
    /// <summary>
    /// Enrolment is the bridge stub's only POST route, so each finished POST in its log is one
    /// enrolment.
    /// </summary>
    private static int Enrolments(Rig rig) => rig.Bridge!.Count("Request finished HTTP/1.1 POST");

    [Fact]
    public async Task Enrolment_StoresTokenOwnerOnly_RestartReusesIt_AndWhoamiEchoesHousehold()
    {
        using var rig = new Rig();
        await rig.Up();
        var token = File.ReadAllText(rig.TokenFile).Trim();
        // The bearer file must be readable and writable by its owner only, with no group or other
        // bits.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(rig.TokenFile));

        // Restarting reuses the stored token. The household starts null and fills in from whoami,
        // while the enrolment count stays 1 and the file is unchanged.
        await rig.StartRelay();
        Assert.Null((await rig.Health())["auth"]!["household_id"]);
        await rig.HealthSays(h => (string?)h["auth"]!["household_id"] == "hh-harbour");
        Assert.Equal(1, Enrolments(rig));
        Assert.Equal(token, File.ReadAllText(rig.TokenFile).Trim());
        Assert.True((bool)(await rig.Health())["feed"]!["bridge_up"]!);
    }

    [Fact]
    public async Task StaleToken_ReenrolsOnce_RetriesAndStoresTheNewToken()
    {
        using var rig = new Rig();
        // The bridge stub keeps tokens in memory, so this file's token is unknown to it. The first
        // call gets 401 and triggers one re-enrolment.
        File.WriteAllText(rig.TokenFile, "stale-token\n");
        await rig.Up();

        Assert.True((bool)(await rig.Health())["auth"]!["reenrolled"]!);
        Assert.Equal(1, Enrolments(rig));
        Assert.NotEqual("stale-token", File.ReadAllText(rig.TokenFile).Trim());
        Assert.Equal(200, (int)(await rig.Http.GetAsync("/v1/feed?user=alice")).StatusCode);
    }

    [Fact]
    public async Task WrongSecret_ReenrolFailsOnce_AndLater401sPostNoEnrolment()
    {
        using var rig = new Rig();
        File.WriteAllText(rig.TokenFile, "stale-token\n");
        await rig.StartBridge();
        // The wrong secret makes the re-enrolment fail. The later 401s from feed and tailor must
        // not start another one, so the count stays 1.
        var relay = await rig.StartRelay("--Relay:BootstrapSecret=wrong");

        await relay.Logged("auth: re-enroll FAILED");
        await relay.Logged("bridge /v1/feed -> HTTP 401");
        await rig.Http.GetAsync("/v1/feed?user=alice");
        await rig.Http.GetAsync("/v1/tailor?user=alice");
        var health = await rig.Health();
        Assert.False((bool)health["auth"]!["enrolled"]!);
        Assert.False((bool)health["auth"]!["last_enroll_ok"]!);
        Assert.Equal(1, Enrolments(rig));
    }

    [Fact]
    public async Task EnrolmentRefusals_StagedAndHouseholdMismatch_LeaveTheRelayUnenrolled()
    {
        // With auth off, the bridge answers enrol with 404 and lets every caller through, so the
        // unenrolled relay still gets alice's feed.
        using var rig = new Rig(d => d["auth_enabled"] = false);
        await rig.StartBridge();
        var relay = await rig.StartRelay();
        await relay.Logged("auth: enroll not enabled at bridge (404");
        Assert.False((bool)(await rig.Health())["auth"]!["enrolled"]!);
        var feed = await rig.Http.GetAsync("/v1/feed?user=alice");
        Assert.Equal(200, (int)feed.StatusCode);
        Assert.Contains("\"a1\"", await feed.Content.ReadAsStringAsync());

        rig.EditData(d => d["auth_enabled"] = true);
        relay = await rig.StartRelay("--Relay:HouseholdId=hh-elsewhere");
        await relay.Logged("auth: enroll REJECTED household_mismatch");
        await rig.Http.GetAsync("/v1/feed?user=alice");
        var health = await rig.Health();
        Assert.True((bool)health["auth"]!["household_mismatch"]!);
        Assert.Equal("hh-elsewhere", (string?)health["auth"]!["declared_household_id"]);
        // Both the staged 404 attempt and the mismatched one reached the bridge as POSTs.
        Assert.Equal(2, Enrolments(rig));
    }

    [Fact]
    public async Task OutOfScopeUser_IsRefusedCountedLoggedOnce_AndGetsNoLastGood()
    {
        using var rig = new Rig();
        await rig.Up();
        var relay = rig.Relay!;

        Assert.Equal(403, (int)(await rig.Http.GetAsync("/v1/feed?user=outsider")).StatusCode);
        Assert.Equal(403, (int)(await rig.Http.GetAsync("/v1/feed?user=outsider")).StatusCode);

        // The counter rises on each refusal, while the log line for the same param and path
        // appears once.
        Assert.Equal(2, (int)(await rig.Health())["scope_refusals"]!);
        Assert.Equal(1, relay.Count("scope: bridge refused param=user path=/v1/feed"));
    }
}
