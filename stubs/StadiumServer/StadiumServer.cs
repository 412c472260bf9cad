// Stand-in for the two servers ZenvoTra talks to, which cannot be had here:
// - the catalog/file server: serves a data folder's files (catalog.json, packages, photos);
// - the API worker: Patreon sign-in (start, poll, me, logout), paid downloads, usage events.
//   The files under PatreonAccount.OfficialFiles are kept in the data folder's official/, which
//   only the worker's /stadium-download hands out.
// Nobody is a Patreon member here: only a test's own call to MakeMember makes one.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.FileProviders;
using ZenvoTra.Services;

namespace ZenvoTra.Stubs;

public sealed class StadiumServer : IAsyncDisposable
{
    private readonly WebApplication app;
    private readonly string data;
    private readonly string eventsLog;
    private readonly ConcurrentDictionary<string, bool> consented = new();
    private readonly ConcurrentDictionary<string, string> sessions = new();
    private readonly ConcurrentDictionary<string, bool> members = new();

    /// <summary>The server's own address, ending in '/'.</summary>
    public string BaseUrl { get; private set; } = "";

    /// <summary>When set, a sign-in poll answers {"status": "error", "error": SignInError}.</summary>
    public string? SignInError { get; set; }

    /// <summary>When set, a sign-in poll answers 503, as the worker does when Patreon is down.</summary>
    public bool Unavailable { get; set; }

    /// <summary>Test support: the account behind this session becomes a paying member.</summary>
    public void MakeMember(string session) => members[session] = true;

    private StadiumServer(string dataFolder, int port, string eventsLog)
    {
        data = Path.GetFullPath(dataFolder);
        this.eventsLog = eventsLog;
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        app = builder.Build();
        app.UseWhen(c => !c.Request.Path.StartsWithSegments("/official"), a =>
            a.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(data), ServeUnknownFileTypes = true }));
        app.MapGet("/stadium-auth/start", (string login) =>
        {
            consented[login] = true;
            return Results.Text("Signed in to the stand-in worker. You can go back to ZenvoTra.");
        });
        app.MapPost("/stadium-auth/poll", Poll);
        app.MapGet("/stadium-auth/me", (HttpRequest r) => SessionOf(r) is { } s
            ? Results.Json(new { name = sessions[s], eligible = members.ContainsKey(s) })
            : Results.Unauthorized());
        app.MapPost("/stadium-auth/logout", (HttpRequest r) =>
        {
            if (SessionOf(r) is { } s) sessions.TryRemove(s, out _);
            return Results.NoContent();
        });
        app.MapGet("/stadium-download/{id}/{version}", Download);
        app.MapPost("/stadium-events", async (HttpRequest r) =>
        {
            var e = await r.ReadFromJsonAsync<JsonElement>();
            lock (this.eventsLog)
                File.AppendAllText(this.eventsLog, $"{e.GetProperty("kind")} {e.GetProperty("id")} {e.GetProperty("version")}\n");
            return Results.NoContent();
        });
    }

    /// <summary>Starts on 127.0.0.1 at the port (0: any free one).</summary>
    public static async Task<StadiumServer> StartAsync(string dataFolder, int port, string eventsLog)
    {
        var server = new StadiumServer(dataFolder, port, eventsLog);
        await server.app.StartAsync();
        var address = server.app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        server.BaseUrl = address.TrimEnd('/') + "/";
        return server;
    }

    /// <summary>Ends when the server is told to stop: Ctrl+C or SIGTERM.</summary>
    public Task WaitForShutdownAsync() => app.WaitForShutdownAsync();

    private static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private async Task<IResult> Poll(HttpRequest request)
    {
        if (Unavailable) return Results.StatusCode(503);
        var body = await request.ReadFromJsonAsync<JsonElement>();
        var secret = body.TryGetProperty("secret", out var s) ? s.GetString() ?? "" : "";
        var login = B64Url(SHA256.HashData(Encoding.UTF8.GetBytes(secret)));
        if (!consented.TryRemove(login, out _)) return Results.NotFound();
        if (SignInError != null) return Results.Json(new { status = "error", error = SignInError });
        var session = B64Url(RandomNumberGenerator.GetBytes(32));
        sessions[session] = "Stand-in patron";
        return Results.Json(new { status = "ready", session, name = sessions[session], eligible = false });
    }

    private string? SessionOf(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        var session = header.StartsWith("Bearer ") ? header["Bearer ".Length..] : "";
        return sessions.ContainsKey(session) ? session : null;
    }

    /// <summary>A catalog entry's package: free ones (or all, under allFree) for anyone, paid ones for members.</summary>
    private IResult Download(string id, string version, HttpRequest request)
    {
        using var catalog = JsonDocument.Parse(File.ReadAllText(Path.Combine(data, "catalog.json")));
        var root = catalog.RootElement;
        var entry = root.GetProperty("stadiums").EnumerateArray().FirstOrDefault(e =>
            e.TryGetProperty("id", out var i) && i.GetString() == id && e.TryGetProperty("version", out var v) && v.GetString() == version);
        if (entry.ValueKind != JsonValueKind.Object) return Results.NotFound();
        var free = (root.TryGetProperty("allFree", out var all) && all.ValueKind == JsonValueKind.True)
            || (entry.TryGetProperty("free", out var f) && f.ValueKind == JsonValueKind.True);
        if (!free)
        {
            if (SessionOf(request) is not { } session) return Results.Unauthorized();
            if (!members.ContainsKey(session)) return Results.StatusCode(403);
        }
        var file = entry.GetProperty("file").GetString()!;
        if (file.StartsWith(PatreonAccount.OfficialFiles)) file = "official/" + file[PatreonAccount.OfficialFiles.Length..];
        var path = Path.GetFullPath(Path.Combine(data, file));
        return File.Exists(path) ? Results.File(path, "application/zip") : Results.NotFound();
    }

    public async ValueTask DisposeAsync()
    {
        await app.StopAsync();
        await app.DisposeAsync();
    }
}
