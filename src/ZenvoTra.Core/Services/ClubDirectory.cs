using System.Globalization;
using System.Text.Json;
using ZenvoTra.Models;

namespace ZenvoTra.Services;

/// <summary>
/// The clubs of the game, from the list FM ZenvoTra writes into its config folder
/// (BepInEx/config/FMZenvoTra/clubs.json). A missing or unreadable list finds nothing.
/// </summary>
public static class ClubDirectory
{
    private sealed record Entry(int Id, string? Name, string? Nation, string? Division);

    private static string PathIn(string game) => Path.Combine(game, "BepInEx", "config", "FMZenvoTra", "clubs.json");

    private sealed record Loaded(string Path, DateTime Written, List<ClubInfo>? Clubs);

    /// <summary>The last list read, kept until the file changes: the screens look up one club at a time.</summary>
    private static Loaded? last;

    private static List<ClubInfo>? Read(string game)
    {
        var path = PathIn(game);
        try
        {
            var written = File.GetLastWriteTimeUtc(path);
            if (last is { } l && l.Path == path && l.Written == written) return l.Clubs;
            var entries = JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web));
            var clubs = entries?.Select(e => new ClubInfo(e.Id, e.Name ?? "", e.Nation ?? "", e.Division ?? "")).ToList();
            last = new Loaded(path, written, clubs);
            return clubs;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or ArgumentException) { return null; }
    }

    public static bool Available(string game) => Read(game) != null;

    public static ClubInfo? Find(string game, int id) => Read(game)?.FirstOrDefault(c => c.Id == id);

    /// <summary>Clubs whose name holds the text, ignoring case and accents, or whose id is the text, by name; no text finds nothing.</summary>
    public static IReadOnlyList<ClubInfo> Search(string game, string text, int max)
    {
        text = text.Trim();
        if (text.Length == 0) return [];
        var compare = CultureInfo.InvariantCulture.CompareInfo;
        return (Read(game) ?? [])
            .Where(c => compare.IndexOf(c.Name, text, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0
                || c.Id.ToString(CultureInfo.InvariantCulture) == text)
            .OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)
            .Take(max).ToList();
    }
}
