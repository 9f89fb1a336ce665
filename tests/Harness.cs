/*
 * Starts this repository's programs as child `dotnet` processes and hands the tests their
 * addresses. `Start` launches the process for a subclass's `Arguments` and polls its root URL
 * until any HTTP answer comes back. `Stop` kills the whole process tree. Each instance keeps one
 * port for its life, so a program stopped and started again answers at the same URL. `Till` adds
 * blocking JSON calls to the till's local API and a poll that waits for the background sync.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace SybeNix.Tests;

/// <summary>A program of this repository started as its own process on a free port of 127.0.0.1.</summary>
public abstract class Started : IDisposable
{
    /// <summary>
    /// One client serves every started program; `Read` and `Start` block on its tasks.
    /// </summary>
    protected static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };
    private Process? _process;
    /// <summary>
    /// The OS picks a free port for a listener on port 0. The port is read and released, then kept
    /// for every later `Start` of this instance.
    /// </summary>
    public int Port { get; } = FreePort();
    public string Url => $"http://127.0.0.1:{Port}";

    protected abstract string Arguments { get; }

    public void Start()
    {
        // The `.dll` names in `Arguments` are resolved from the test output folder.
        _process = Process.Start(new ProcessStartInfo("dotnet", Arguments)
        { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = AppContext.BaseDirectory })!;
        // Reading both streams in the background keeps the child from blocking on a full pipe.
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        for (var i = 0; i < 300; i++)
        {
            // `GetAsync` throws only when nothing answers; a 404 still counts as started. 300
            // tries at 100 ms give about 30 seconds plus the time the requests take.
            try { Http.GetAsync(Url + "/").Wait(); return; }
            catch { Thread.Sleep(100); }
        }
        throw new TimeoutException(Arguments + " did not start");
    }

    public void Stop()
    {
        // `Kill(true)` takes the child's own processes too; a process never started or already
        // exited is left alone.
        if (_process is { HasExited: false }) { _process.Kill(true); _process.WaitForExit(); }
    }

    public virtual void Dispose() => Stop();

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

/// <summary>The shop server stand-in from stubs/, on its own data file when one is given.</summary>
public sealed class Shop : Started
{
    private readonly string? _data;
    public Shop(string? data = null) { _data = data; Start(); }
    protected override string Arguments => $"ShopServer.dll --Port={Port}" + (_data == null ? "" : $" --Data={_data}");
}

/// <summary>The till as its README starts it, on its own data folder.</summary>
public sealed class Till : Started
{
    /// <summary>
    /// A fresh folder per `Till`; the till itself creates it on start.
    /// </summary>
    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "sybenix-test-" + Guid.NewGuid().ToString("N"));
    public Till() => Start();
    protected override string Arguments => $"SybeNix.dll --DataDir={Dir} --urls={Url}";

    /// <summary>
    /// Every call blocks and needs a 2xx answer. An error a test reads, such as `no_shift`,
    /// therefore comes with a success status, or `Read` throws.
    /// </summary>
    public JsonObject Get(string path) => Read(Http.GetAsync(Url + path));

    public JsonObject Post(string path, string json = "{}") =>
        Read(Http.PostAsync(Url + path, new StringContent(json, Encoding.UTF8, "application/json")));

    public JsonObject Link(Shop shop, string code = "123456") =>
        Post("/api/link", $$"""{"site":"{{shop.Url}}","code":"{{code}}"}""");

    public JsonObject State() => Get("/api/state");

    /// <summary>Asks until the answer holds, as the sync loop works in the background.</summary>
    public JsonObject Until(Func<JsonObject, bool> holds)
    {
        for (var i = 0; i < 100; i++)
        {
            var state = State();
            if (holds(state)) return state;
            Thread.Sleep(200);
        }
        throw new TimeoutException("the till's state never got there: " + State());
    }

    private static JsonObject Read(Task<HttpResponseMessage> response) =>
        JsonNode.Parse(response.Result.EnsureSuccessStatusCode().Content.ReadAsStringAsync().Result)!.AsObject();

    public override void Dispose()
    {
        // The process is stopped first so its data folder can be removed; an `IOException` on
        // delete is ignored.
        Stop();
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
