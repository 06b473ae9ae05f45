using System.Net.Http;
using System.Text.Json;

namespace SmpEssentials.Services;

/// <summary>
/// Fetches the published update manifest and answers "is there something
/// newer than the version running right now?" for both the app and the
/// plugin. Every check failure (no internet, host down, malformed manifest)
/// is intentionally swallowed and reported as a null manifest — a failed
/// check must never block the app from launching.
/// </summary>
public static class UpdateChecker
{
    private const string ManifestUrl = "https://updates.example/downloads/manifest.json";

    /// <summary>
    /// One shared client, so each manifest fetch is capped at 8 s.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };

    public sealed class ComponentInfo
    {
        public string Version { get; set; } = "";
        public string Url { get; set; } = "";
        public string Filename { get; set; } = "";
    }

    public sealed class Manifest
    {
        public ComponentInfo Plugin { get; set; } = new();
        public ComponentInfo App { get; set; } = new();
    }

    public static async Task<Manifest?> FetchAsync()
    {
        try
        {
            var json = await Http.GetStringAsync(
                Environment.GetEnvironmentVariable("SMPE_MANIFEST_URL") ?? ManifestUrl);
            // GetProperty throws when any expected key is missing. The catch turns that into a
            // null manifest, while a JSON null value becomes an empty string.
            var doc = JsonSerializer.Deserialize<JsonElement>(json);
            return new Manifest
            {
                Plugin = ParseComponent(doc.GetProperty("plugin")),
                App    = ParseComponent(doc.GetProperty("app")),
            };
        }
        catch
        {
            return null;
        }
    }

    private static ComponentInfo ParseComponent(JsonElement e) => new()
    {
        Version  = e.GetProperty("version").GetString() ?? "",
        Url      = e.GetProperty("url").GetString() ?? "",
        Filename = e.GetProperty("filename").GetString() ?? "",
    };

    /// <summary>True when <paramref name="remote"/> is strictly newer than <paramref name="local"/> (dot-separated numeric comparison).</summary>
    public static bool IsNewer(string remote, string local)
    {
        // Non-numeric segments count as 0, e.g. "1.2.beta" compares as 1.2.0.
        static int[] Parse(string v) => v.Split('.').Select(s => int.TryParse(s, out var n) ? n : 0).ToArray();
        var r = Parse(remote);
        var l = Parse(local);
        for (int i = 0; i < Math.Max(r.Length, l.Length); i++)
        {
            // Missing trailing segments count as 0, so "1.2" and "1.2.0" are equal and neither is
            // newer.
            int rv = i < r.Length ? r[i] : 0;
            int lv = i < l.Length ? l[i] : 0;
            if (rv != lv) return rv > lv;
        }
        return false;
    }
}
