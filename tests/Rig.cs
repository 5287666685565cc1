/*
 * Runs the relay and its stubs as separate dotnet processes for integration tests. Proc starts one
 * built program, gathers stdout and stderr into one locked buffer, and lets a test wait for or
 * count text in it. Rig gives each test a temp directory, its own data file and fresh ports, and
 * starts the bridge stub and the relay with fixed settings plus the test's own. It then polls
 * /health until a condition holds. Every Proc it starts is kept, so Dispose kills them all before
 * deleting the directory.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace RelayTests;

/// <summary>A built program of this repository run as its own process, with its output kept.</summary>
public sealed class Proc : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _output = new();

    public Proc(string project, string dll, string dir, params string[] args)
    {
        // tests/bin/<configuration>/<tfm>/ stands beside src/bin/... and stubs/bin/...
        var bin = Path.GetRelativePath(Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../..")), AppContext.BaseDirectory);
        var info = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../..", project, bin, dll)));
        foreach (var a in args) info.ArgumentList.Add(a);
        // State files and the working directory both land in the test's own directory.
        info.Environment["RELAY_STATE_DIR"] = dir;
        _process = new Process { StartInfo = info };
        _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.Start();
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    public string Output { get { lock (_output) return _output.ToString(); } }

    /// <summary>
    /// Counts non-overlapping matches by splitting. For example, "x a y a" split on "a" gives 3
    /// pieces, so 2 matches.
    /// </summary>
    public int Count(string text) => Output.Split(text).Length - 1;

    public Task Logged(string text, int times = 1) =>
        Rig.Until(() => Task.FromResult(Count(text) >= times), () => $"'{text}' x{times} in:\n{Output}");

    public void Dispose()
    {
        // The whole process tree is killed and awaited, so its ports and files are let go before
        // the next start or the directory delete.
        _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
    }
}

/// <summary>
/// The relay and its stand-ins started as start.sh starts them, each test on its own ports, files
/// and data file.
/// </summary>
public sealed class Rig : IDisposable
{
    /// <summary>
    /// The counter is static and bumped with Interlocked, so rigs in parallel tests draw distinct
    /// ports: 6001, 6002, 6003 for the first rig. It never checks whether a port is free.
    /// </summary>
    private static int _nextPort = 6000;
    public readonly string Dir = Directory.CreateTempSubdirectory("relay-test-").FullName;
    /// <summary>
    /// Field initialisers run in declaration order, so Dir exists before the ports are drawn, in
    /// the order bridge, relay, SSDP.
    /// </summary>
    public readonly int BridgePort = Port(), RelayPort = Port(), SsdpPort = Port();
    public readonly HttpClient Http;
    public Proc? Bridge, Relay;
    private readonly List<Proc> _procs = new();

    public Rig(Action<JsonNode>? edit = null)
    {
        Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{RelayPort}") };
        // The constructor always writes data.json, copied from stubs/data.json. A null edit copies
        // it unchanged.
        EditData(edit ?? (_ => { }));
    }

    public string DataFile => Path.Combine(Dir, "data.json");

    public string TokenFile => Path.Combine(Dir, "bearer.txt");

    public static int Port() => Interlocked.Increment(ref _nextPort);

    public void EditData(Action<JsonNode> edit)
    {
        // Once the test's file exists, later edits build on it, so earlier edits persist.
        var data = JsonNode.Parse(File.ReadAllText(File.Exists(DataFile) ? DataFile : Path.Combine(AppContext.BaseDirectory, "../../../../stubs/data.json")))!;
        edit(data);
        File.WriteAllText(DataFile, data.ToJsonString());
    }

    public async Task<Proc> Stub(string kind, int port)
    {
        // The stubs program is given the kind to run, its URL and this rig's data file.
        var proc = Keep(new Proc("stubs", "Stubs.dll", Dir, kind, "--urls", $"http://127.0.0.1:{port}", "--data", DataFile));
        await proc.Logged("Now listening on");
        return proc;
    }

    public async Task<Proc> StartBridge() => Bridge = await Stub("bridge", BridgePort);

    public void Stop(Proc proc)
    {
        proc.Dispose();
        _procs.Remove(proc);
    }

    public async Task<Proc> StartRelay(params string[] settings)
    {
        // Only one relay runs per rig. A restart stops the old one first and reuses the same port,
        // token file and cache.
        if (Relay is not null) Stop(Relay);
        string[] args =
        [
            "--urls", $"http://127.0.0.1:{RelayPort}",
            $"--Relay:Upstream=http://127.0.0.1:{BridgePort}", $"--Relay:PublicBaseUrl=http://127.0.0.1:{RelayPort}",
            "--Relay:BootstrapSecret=stub-bootstrap-secret", "--Relay:ScopeUsers=alice,bob",
            $"--Relay:TokenFile={TokenFile}", $"--Relay:CacheDir={Path.Combine(Dir, "cache")}",
            $"--Relay:SsdpPort={SsdpPort}", "--Relay:RefreshSeconds=5", "--Tautulli:BaseUrl=http://127.0.0.1:1",
            "--Plex:BaseUrl=http://127.0.0.1:1", .. settings,
        ];
        Relay = Keep(new Proc("src", "EsplexRokuRelay.dll", Dir, args));
        await Relay.Logged("Now listening on");
        return Relay;
    }

    public async Task<JsonNode> Health() => JsonNode.Parse(await Http.GetStringAsync("/health"))!;

    public async Task HealthSays(Func<JsonNode, bool> check)
    {
        JsonNode? last = null;
        // The last health body is kept for the timeout message.
        await Until(async () => check(last = await Health()), () => "health: " + last);
    }

    /// <summary>The bridge stand-in and the relay up, and the relay's first poll in.</summary>
    public async Task Up(params string[] settings)
    {
        await StartBridge();
        await StartRelay(settings);
        // Up returns only after health shows a successful bridge poll.
        await HealthSays(h => (bool)h["feed"]!["bridge_up"]!);
    }

    public static async Task Until(Func<Task<bool>> done, Func<string> what)
    {
        var sw = Stopwatch.StartNew();
        while (!await done())
        {
            if (sw.Elapsed.TotalSeconds > 30) throw new TimeoutException("waited for " + what());
            await Task.Delay(200);
        }
    }

    /// <summary>
    /// Sends one M-SEARCH straight to the given port and waits 1.5 s for a single reply. It returns
    /// null when none arrives.
    /// </summary>
    public static async Task<string?> Ssdp(int port, string st)
    {
        using var udp = new UdpClient(0);
        var query = Encoding.ASCII.GetBytes($"M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\nST: {st}\r\nMX: 1\r\n\r\n");
        await udp.SendAsync(query, "127.0.0.1", port);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(1.5));
        try { return Encoding.ASCII.GetString((await udp.ReceiveAsync(cts.Token)).Buffer); }
        catch (OperationCanceledException) { return null; }
    }

    private Proc Keep(Proc proc)
    {
        _procs.Add(proc);
        return proc;
    }

    public void Dispose()
    {
        // Processes are killed before the directory is deleted, since they write into it.
        foreach (var proc in _procs) proc.Dispose();
        Http.Dispose();
        Directory.Delete(Dir, recursive: true);
    }
}
