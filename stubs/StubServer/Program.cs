// Stand-in for the two outside servers the app talks to, so it can run and be tested on one
// machine: the accounts site (pair-code sign-in, linked servers, ideas, sign-out) and the download
// host (the update manifest, served from stubs/downloads/ under /downloads/). The site's Google
// sign-in and the in-game /link are not rebuilt; two routes stand in for what a person does there:
//   POST api/pair/{code}/confirm  (form: email, displayName)
//   POST api/link                 (form: email, minecraftName, serverAddress)
// State lives in memory. Loopback only. Usage: dotnet run --project stubs/StubServer -- PORT
using System.Security.Cryptography;
using Microsoft.Extensions.FileProviders;

StubServer.Build(int.Parse(args[0]), Path.Combine(AppContext.BaseDirectory, "downloads")).Run();

public static class StubServer
{
    private static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(10);

    private sealed class PairCode
    {
        public DateTime Expires;
        public string? SessionToken, Email, DisplayName;
    }

    private sealed record LinkedServer(string MinecraftName, string ServerAddress);

    private sealed record Idea(string Text);

    public static WebApplication Build(int port, string downloadsFolder)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var app = builder.Build();

        var gate = new object();
        var codes = new Dictionary<string, PairCode>();
        var sessions = new Dictionary<string, string>(); // session token -> email
        var servers = new Dictionary<string, List<LinkedServer>>(); // email -> linked servers

        string TokenOf(HttpRequest request) =>
            request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ")
                ? header["Bearer ".Length..] : "";

        string? EmailFor(HttpRequest request)
        {
            lock (gate)
                return sessions.GetValueOrDefault(TokenOf(request));
        }

        app.MapPost("/api/pair", () =>
        {
            string code = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 6);
            lock (gate)
                codes[code] = new PairCode { Expires = DateTime.UtcNow + CodeLifetime };
            return Results.Json(new { code });
        });

        app.MapGet("/api/pair/{code}", (string code) =>
        {
            lock (gate)
            {
                if (!codes.TryGetValue(code, out var pair))
                    return Results.Json(new { status = "not_found" }, statusCode: 404);
                if (pair.SessionToken == null && DateTime.UtcNow > pair.Expires)
                {
                    codes.Remove(code);
                    return Results.Json(new { status = "expired" }, statusCode: 410);
                }
                if (pair.SessionToken == null)
                    return Results.Json(new { status = "pending" });
                // The token is handed out once; the code is used up.
                codes.Remove(code);
                return Results.Json(new { status = "confirmed", sessionToken = pair.SessionToken,
                                          email = pair.Email, displayName = pair.DisplayName });
            }
        });

        app.MapPost("/api/pair/{code}/confirm", async (string code, HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            string email = form["email"].ToString();
            lock (gate)
            {
                if (email.Length == 0 || !codes.TryGetValue(code, out var pair) || DateTime.UtcNow > pair.Expires)
                    return Results.NotFound();
                pair.SessionToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
                pair.Email = email;
                pair.DisplayName = form["displayName"].ToString();
                sessions[pair.SessionToken] = email;
                return Results.Ok();
            }
        });

        app.MapPost("/api/link", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            string email = form["email"].ToString();
            var server = new LinkedServer(form["minecraftName"].ToString(), form["serverAddress"].ToString());
            lock (gate)
            {
                if (!servers.TryGetValue(email, out var list))
                    servers[email] = list = new List<LinkedServer>();
                list.Add(server);
            }
            return Results.Ok();
        });

        app.MapGet("/api/servers", (HttpRequest request) =>
        {
            if (EmailFor(request) is not { } email) return Results.Unauthorized();
            lock (gate)
                return Results.Json(servers.GetValueOrDefault(email)?.ToList() ?? new List<LinkedServer>());
        });

        app.MapPost("/api/ideas", (HttpRequest request, Idea idea) =>
        {
            if (EmailFor(request) is not { } email) return Results.Unauthorized();
            Console.WriteLine($"Idea from {email}: {idea.Text}");
            return Results.Ok();
        });

        app.MapPost("/api/signout", (HttpRequest request) =>
        {
            lock (gate)
                sessions.Remove(TokenOf(request));
            return Results.Ok();
        });

        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(downloadsFolder),
            RequestPath = "/downloads",
        });
        return app;
    }
}
