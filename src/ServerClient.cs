/*
 * The till's HTTP client to the shop server. Every call goes to the site's BasePath with the
 * device key as a bearer token, sends and reads JSON, and reports an unreachable server as status
 * 0 with an empty object instead of throwing.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;

namespace SybeNix;

public sealed class ServerClient
{
    /// <summary>The app's version as three numbers, compared by Updater.Newer.</summary>
    public const string AppVersion = "1.0.0";
    /// <summary>Every server path (pair, ping, sync, …) hangs under this path on the site.</summary>
    public const string BasePath = "/api/till/";

    private readonly LocalStore _store;
    private readonly HttpClient _http;

    public ServerClient(LocalStore store)
    {
        _store = store;
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("SybeNix/" + AppVersion);
    }

    /// <summary>
    /// The shop's address as typed: a bare host gets https://, plain http is kept only for
    /// localhost and 127.0.0.1, and only scheme://host[:port] is kept. Anything else gives null.
    /// </summary>
    public static string? CleanSite(string? site)
    {
        site = site?.Trim();
        if (string.IsNullOrEmpty(site)) return null;
        if (!site.Contains("://")) site = "https://" + site;
        if (!Uri.TryCreate(site, UriKind.Absolute, out var u) || u.Host.Length == 0) return null;
        if (!Updater.SafeScheme(u)) return null;
        return u.Scheme + "://" + u.Authority;
    }

    /// <summary>The statuses by which the server no longer accepts this device.</summary>
    public static bool Blocking(int status) => status is 401 or 403;

    /// <summary>
    /// One request to site (or the stored "site"). A quiet call leaves its failure out of the log.
    /// </summary>
    public async Task<(int Status, JsonObject Body)> Call(HttpMethod method, string path, JsonNode? body,
        string? site = null, bool quiet = false)
    {
        site ??= _store.Get("site");
        if (site == null) return (0, new JsonObject());
        using var request = new HttpRequestMessage(method, site + BasePath + path);
        if (_store.DeviceKey is string key) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        if (body != null) request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        try
        {
            using var response = await _http.SendAsync(request);
            var text = await response.Content.ReadAsStringAsync();
            JsonObject result;
            try { result = JsonNode.Parse(text) as JsonObject ?? new JsonObject(); }
            catch { result = new JsonObject(); }
            var status = (int)response.StatusCode;
            if (status != 200 && !quiet) Log.Write($"server: {path} answered {status} {result["error"]}");
            return (status, result);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            if (!quiet) Log.Write($"server: {path} failed: {e.Message}");
            return (0, new JsonObject());
        }
    }
}
