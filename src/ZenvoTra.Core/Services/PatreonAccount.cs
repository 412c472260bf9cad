/*
 * Keeps a signed-in session for the server at ApiBase and stores it on disk, encrypted for the
 * current Windows user. SignInAsync opens the browser with a hash of a fresh secret, then polls
 * with that secret until the server hands back a session, which Store saves. RefreshAsync and
 * SignOutAsync send the session as a Bearer token. Session and Status load the file lazily, once,
 * into the static saved field, and later reads use that cached value until Store or Reset changes
 * it. DownloadUrl sends official-host package links through the server.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZenvoTra.Services;

public static class PatreonAccount
{
    /// <summary>The Worker doing sign-in and downloads.</summary>
    public static string ApiBase { get; set; } = "https://stadium-api.example";

    public const string OfficialFiles = "https://files.example/stadiums/";

    public static string SessionPath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZenvoTra", "patreon-session.bin");

    public static TimeSpan PollEvery { get; set; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// With the default values, sign-in makes at most about 300 polls, ten minutes divided by two
    /// seconds, plus the time each request takes.
    /// </summary>
    public static TimeSpan PollLimit { get; set; } = TimeSpan.FromMinutes(10);

    private static readonly HttpClient Http = Create();

    private static HttpClient Create()
    {
        // Redirects are not followed, so a 3xx reply counts as a failure: sign-in keeps polling,
        // and a refresh keeps the cached status. Each request is limited to 30 seconds, and a
        // timeout shows up as a TaskCanceledException.
        var c = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            ConnectTimeout = TimeSpan.FromSeconds(15),
        })
        {
            Timeout = TimeSpan.FromSeconds(30),
        };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("FMZenvoTra");
        return c;
    }

    /// <summary>
    /// This record is serialized to JSON and then encrypted to form the session file.
    /// </summary>
    private sealed record Saved(string Session, string Name, bool Eligible);

    private static Saved? saved;
    /// <summary>
    /// Set before the file is read, so a failed read is not retried until Reset runs.
    /// </summary>
    private static bool loaded;

    /// <summary>The session, or null when nobody is signed in.</summary>
    public static string? Session
    {
        get { Load(); return saved?.Session; }
    }

    public static PatreonStatus? Status
    {
        get { Load(); return saved is { } s ? new PatreonStatus(s.Name, s.Eligible) : null; }
    }

    public static bool SignedIn => Session is not null;

    private static void Load()
    {
        if (loaded)
            return;
        loaded = true;
        try
        {
            if (!File.Exists(SessionPath))
                return;
            byte[] keep = File.ReadAllBytes(SessionPath);
            // With the CurrentUser scope, only the same Windows account can decrypt the file; any
            // other account gets a CryptographicException, which is treated as no session.
            byte[] data = ProtectedData.Unprotect(keep, null, DataProtectionScope.CurrentUser);
            saved = JsonSerializer.Deserialize<Saved>(data);
            // A session of any other length is dropped, which is the same check SignInAsync
            // applies to new sessions.
            if (saved is null || saved.Session.Length != 43)
                saved = null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or CryptographicException or JsonException)
        {
            // An unreadable session is no session: signing in again replaces it.
            AppLog.Write("patreon/load", ex);
            saved = null;
        }
    }

    private static void Store(Saved? value)
    {
        // The cache is updated before the file is written, so even if the write fails, this run of
        // the program still sees the new value.
        saved = value;
        loaded = true;
        try
        {
            if (value is null)
            {
                if (File.Exists(SessionPath))
                    File.Delete(SessionPath);
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(SessionPath)!);
            byte[] data = JsonSerializer.SerializeToUtf8Bytes(value);
            byte[] keep = ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
            // Written beside and moved in so a crash never leaves a half-written session.
            string temp = SessionPath + ".tmp";
            File.WriteAllBytes(temp, keep);
            File.Move(temp, SessionPath, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            AppLog.Write("patreon/store", ex);
        }
    }

    /// <summary>Test support.</summary>
    internal static void Reset()
    {
        // Makes the next read of Session or Status load the file at SessionPath again.
        saved = null;
        loaded = false;
    }

    /// <summary>
    /// Turns standard Base64 into the URL-safe form: '+' becomes '-', '/' becomes '_', and trailing
    /// '=' signs are removed.
    /// </summary>
    private static string B64Url(byte[] b) => Convert.ToBase64String(b)
        .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Opens Patreon's consent page through the Worker and waits for a secret only this
    /// instance knows. The browser never sees the secret, so a link left in the address
    /// bar cannot be traded for a session.
    /// </summary>
    public static async Task<PatreonStatus> SignInAsync(Action<string> openBrowser, CancellationToken ct)
    {
        // The secret stays inside this method. The browser link carries only the SHA-256 of its
        // UTF-8 text, so the server can match a poll by hashing the secret it receives.
        string secret = B64Url(RandomNumberGenerator.GetBytes(32));
        string login = B64Url(SHA256.HashData(Encoding.UTF8.GetBytes(secret)));
        openBrowser(ApiBase.TrimEnd('/') + "/stadium-auth/start?login=" + login);

        DateTime limit = DateTime.UtcNow + PollLimit;
        // The wait comes first, so the first poll is sent PollEvery after the browser opens. If
        // the caller cancels, Task.Delay throws out of the method.
        while (DateTime.UtcNow < limit)
        {
            await Task.Delay(PollEvery, ct);
            HttpResponseMessage resp;
            // A network failure or an HttpClient timeout just leads to the next poll, but
            // cancellation by the caller propagates.
            try { resp = await Http.PostAsJsonAsync(ApiBase.TrimEnd('/') + "/stadium-auth/poll", new { secret }, ct); }
            catch (HttpRequestException) { continue; }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested) { continue; }
            using (resp)
            {
                // Replies 202 and 404 both mean the sign-in has not finished. Only 503 ends it
                // early, and any other failure code is retried until the deadline.
                if (resp.StatusCode == System.Net.HttpStatusCode.Accepted)
                    continue;
                if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
                    continue; // login still in flight
                if (resp.StatusCode == System.Net.HttpStatusCode.ServiceUnavailable)
                    throw new PatreonException("unavailable", "Patreon sign-in is not available right now.");
                if (!resp.IsSuccessStatusCode)
                    continue;

                JsonElement root = await resp.Content.ReadFromJsonAsync<JsonElement>(ct);
                string? status = root.TryGetProperty("status", out JsonElement st) ? st.GetString() : null;
                if (status == "error")
                {
                    // The server's error code is used as the exception Code, falling back to
                    // "error" when it is missing or null.
                    string code = root.TryGetProperty("error", out JsonElement er) ? er.GetString() ?? "error" : "error";
                    throw new PatreonException(code, "Patreon sign-in did not finish.");
                }
                if (status != "ready")
                    continue;

                string session = root.GetProperty("session").GetString() ?? "";
                // Nothing is stored unless the session passes this length check.
                if (session.Length != 43)
                    throw new PatreonException("error", "The server sent an invalid session.");
                // A missing name becomes an empty string, and a missing eligible flag becomes
                // false.
                var result = new PatreonStatus(
                    root.TryGetProperty("name", out JsonElement nm) ? nm.GetString() ?? "" : "",
                    root.TryGetProperty("eligible", out JsonElement el) && el.GetBoolean());
                Store(new Saved(session, result.Name, result.Eligible));
                return result;
            }
        }
        // Reached only when the deadline passes without a "ready" reply.
        throw new PatreonException("timeout", "The sign-in took too long.");
    }

    /// <summary>Looks at the stored session; unknown when there is none.</summary>
    public static async Task<PatreonStatus?> RefreshAsync(CancellationToken ct = default)
    {
        string? session = Session;
        if (session is null)
            return null;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, ApiBase.TrimEnd('/') + "/stadium-auth/me");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session);
            using HttpResponseMessage resp = await Http.SendAsync(req, ct);
            // The server rejected the session, so it is cleared from memory and disk, and callers
            // then see the user as signed out.
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                Store(null);
                return null;
            }
            // Any other failure keeps the cached status and does not drop the session.
            if (!resp.IsSuccessStatusCode)
                return Status;
            JsonElement root = await resp.Content.ReadFromJsonAsync<JsonElement>(ct);
            var result = new PatreonStatus(
                root.TryGetProperty("name", out JsonElement nm) ? nm.GetString() ?? "" : "",
                root.TryGetProperty("eligible", out JsonElement el) && el.GetBoolean());
            // The file is rewritten with the same session and the fresh name and eligibility.
            Store(new Saved(session, result.Name, result.Eligible));
            return result;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            AppLog.Write("patreon/refresh", ex);
            return Status;
        }
    }

    public static async Task SignOutAsync()
    {
        // The session is read before it is cleared so it can still be sent to the server. Because
        // the local sign-out happens first, it stands even if the logout request fails.
        string? session = Session;
        Store(null);
        if (session is null)
            return;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, ApiBase.TrimEnd('/') + "/stadium-auth/logout");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session);
            using HttpResponseMessage _ = await Http.SendAsync(req);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            AppLog.Write("patreon/logout", ex);
        }
    }

    /// <summary>
    /// A package on our own file host is served through the Worker; any other URL is
    /// returned as it is.
    /// </summary>
    public static string DownloadUrl(string packageUrl, string id, string version)
    {
        if (!packageUrl.StartsWith(OfficialFiles, StringComparison.OrdinalIgnoreCase))
            return packageUrl;
        // For id "my stadium" and version "1.0" this gives ApiBase +
        // "/stadium-download/my%20stadium/1.0"; trimming the trailing '/' avoids a double slash.
        return $"{ApiBase.TrimEnd('/')}/stadium-download/{Uri.EscapeDataString(id)}/{Uri.EscapeDataString(version)}";
    }
}
