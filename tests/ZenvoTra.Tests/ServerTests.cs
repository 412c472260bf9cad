/*
 * Starts StadiumServer in-process on a free port for each test and points the app's static
 * settings at it and at a per-test Temp: the settings file, the cache folder, the session file,
 * the API base and the poll interval. Tests cover the signed catalog and a local unsigned one,
 * downloads with cache, hash and size checks, paid downloads behind sign-in and membership,
 * installing the catalog plugin, usage events and sign-in failures. These tests change shared
 * statics, so the class is placed in the "statics" collection, which keeps xUnit from running them
 * alongside other tests in that collection.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZenvoTra.Services;
using ZenvoTra.Stubs;
using ZenvoTra.ViewModels;

namespace ZenvoTra.Tests;

/// <summary>The catalog, downloads, plugin, events and sign-in against the stand-in server, run in-process.</summary>
[Collection("statics")]
public class ServerTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own Temp.
    /// </summary>
    readonly Temp t = new();
    /// <summary>
    /// This is assigned in InitializeAsync before any test body runs.
    /// </summary>
    StadiumServer server = null!;

    /// <summary>
    /// The server's data is read from the "data" folder beside the test binaries.
    /// </summary>
    static string Data => Path.Combine(AppContext.BaseDirectory, "data");

    public async Task InitializeAsync()
    {
        AppSettings.FilePath = t.Path("settings.json");
        RemoteCatalog.CacheDir = t.Path("cache");
        // Port 0 lets the system pick a free port. Events go to events.log, which the usage test
        // reads.
        server = await StadiumServer.StartAsync(Data, 0, t.Path("events.log"));
        PatreonAccount.ApiBase = server.BaseUrl;
        PatreonAccount.SessionPath = t.Path("session.bin");
        PatreonAccount.PollEvery = TimeSpan.FromMilliseconds(20);
        // Reset runs after the paths are redirected, so no sign-in state carries over from an
        // earlier test.
        PatreonAccount.Reset();
    }

    public async Task DisposeAsync()
    {
        // The server is stopped before the temp folder is deleted, so it no longer holds its log
        // file open.
        await server.DisposeAsync();
        t.Dispose();
    }

    Task<CatalogResult> Catalog() => RemoteCatalog.LoadAsync(server.BaseUrl + "catalog.json");

    /// <summary>
    /// Each value defaults to the catalog entry, and overriding one lets a test supply a wrong URL,
    /// hash or size.
    /// </summary>
    static Task<string> Download(CatalogEntry e, string? url = null, string? sha = null, long? size = null, string? session = null) =>
        RemoteCatalog.DownloadPackageAsync(url ?? e.File, e.Id, sha ?? e.Sha256, size ?? e.Size, RemoteCatalog.CacheDir, null, default, session);

    [Fact]
    public async Task The_catalog_from_the_server_is_signed_with_relative_urls_resolved()
    {
        var catalog = await Catalog();
        Assert.True(catalog.Signed);
        Assert.Empty(catalog.Warnings);
        Assert.Equal(1765300000, catalog.Published);
        var free = catalog.Entries.Single(e => e.Free);
        Assert.Equal(server.BaseUrl + "packages/ressacada-1.0.0.zip", free.File);
        Assert.Equal([server.BaseUrl + "photos/ressacada.png"], free.Photos);
        // The paid entry keeps its official files URL and is not rebased onto the test server.
        Assert.StartsWith(PatreonAccount.OfficialFiles, catalog.Entries.Single(e => !e.Free).File);
        Assert.Equal(server.BaseUrl + "packages/plugin-1.2.0.zip", catalog.Plugin!.File);
    }

    [Fact]
    public async Task A_catalog_file_is_unsigned_skips_bad_entries_and_allFree_frees_the_rest()
    {
        var path = t.Path("local", "catalog.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Entry a is valid, b has no sha256, the second a repeats an id, and 7 is not an object.
        // That gives one entry and three warnings.
        const string ok = """ "name": "A", "version": "1", "size": 5, "sha256": "ab", "file": "pk/a.zip", "country": "br" """;
        File.WriteAllText(path, $$"""
            {"allFree": true, "stadiums": [{"id": "a", {{ok}}}, {"id": "b", "name": "B", "version": "1", "size": 5, "file": "b.zip"},
             {"id": "a", {{ok}}}, 7]}
            """);
        var catalog = await RemoteCatalog.LoadAsync(path);
        Assert.False(catalog.Signed);
        Assert.True(catalog.AllFree);
        Assert.Null(catalog.Plugin);
        var entry = Assert.Single(catalog.Entries);
        // The country is upper-cased, the file is resolved relative to the catalog's folder, and
        // allFree marks the entry free.
        Assert.Equal((true, "BR", t.Path("local", "pk", "a.zip")), (entry.Free, entry.Country, entry.File));
        Assert.Equal(3, catalog.Warnings.Count);
        Assert.Contains("sha256", catalog.Warnings[0]);
        Assert.Contains("repeats", catalog.Warnings[1]);
        // A top-level array is not a catalog, so loading it throws JsonException.
        await Assert.ThrowsAsync<JsonException>(() => { File.WriteAllText(path, "[]"); return RemoteCatalog.LoadAsync(path); });
    }

    [Fact]
    public async Task A_free_package_is_downloaded_once_then_taken_from_the_cache()
    {
        var free = (await Catalog()).Entries.Single(e => e.Free);
        string url, first;
        var reports = new List<(long, long)>();
        // Get reads url at call time, so the same helper serves both the live download and the
        // cache-only call.
        Task<string> Get() => RemoteCatalog.DownloadPackageAsync(url, free.Id, free.Sha256, free.Size, RemoteCatalog.CacheDir,
            new Sync(reports.Add), default);
        // This server is shut down after the first download, so the second call can only succeed
        // from the cache.
        await using (var own = await StadiumServer.StartAsync(Data, 0, t.Path("own.log")))
        {
            url = own.BaseUrl + "packages/ressacada-1.0.0.zip";
            first = await Get();
        }
        Assert.Equal(free.Sha256, FileUtil.HashOf(first));
        Assert.Equal(free.Size, RemoteCatalog.CacheBytes());
        // The reports are the start (0, size) and the end (size, size).
        Assert.Equal([(0, free.Size), (free.Size, free.Size)], reports); // a download starts below its total

        // That server is gone: only the cache can answer now.
        reports.Clear();
        Assert.Equal(first, await Get());
        // A cache hit gives a single report, already at full size.
        Assert.Equal([(free.Size, free.Size)], reports);

        RemoteCatalog.ClearCache();
        Assert.Equal(0, RemoteCatalog.CacheBytes());
    }

    [Fact]
    public async Task A_wrong_SHA256_or_size_is_refused_and_leaves_no_file()
    {
        var free = (await Catalog()).Entries.Single(e => e.Free);
        // A hash that does not match is refused, and the message names SHA-256.
        Assert.Contains("SHA-256", (await Assert.ThrowsAsync<PackageException>(() => Download(free, sha: new string('a', 64)))).Message);
        await Assert.ThrowsAsync<PackageException>(() => Download(free, size: free.Size - 1));
        await Assert.ThrowsAsync<PackageException>(() => Download(free, url: server.BaseUrl + "packages/missing.zip"));
        // The failed downloads must leave no partial file in the cache folder.
        Assert.Empty(Directory.GetFiles(RemoteCatalog.CacheDir));
    }

    [Fact]
    public async Task A_paid_package_needs_a_session_and_a_membership()
    {
        var paid = (await Catalog()).Entries.Single(e => !e.Free);
        // Because ApiBase points at the test server, the official file URL is rewritten to
        // stadium-download/id/version on that server.
        var url = PatreonAccount.DownloadUrl(paid.File, paid.Id, paid.Version);
        Assert.Equal($"{server.BaseUrl}stadium-download/heriberto_hulse/1.0.0", url);

        // Without a session the refusal code is "sign-in".
        Assert.Equal("sign-in", (await Assert.ThrowsAsync<PatreonException>(() => Download(paid, url))).Code);
        var session = await SignInAsBrowserAndApp();
        Assert.Equal("membership", (await Assert.ThrowsAsync<PatreonException>(() => Download(paid, url, session: session))).Code);

        // The server now treats this session as a member, so the same download succeeds.
        server.MakeMember(session);
        Assert.Equal(paid.Sha256, FileUtil.HashOf(await Download(paid, url, session: session)));
        // An unknown version with a bad hash still fails as a package error, not as a membership
        // error.
        await Assert.ThrowsAsync<PackageException>(() => Download(paid, PatreonAccount.DownloadUrl(paid.File, paid.Id, "9.9"), sha: "x", session: session));
    }

    [Fact]
    public async Task A_stadium_from_the_catalog_installs_with_the_catalog_plugin()
    {
        var catalog = await Catalog();
        var free = catalog.Entries.Single(e => e.Free);
        var game = t.Game();
        var installer = new StadiumInstaller();
        using var package = StadiumPackage.Open(await Download(free), free.Sha256);
        Assert.True(StadiumInstaller.NeedsPlugin(game, package));

        // With no plugin source, EnsureAsync fails with "offers none".
        PluginSource.Current = null;
        Assert.Contains("offers none", (await Assert.ThrowsAsync<InstallException>(() =>
            PluginSource.EnsureAsync(game, package, installer, null, null, default))).Message);

        PluginSource.Current = catalog.Plugin;
        await PluginSource.EnsureAsync(game, package, installer, null, null, default);
        Assert.Equal("1.2.0", StadiumInstaller.ReadPluginVersion(game));
        // The goals folder comes from the catalog's plugin package.
        Assert.True(Directory.Exists(Path.Combine(StadiumInstaller.PluginDir(game), "goals")));
        Assert.False(StadiumInstaller.NeedsPlugin(game, package));

        installer.Install(game, package, Installs.All, null, default);
        Assert.Equal("Installed", DiskState.Read(game, [free.Id]).StateOf(free.Id, free.Version));
    }

    [Fact]
    public async Task Usage_events_are_sent_only_when_the_setting_is_on()
    {
        try
        {
            UsageEvents.Enabled = false;
            UsageEvents.Send("ressacada", "1.0.0", "download");
            UsageEvents.Enabled = true;
            UsageEvents.Send("ressacada", "1.0.0", "install");
            var log = t.Path("events.log");
            // Polls every 50 ms for up to 100 tries, about 5 seconds, until the log file appears;
            // the extra 100 ms lets any later line arrive.
            for (var i = 0; i < 100 && !File.Exists(log); i++) await Task.Delay(50);
            await Task.Delay(100);
            // Only the "install" event sent while the setting was on may appear.
            Assert.Equal(["install ressacada 1.0.0"], File.ReadAllLines(log));
        }
        finally { UsageEvents.Enabled = false; }
    }

    [Fact]
    public async Task Sign_in_ends_in_the_worker_error_or_unavailable()
    {
        using var browser = new HttpClient();
        // Fetches the sign-in URL synchronously, as a browser opening it would.
        void Open(string url) => browser.GetStringAsync(url).GetAwaiter().GetResult();

        server.SignInError = "not-a-patron";
        Assert.Equal("not-a-patron", (await Assert.ThrowsAsync<PatreonException>(() => PatreonAccount.SignInAsync(Open, default))).Code);
        server.Unavailable = true;
        // Setting Unavailable on the server makes sign-in fail with the "unavailable" code.
        Assert.Equal("unavailable", (await Assert.ThrowsAsync<PatreonException>(() => PatreonAccount.SignInAsync(Open, default))).Code);
        // The failed sign-ins leave no status behind, and refresh finds no session.
        Assert.Null(PatreonAccount.Status);
        Assert.Null(await PatreonAccount.RefreshAsync());
    }

    /// <summary>The worker's sign-in as the browser and PatreonAccount make it (whose session store needs Windows).</summary>
    async Task<string> SignInAsBrowserAndApp()
    {
        using var http = new HttpClient();
        const string secret = "a-secret-only-this-test-knows";
        // The login value is the base64url SHA-256 of the secret without padding, so only the
        // holder of the secret can claim the session when polling.
        var login = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(secret))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // Start registers the login hash; the poll then presents the secret itself and receives
        // the session.
        await http.GetStringAsync($"{server.BaseUrl}stadium-auth/start?login={login}");
        using var poll = await http.PostAsJsonAsync(server.BaseUrl + "stadium-auth/poll", new { secret });
        return (await poll.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("session").GetString()!;
    }

    /// <summary>
    /// Calls report directly on the reporting thread, unlike Progress&lt;T&gt;, which posts to a
    /// captured context; this way the list is complete before the assertions run.
    /// </summary>
    sealed class Sync(Action<(long, long)> report) : IProgress<(long Current, long Total)>
    {
        public void Report((long Current, long Total) value) => report(value);
    }
}
