using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace SmpEssentials.Services;

/// <summary>
/// Client for the accounts server: pair-code sign-in, the account's linked servers, feature ideas
/// and sign-out. Failures (no internet, host down, refused token, malformed reply) are swallowed
/// and reported as the account page expects: null, false, or a poll status it doesn't know.
/// </summary>
public static class AccountsApi
{
    private const string DefaultBaseUrl = "https://relay.pairing-portal.example/";

    /// <summary>
    /// One shared client, so each request is capped at 8 s.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };

    /// <summary>Base URL, ending in "/"; SMPE_ACCOUNTS_URL overrides the default.</summary>
    private static string BaseUrl =>
        Environment.GetEnvironmentVariable("SMPE_ACCOUNTS_URL") ?? DefaultBaseUrl;

    public sealed class PairPollResult
    {
        /// <summary>"pending", "confirmed", "expired" or "not_found"; "" when the request failed.</summary>
        public string Status { get; set; } = "";
        public string? SessionToken { get; set; }
        public string? Email { get; set; }
        public string? DisplayName { get; set; }
    }

    public sealed class LinkedServer
    {
        public string MinecraftName { get; set; } = "";
        public string ServerAddress { get; set; } = "";
    }

    public static async Task<string?> RequestPairCodeAsync()
    {
        try
        {
            using var response = await Http.PostAsync(BaseUrl + "api/pair", null);
            response.EnsureSuccessStatusCode();
            var reply = await response.Content.ReadFromJsonAsync<JsonElement>();
            return reply.GetProperty("code").GetString();
        }
        catch
        {
            return null;
        }
    }

    public static async Task<PairPollResult> PollPairCodeAsync(string code)
    {
        try
        {
            // The status is read from the body whatever the HTTP status, so "not_found" and
            // "expired" arrive even when the server sends them with an error code.
            using var response = await Http.GetAsync(BaseUrl + "api/pair/" + Uri.EscapeDataString(code));
            return await response.Content.ReadFromJsonAsync<PairPollResult>() ?? new PairPollResult();
        }
        catch
        {
            return new PairPollResult();
        }
    }

    public static async Task<List<LinkedServer>?> GetLinkedServersAsync(string sessionToken)
    {
        try
        {
            using var response = await SendAsync(HttpMethod.Get, "api/servers", sessionToken);
            return response.IsSuccessStatusCode
                ? await response.Content.ReadFromJsonAsync<List<LinkedServer>>()
                : null;
        }
        catch
        {
            return null;
        }
    }

    public static async Task<bool> SubmitIdeaAsync(string sessionToken, string text)
    {
        try
        {
            using var response = await SendAsync(HttpMethod.Post, "api/ideas", sessionToken,
                                                 JsonContent.Create(new { text }));
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    public static async Task SignOutAsync(string sessionToken)
    {
        try
        {
            using var response = await SendAsync(HttpMethod.Post, "api/signout", sessionToken);
        }
        catch { } // the page clears the local session either way
    }

    private static Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, string sessionToken,
                                                       HttpContent? content = null)
    {
        var request = new HttpRequestMessage(method, BaseUrl + path) { Content = content };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sessionToken);
        return Http.SendAsync(request);
    }
}
