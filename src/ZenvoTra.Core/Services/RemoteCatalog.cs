/*
 * Fetches the stadium catalog from the web or from disk and turns its JSON into entries, warnings
 * and an optional plugin entry. It also fetches packages into a cache whose file names come from
 * the id and the hash. LoadAsync picks the source and hands the text to Parse, which resolves
 * relative links against the catalog's location. DownloadPackageAsync reuses a cached file whose
 * SHA-256 matches; otherwise it streams the body into a .part file, checks its size and hash, and
 * only then moves it into place. One shared HttpClient serves every request.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace ZenvoTra.Services;

/// <summary>
/// The stadium catalog (from the catalog server, or a local file) and the package downloads,
/// kept in a cache folder so an install can be replayed without the network.
/// </summary>
public static class RemoteCatalog
{
    public static string CacheDir { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenvoTra", "cache");

    private static readonly HttpClient Http = Create();

    private static HttpClient Create()
    {
        var c = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("FMZenvoTra");
        return c;
    }

    /// <summary>
    /// Only these two schemes count as network sources; anything else, including file: URIs and
    /// relative paths, is read from disk.
    /// </summary>
    private static bool IsWeb(string url) =>
        url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

    /// <summary>Reads the catalog from an http(s) URL (Signed) or a local file path.</summary>
    /// <exception cref="HttpRequestException"/><exception cref="IOException"/><exception cref="JsonException"/>
    public static async Task<CatalogResult> LoadAsync(string url, CancellationToken ct = default)
    {
        if (IsWeb(url))
            return Parse(await Http.GetStringAsync(url, ct), new Uri(url), signed: true);
        // A file: URI becomes its local path, and a plain path is made absolute against the
        // current directory, so the Uri built from it can act as the base for relative links.
        var path = Path.GetFullPath(url.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ? new Uri(url).LocalPath : url);
        return Parse(await File.ReadAllTextAsync(path, ct), new Uri(path), signed: false);
    }

    /// <summary>
    /// The catalog's entries; one without id, name, version, size, sha256 or file, or repeating an id,
    /// is left out with a warning. Relative file and photo URLs are resolved against the catalog's own.
    /// </summary>
    internal static CatalogResult Parse(string json, Uri from, bool signed)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
            throw new JsonException("The catalog is not a JSON object.");
        // Links resolve against the catalog's own address: for a web catalog "files/a.zip" becomes
        // an absolute URL beside it, for a local one a local path; absolute links stay as they
        // are.
        string Resolve(string link)
        {
            var uri = new Uri(from, link);
            return uri.IsFile ? uri.LocalPath : uri.AbsoluteUri;
        }

        var allFree = Flag(root, "allFree");
        var entries = new List<CatalogEntry>();
        var warnings = new List<string>();
        var ids = new HashSet<string>();
        // A missing or non-array stadiums property gives an empty catalog rather than an error.
        var list = root.TryGetProperty("stadiums", out var s) && s.ValueKind == JsonValueKind.Array ? s.EnumerateArray().ToList() : [];
        for (var i = 0; i < list.Count; i++)
        {
            var e = list[i];
            if (e.ValueKind != JsonValueKind.Object) { warnings.Add($"Entry {i + 1} is not an object."); continue; }
            var id = Text(e, "id");
            // Text trims, so a whitespace-only field counts as missing, and size must be a
            // positive integer; an entry lacking sha256 with size 0 is skipped with "has no
            // sha256, size".
            var missing = new[] { "id", "name", "version", "sha256", "file" }.Where(n => Text(e, n).Length == 0)
                .Concat(Number(e, "size") > 0 ? [] : ["size"]).ToList();
            if (missing.Count > 0) { warnings.Add($"Entry {i + 1} ({id}) has no {string.Join(", ", missing)}."); continue; }
            // The first entry with an id wins, and the duplicate test runs after the missing-field
            // test, so an incomplete duplicate is reported as incomplete.
            if (!ids.Add(id)) { warnings.Add($"Entry {i + 1} repeats the id \"{id}\"."); continue; }
            var photos = e.TryGetProperty("photos", out var p) && p.ValueKind == JsonValueKind.Array
                ? p.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => Resolve(x.GetString()!)).ToList()
                : [];
            // Country is upper-cased for the region lookup, a missing minPlugin becomes "0", and
            // allFree overrides each entry's own free flag.
            entries.Add(new CatalogEntry(id, Text(e, "name"), Text(e, "club"), Text(e, "city"), Text(e, "country").ToUpperInvariant(),
                Text(e, "version"), Text(e, "minPlugin") is { Length: > 0 } min ? min : "0", Number(e, "size"), Text(e, "sha256"),
                Resolve(Text(e, "file")), photos, Text(e, "description"), Flag(e, "featured"), allFree || Flag(e, "free"),
                Text(e, "credits"), Number(e, "released")));
        }

        PluginEntry? plugin = null;
        // The plugin entry is kept only when version, sha256, file and a positive size are all
        // present; otherwise the result carries null, without a warning.
        if (root.TryGetProperty("plugin", out var pl) && pl.ValueKind == JsonValueKind.Object
            && Text(pl, "version").Length > 0 && Text(pl, "sha256").Length > 0 && Text(pl, "file").Length > 0 && Number(pl, "size") > 0)
            plugin = new PluginEntry(Text(pl, "version"), Number(pl, "size"), Text(pl, "sha256"), Resolve(Text(pl, "file")));
        return new CatalogResult(entries, warnings, signed, allFree, Number(root, "published"), plugin);
    }

    private static string Text(JsonElement e, string name) =>
        e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString()!.Trim() : "";

    /// <summary>
    /// Missing values, non-numbers, fractions and numbers too large for a long all read as 0.
    /// </summary>
    private static long Number(JsonElement e, string name) =>
        e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt64(out var n) ? n : 0;

    private static bool Flag(JsonElement e, string name) =>
        e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.True;

    /// <summary>What the package cache holds, in bytes.</summary>
    public static long CacheBytes() => Directory.Exists(CacheDir)
        ? new DirectoryInfo(CacheDir).EnumerateFiles().Sum(f => f.Length)
        : 0;

    /// <summary>
    /// Files are deleted one at a time, so one that cannot be deleted is logged and the rest are
    /// still tried; subfolders are left alone.
    /// </summary>
    public static void ClearCache()
    {
        if (!Directory.Exists(CacheDir)) return;
        foreach (var file in Directory.EnumerateFiles(CacheDir))
        {
            try { File.Delete(file); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { AppLog.Write("cache/clear", e); }
        }
    }

    /// <summary>
    /// The package in the cache folder: a cached file with this SHA-256 is used as it is; otherwise it is
    /// downloaded (with the session as a Bearer token when given) and its size and SHA-256 checked.
    /// </summary>
    /// <exception cref="PatreonException">401 ("sign-in") or 403 ("membership").</exception>
    /// <exception cref="PackageException">Any other failure; no file is left behind.</exception>
    public static async Task<string> DownloadPackageAsync(string url, string id, string sha256, long bytes, string cacheDir,
        IProgress<(long Current, long Total)>? progress, CancellationToken ct, string? session = null)
    {
        Directory.CreateDirectory(cacheDir);
        // The name joins the id with the first 16 characters of the hash, so a new package version
        // gets its own file.
        var path = Path.Combine(cacheDir, $"{id}-{sha256[..Math.Min(16, sha256.Length)]}.zip");
        // A cached copy is used only when its hash matches now; a hit reports full progress at
        // once and skips the network.
        if (FileUtil.HashOf(path).Equals(sha256, StringComparison.OrdinalIgnoreCase))
        {
            progress?.Report((bytes, bytes));
            return path;
        }

        var part = path + ".part";
        try
        {
            using var response = IsWeb(url) ? await SendAsync(url, session, ct) : null;
            await using (var source = response is null ? File.OpenRead(url) : await response.Content.ReadAsStreamAsync(ct))
            await using (var target = File.Create(part))
            {
                var buffer = new byte[81920];
                long done = 0;
                progress?.Report((0, bytes));
                int n;
                // Size is checked per buffer: with 100000 declared bytes and 81920-byte reads, a
                // second full read brings the count to 163840 and stops before that buffer is
                // written.
                while ((n = await source.ReadAsync(buffer, ct)) > 0)
                {
                    done += n;
                    if (done > bytes) throw new PackageException("The download is larger than the catalog says.");
                    await target.WriteAsync(buffer.AsMemory(0, n), ct);
                    progress?.Report((done, bytes));
                }
                if (done != bytes) throw new PackageException($"The download has {done} bytes; the catalog says {bytes}.");
            }
            if (!FileUtil.HashOf(part).Equals(sha256, StringComparison.OrdinalIgnoreCase))
                throw new PackageException("The download does not match the catalog (SHA-256). Try again later.");
            File.Move(part, path, overwrite: true);
            return path;
        }
        catch (HttpRequestException e)
        {
            // Network errors become a PackageException; the PatreonException from SendAsync is not
            // caught here and reaches the caller unchanged.
            throw new PackageException($"The download failed: {e.Message}");
        }
        catch (TaskCanceledException e) when (!ct.IsCancellationRequested)
        {
            // A cancellation not requested through ct comes from the client's timeout and is
            // reported as one; a requested cancellation propagates as it is.
            throw new PackageException($"The download took too long: {e.Message}");
        }
        finally
        {
            // This runs on every exit, and after a successful move there is no .part file, so it
            // only removes what a failed or cancelled download left.
            if (File.Exists(part)) File.Delete(part);
        }
    }

    private static async Task<HttpResponseMessage> SendAsync(string url, string? session, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (session != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session);
        // Returning once the headers arrive lets the caller stream the body and report progress
        // instead of buffering the whole package.
        var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        if (response.IsSuccessStatusCode) return response;
        response.Dispose();
        throw response.StatusCode switch
        {
            HttpStatusCode.Unauthorized => new PatreonException("sign-in", "Sign in with Patreon to download this stadium."),
            HttpStatusCode.Forbidden => new PatreonException("membership", "This stadium is for Patreon members."),
            _ => new PackageException($"The download failed: the server answered {(int)response.StatusCode} {response.ReasonPhrase}."),
        };
    }
}
