/*
 * Keeps the till in step with the server and handles app updates. SyncWorker loops on Run, where
 * each Once pings when due and then posts queued batches from LocalStore, and every server answer
 * passes through Seen, which keeps the shared Online and Blocked state. A ping hands the server's
 * app field to Program.Update's Offer. Updater checks that offer's version, URL and hash, then
 * Install downloads, verifies and silently launches the installer. Log appends timestamped lines
 * to one rotating file and never throws.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SybeNix;

public sealed class SyncWorker
{
    private readonly LocalStore _store;
    private readonly ServerClient _server;
    public bool Online { get; private set; }
    public string? Blocked { get; private set; }
    public DateTime? LastSync { get; private set; }
    public DateTime? LastContact { get; private set; }
    /// <summary>
    /// Lets only one Once run at a time; a caller that finds it taken returns at once rather than
    /// waiting.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Maximum count of one, so many Wake calls before the loop waits collapse into a single early
    /// wake-up.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);
    private DateTime _lastPing = DateTime.MinValue;

    public SyncWorker(LocalStore store, ServerClient server)
    {
        _store = store;
        _server = server;
        // Restored from the store so a blocked state survives a restart.
        Blocked = store.Get("blocked");
    }

    /// <summary>Trigger an immediate drain instead of waiting for the timer.</summary>
    public void Wake()
    {
        // The count check and the caught SemaphoreFullException both cover two callers racing to
        // release the same slot.
        if (_wake.CurrentCount == 0) { try { _wake.Release(); } catch (SemaphoreFullException) { } }
    }

    public async Task Run(CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                await Once();
            }
            catch (Exception e)
            {
                Log.Write("sync: " + e.Message);
            }

            // With items queued the loop waits 5 s when online and 20 s when offline, and 30 s
            // when the queue is empty; Wake ends any wait early.
            var wait = _store.Pending() > 0
                ? (Online ? 5 : 20)
                : 30;
            try
            {
                // A timeout only ends the wait and the loop goes on, while cancelling stop leaves
                // the loop.
                await _wake.WaitAsync(TimeSpan.FromSeconds(wait), stop);
            }
            catch (OperationCanceledException) { break; }
        }
    }

    public async Task Once()
    {
        // Does nothing until the device has a key, or while another Once holds the gate.
        if (_store.DeviceKey == null || !await _gate.WaitAsync(0)) return;
        try
        {
            // Pings at most once a minute while healthy, but on every run while offline or
            // blocked, because no batch is sent in those states and only the ping can change them.
            if (DateTime.UtcNow - _lastPing > TimeSpan.FromSeconds(60) || Blocked != null || !Online) await Ping();
            if (Blocked != null || !Online) return;

            // At most 20 batches per run, so a large backlog still returns to the wait loop.
            for (var pass = 0; pass < 20 && _store.Pending() > 0; pass++)
            {
                var batch = _store.NextBatch();
                var counts = (products: batch["products"]!.AsArray().Count, shifts: batch["shifts"]!.AsArray().Count,
                              sales: batch["sales"]!.AsArray().Count, cancels: batch["cancels"]!.AsArray().Count);
                // Stops if the store reports pending items but builds an empty batch, which would
                // otherwise post nothing 20 times.
                if (counts == (0, 0, 0, 0)) break;
                var (status, body) = await _server.Call(HttpMethod.Post, "sync", batch);
                // After no connection or a blocking status the drain stops, and the batch stays
                // queued because Apply only runs on a 200 answer.
                if (!Seen(status, body)) break;
                if (status != 200) { Log.Write($"sync answered {status} {body["error"]}"); break; }
                _store.Apply(batch, body);
                LastSync = DateTime.UtcNow;
                // A server-accepted product edit changes the catalogue, so it is refetched.
                if (body["products"]?.AsArray().Any(p => (bool?)p["ok"] == true) == true) await FetchCatalogue();
            }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Status 0 means no connection. Any other status counts as contact, a blocking status stores
    /// the server's error text (or "unlinked"), and any other status clears a block. Returns
    /// whether the caller may go on.
    /// </summary>
    private bool Seen(int status, JsonObject body)
    {
        if (status == 0) { Online = false; return false; }
        Online = true; LastContact = DateTime.UtcNow;
        if (ServerClient.Blocking(status))
        {
            SetBlocked((string?)body["error"] ?? "unlinked");
            return false;
        }

        if (Blocked != null) SetBlocked(null);
        return true;
    }

    private void SetBlocked(string? value)
    {
        Blocked = value;
        if (value == null) _store.Remove("blocked");
        else _store.Set("blocked", value);
    }

    private async Task Ping()
    {
        var (status, body) = await _server.Call(HttpMethod.Get, "ping", null, null, true);
        if (!Seen(status, body) || status != 200) return;
        _lastPing = DateTime.UtcNow;
        // The mode is stored only when the server sends one and it differs.
        if (_store.Get("mode") != (string?)body["mode"] && body["mode"] != null) _store.Set("mode", (string?)body["mode"]);
        Program.Update?.Offer(body["app"]);
        // Fetches when the server's catalogue version differs from the stored one.
        if ((string?)body["version"] != _store.Get("catalogue_version")) await FetchCatalogue();
    }

    public async Task<bool> FetchCatalogue()
    {
        var version = _store.Get("catalogue_version") ?? "";
        // Sends the stored version so the server can answer "same" instead of the full catalogue.
        var (status, body) = await _server.Call(HttpMethod.Get, "catalogue?v=" + Uri.EscapeDataString(version), null, null, true);
        if (!Seen(status, body) || status != 200) return false;
        if ((bool?)body["same"] == true) return true;
        // The rest of the body, including its version, is stored as the catalogue.
        body.Remove("ok");
        _store.Set("catalogue", body.ToJsonString());
        _store.Set("catalogue_version", (string?)body["version"]);
        _store.Set("catalogue_at", LocalStore.Now());
        return true;
    }

    /// <summary>
    /// Passes any call through while still updating Online and Blocked, and returns failing
    /// statuses unchanged.
    /// </summary>
    public async Task<(int Status, JsonObject Body)> Direct(HttpMethod method, string path, JsonNode? body = null)
    {
        var (status, result) = await _server.Call(method, path, body);
        Seen(status, result);
        return (status, result);
    }
}

public static class Log
{
    /// <summary>
    /// While null, Write does nothing.
    /// </summary>
    public static string? Path;

    private static readonly object Lock = new();

    public static void Write(string line)
    {
        try
        {
            lock (Lock)
            {
                if (Path == null) return;
                var info = new FileInfo(Path);
                // Above about 2 MB the log replaces the previous .old file, so at most two files
                // exist.
                if (info.Exists && info.Length > 2_000_000) File.Move(Path, Path + ".old", true);
                File.AppendAllText(Path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + line + Environment.NewLine);
            }
        }
        catch { }
    }
}

public sealed class Updater
{
    /// <summary>
    /// Download cap of 300 MiB (300 × 1,048,576 bytes).
    /// </summary>
    private const long MaxBytes = 314_572_800;
    private readonly LocalStore _store;
    private readonly HttpClient _http;
    private int _busy;
    private string? _url, _sha;
    public string? Version { get; private set; }
    public string? Error { get; private set; }
    public bool Busy => _busy == 1;

    public Updater(LocalStore store)
    {
        _store = store;
        // Redirects are off, so bytes can come only from the URL that Allowed approved.
        _http = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false, ConnectTimeout = TimeSpan.FromSeconds(15) })
            { Timeout = TimeSpan.FromMinutes(15) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("SybeNix/" + ServerClient.AppVersion);
    }

    /// <summary>
    /// If any check fails, the stored offer is cleared. Error is reset only when a different
    /// version is offered, so a failure for the same version stays visible.
    /// </summary>
    public void Offer(JsonNode? app)
    {
        var version = (string?)app?["version"];
        var url = (string?)app?["url"];
        var sha = ((string?)app?["sha256"])?.ToLowerInvariant();
        if (!Newer(version, ServerClient.AppVersion) || !Allowed(url, _store.Get("site"))
            || sha == null || !System.Text.RegularExpressions.Regex.IsMatch(sha, "^[0-9a-f]{64}$"))
        {
            Version = null; _url = _sha = null; return;
        }
        if (Version != version) Error = null;
        Version = version; _url = url; _sha = sha;
    }

    public static bool Newer(string? offered, string mine)
    {
        // Needs three numeric parts of one to four digits each. Version compares them as numbers,
        // so "2.10.0" is newer than "2.9.5". An unparsable current version gives false.
        if (offered == null || !System.Text.RegularExpressions.Regex.IsMatch(offered, @"^\d{1,4}\.\d{1,4}\.\d{1,4}$")) return false;
        return System.Version.TryParse(mine, out var current) && System.Version.Parse(offered) > current;
    }

    public static bool Allowed(string? url, string? site)
    {
        if (url == null || site == null || !Uri.TryCreate(url, UriKind.Absolute, out var u) || !Uri.TryCreate(site, UriKind.Absolute, out var s)) return false;
        if (!string.Equals(Bare(u.Host), Bare(s.Host), StringComparison.OrdinalIgnoreCase)) return false;
        if (!SafeScheme(u)) return false;
        return u.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>https, or plain http only for localhost and 127.0.0.1.</summary>
    public static bool SafeScheme(Uri u)
    {
        var local = u.Host == "localhost" || u.Host == "127.0.0.1";
        return u.Scheme == "https" || (local && u.Scheme == "http");
    }

    private static string Bare(string host) => host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? host[4..] : host;

    public async Task<string?> Install()
    {
        if (Version == null) return Fail("update_none");
        // The atomic swap lets one install run at a time; a second caller gets update_busy.
        if (Interlocked.Exchange(ref _busy, 1) == 1) return Fail("update_busy");
        // Local copies keep this download on one offer even if Offer runs meanwhile.
        var version = Version; var url = _url!; var expected = _sha!;
        try
        {
            var folder = System.IO.Path.Combine(Program.DataDir, "updates"); Directory.CreateDirectory(folder);
            // Old downloads are cleared; files that cannot be deleted are skipped.
            foreach (var old in Directory.GetFiles(folder)) { try { File.Delete(old); } catch { } }
            var file = System.IO.Path.Combine(folder, $"SybeNix-Setup-{version}.exe");
            var part = file + ".part";
            using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            if (!response.IsSuccessStatusCode) { Log.Write($"update: download answered {(int)response.StatusCode}"); return Fail("update_download"); }
            // The declared length is checked up front, and the byte count below catches a missing
            // or wrong header.
            if (response.Content.Headers.ContentLength is > MaxBytes) return Fail("update_download");
            await using (var input = await response.Content.ReadAsStreamAsync())
            await using (var output = File.Create(part))
            {
                var data = new byte[81920]; long total = 0; int read;
                while ((read = await input.ReadAsync(data)) > 0)
                {
                    total += read;
                    // Returning here closes both streams and leaves the .part file, which the next
                    // Install deletes.
                    if (total > MaxBytes) return Fail("update_download");
                    await output.WriteAsync(data.AsMemory(0, read));
                }
            }
            string actual;
            await using (var check = File.OpenRead(part))
                actual = Convert.ToHexString(await SHA256.HashDataAsync(check)).ToLowerInvariant();
            // Both sides are lowercase hex, so the comparison is exact.
            if (actual != expected)
            {
                Log.Write("update: file does not match the website's SHA-256");
                try { File.Delete(part); } catch { }
                return Fail("update_bad_file");
            }
            // The final name is given only after the hash matches, so the launched file is always
            // the verified one.
            File.Move(part, file, true);
            Log.Write("update: starting installer " + version);
            Process.Start(new ProcessStartInfo(file, "/S") { UseShellExecute = false, WorkingDirectory = folder });
            return null;
        }
        catch (Exception e) { Log.Write("update: " + e.Message); return Fail("update_download"); }
        finally { Interlocked.Exchange(ref _busy, 0); }
    }

    /// <summary>
    /// Records the code in Error and returns it; Install returns null only after starting the
    /// installer.
    /// </summary>
    private string Fail(string code) { Error = code; return code; }
}
