/*
 * The owner's alert sound. The first request fetches it from the linked site and keeps a copy,
 * with its content type, under Program.DataDir; every later request is answered from that copy,
 * online or not.
 */
using System.Security.Cryptography;
using System.Text;

namespace SybeNix;

public static class SoundCache
{
    private static readonly HttpClient Http =
        new(new SocketsHttpHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// u is read against site, and only the site's own scheme, host and port are fetched from.
    /// Null without a link, for a u elsewhere, or when nothing can be fetched and no copy exists.
    /// </summary>
    public static async Task<(byte[] bytes, string type)?> Get(string? u, string? site)
    {
        if (u == null || site == null || !Uri.TryCreate(site, UriKind.Absolute, out var root)
            || !Uri.TryCreate(root, u, out var url)
            || Uri.Compare(url, root, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) != 0)
            return null;

        var folder = Path.Combine(Program.DataDir, "sounds");
        var file = Path.Combine(folder, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url.AbsoluteUri))));
        if (File.Exists(file) && File.Exists(file + ".type"))
            return (await File.ReadAllBytesAsync(file), await File.ReadAllTextAsync(file + ".type"));

        try
        {
            using var response = await Http.GetAsync(url);
            if (!response.IsSuccessStatusCode) return null;
            var bytes = await response.Content.ReadAsByteArrayAsync();
            var type = response.Content.Headers.ContentType?.ToString() ?? "application/octet-stream";
            Directory.CreateDirectory(folder);
            await File.WriteAllBytesAsync(file, bytes);
            await File.WriteAllTextAsync(file + ".type", type);
            return (bytes, type);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            Log.Write("sound: " + e.Message);
            return null;
        }
    }
}
