using System.Net.Http.Json;

namespace ZenvoTra.Services;

/// <summary>"download" and "install" events, posted to the worker when the setting is on. Never throws.</summary>
public static class UsageEvents
{
    /// <summary>The setting sendUsageEvents.</summary>
    public static bool Enabled { get; set; }

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public static void Send(string id, string version, string kind)
    {
        if (!Enabled) return;
        var url = PatreonAccount.ApiBase.TrimEnd('/') + "/stadium-events";
        _ = Task.Run(async () =>
        {
            try
            {
                using var response = await Http.PostAsJsonAsync(url, new { id, version, kind });
                response.EnsureSuccessStatusCode();
            }
            catch (Exception e)
            {
                AppLog.Write("events", e);
            }
        });
    }
}
