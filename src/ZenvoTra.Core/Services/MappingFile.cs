using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZenvoTra.Services;

/// <summary>
/// The stadium/club mapping file the game mod reads. Edited in place: entries this
/// package does not own are left as they are.
/// </summary>
public sealed class MappingFile
{
    public static string PathIn(string game)
        => Path.Combine(game, "BepInEx", "config", "FMZenvoTra", "mapping.json");

    /// <summary>Reads what exists. A broken file is refused, never rewritten.</summary>
    public static MappingFile Load(string path)
    {
        if (!File.Exists(path))
            return new MappingFile(new JsonObject
            {
                ["default"] = "",
                ["stadiums"] = new JsonObject(),
                ["clubs"] = new JsonObject(),
            });

        try
        {
            string text = new UTF8Encoding(false, true).GetString(File.ReadAllBytes(path)).TrimStart('﻿');
            var node = JsonNode.Parse(text, null, new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true,
            });
            var root = node as JsonObject ?? throw new MappingException("mapping.json must be a JSON object.");
            _ = root["default"];
            foreach (string section in new[] { "stadiums", "clubs" })
            {
                if (root[section] is null)
                    root[section] = new JsonObject();
                else if (root[section] is not JsonObject)
                    throw new MappingException($"mapping.json: \"{section}\" must be an object.");
            }

            root["default"] ??= "";
            return new MappingFile(root);
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException)
        {
            throw new MappingException(
                $"mapping.json has errors ({ex.Message}). Fix or remove it; nothing was changed.");
        }
        catch (IOException ex)
        {
            throw new MappingException($"mapping.json could not be read: {ex.Message}");
        }
    }

    private readonly JsonObject root;

    private MappingFile(JsonObject root)
    {
        this.root = root;
    }

    private JsonObject Section(string key) => (JsonObject)root[key]!;

    /// <summary>The fallback stadium.</summary>
    public string Default
    {
        get => root["default"] is JsonValue v && v.TryGetValue<string>(out string? s) ? s.Trim() : "";
        set => root["default"] = value;
    }

    /// Adds or removes the package's own rules. Rules that point at another stadium are
    /// never overwritten — the user re-maps a contested one by hand.
    public void Apply(PackageInfo info, bool stadiumRule, bool clubRule,
        IEnumerable<int>? extraClubs = null, IEnumerable<int>? removedClubs = null)
    {
        Set(info.Id, info.Stadiums, "stadiums", stadiumRule);
        Set(info.Id, info.Clubs, "clubs", clubRule);

        // Clubs removed from (or a stadium removed by) an update leave no rule behind.
        JsonObject clubs = Section("clubs");
        foreach (int removed in removedClubs ?? Array.Empty<int>())
            if (clubs[removed.ToString()] is JsonValue jv && jv.TryGetValue<string>(out string? atual)
                && atual == info.Id)
                clubs.Remove(removed.ToString());

        // Extra clubs point at this stadium; a club another stadium already owns is refused.
        foreach (int club in extraClubs ?? Array.Empty<int>())
        {
            if (club <= 0)
                continue;
            string? dono = OwnerOf("clubs", club.ToString());
            if (dono != null && dono != info.Id)
                throw new MappingException($"Club {club} already uses the stadium \"{dono}\". Remove it there first.");
            clubs[club.ToString()] = info.Id;
        }
    }

    private string? OwnerOf(string key, string id)
        => Section(key)[id] is JsonValue jv && jv.TryGetValue<string>(out string? dono) && dono.Length > 0 ? dono : null;

    /// <summary>Which stadium each club is mapped to.</summary>
    public IReadOnlyDictionary<int, string> ClubOwners() => Section("clubs")
        .Where(p => int.TryParse(p.Key, out _) && p.Value is JsonValue jv
            && jv.TryGetValue<string>(out string? owner) && owner.Length > 0)
        .ToDictionary(p => int.Parse(p.Key), p => (string)p.Value!);

    /// <summary>Every club currently mapped to this stadium.</summary>
    public IReadOnlyList<int> ClubsOf(string stadiumId) => Section("clubs")
        .Where(p => p.Value is JsonValue jv && jv.TryGetValue<string>(out string? owner)
            && owner == stadiumId && int.TryParse(p.Key, out _))
        .Select(p => int.Parse(p.Key)).ToList();

    /// <summary>True when an entry still points at this package (or holds no string).</summary>
    public bool Uses(string key, int id, string stadiumId)
    {
        JsonNode? node = Section(key)[id.ToString()];
        return node is not JsonValue jv || !jv.TryGetValue<string>(out string? owner) || owner == stadiumId;
    }

    private void Set(string me, IReadOnlyList<PackageRow> rows, string key, bool on)
    {
        JsonObject section = Section(key);
        foreach (PackageRow row in rows)
        {
            string id = row.Id.ToString();
            JsonNode? node = section[id];
            string? owner = node is JsonValue jv ? jv.TryGetValue<string>(out string? v) ? v : null : null;
            if (node is not null && owner is null)
            {
                // not a string: replaced only when the rule is on
                if (on)
                    section[id] = me;
                continue;
            }
            if (on)
            {
                if (string.IsNullOrEmpty(owner) || owner == me)
                    section[id] = me;
            }
            else if (string.IsNullOrEmpty(owner) || owner == me)
            {
                section[id] = "";
            }
        }
    }

    /// <summary>Removes every rule that belongs to this package.</summary>
    public void Drop(PackageInfo info)
    {
        var mine = new Dictionary<string, HashSet<string>>
        {
            ["stadiums"] = info.Stadiums.Select(r => r.Id.ToString()).ToHashSet(),
            ["clubs"] = info.Clubs.Select(r => r.Id.ToString()).ToHashSet(),
        };
        foreach (string section in new[] { "stadiums", "clubs" })
        {
            JsonObject s = Section(section);
            foreach (string id in s.Select(p => p.Key).ToList())
            {
                string? owner = s[id] is JsonValue jv && jv.TryGetValue<string>(out string? v) ? v : null;
                if (owner == info.Id || (string.IsNullOrEmpty(owner) && mine[section].Contains(id)))
                    s.Remove(id);
            }
        }

        if (root["default"] is JsonValue d && d.TryGetValue<string>(out string? def) && def == info.Id)
            root["default"] = "";
    }

    /// <exception cref="IOException"/>
    public void Save(string path)
    {
        string text = root.ToJsonString(new JsonSerializerOptions
        {
            WriteIndented = true,
            // Leave apostrophes and accents unescaped.
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        }) + "\n";
        FileUtil.WriteAtomic(path, text);
    }
}

public sealed class MappingException : Exception
{
    public MappingException(string message) : base(message)
    {
    }
}
