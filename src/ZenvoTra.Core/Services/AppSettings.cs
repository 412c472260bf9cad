/*
 * Keeps the launcher's settings as one JSON object at a settable path. Load reads it with web
 * naming and gives fresh defaults when the file cannot be read or parsed. Save replaces the whole
 * file atomically.
 */
using System.Text.Json;

namespace ZenvoTra.Services;

/// <summary>The launcher's settings, kept in settings.json; a missing or broken file gives the defaults.</summary>
public sealed class AppSettings
{
    public static string FilePath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZenvoTra", "settings.json");

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public string GamePath { get; set; } = "";
    public string PackagesFolder { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenvoTra", "packages");
    public string CatalogUrl { get; set; } = "https://files.example/stadiums/catalog.json";
    public string ApiBase { get; set; } = PatreonAccount.ApiBase;
    public bool SendUsageEvents { get; set; }

    public static AppSettings Load()
    {
        // Properties absent from the JSON keep their initializers, and a file holding only a JSON
        // null also yields the defaults.
        try { return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Json) ?? new(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }

    /// <exception cref="IOException"/>
    public void Save() => FileUtil.WriteAtomic(FilePath, JsonSerializer.Serialize(this, Json));
}
