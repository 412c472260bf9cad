/*
 * Builds throwaway game folders and stadium package zips under one temp directory per Temp
 * instance, and offers helpers that the test classes share. Temp owns that directory: Game and
 * Package write into it, and Dispose deletes it. Installs.Install opens a package with the hash of
 * its own bytes and then installs it, using All unless other options are given. Snapshot flattens
 * a folder into text so that a test can check the folder is unchanged after a failed step.
 */
using System.IO.Compression;
using System.Text.Json;
using ZenvoTra.Services;

namespace ZenvoTra.Tests;

/// <summary>Temporary stand-in game folders and packages, made and removed by the tests.</summary>
public sealed class Temp : IDisposable
{
    /// <summary>
    /// Each instance gets its own uniquely named directory, so tests that run side by side never
    /// share files.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("zenvotra-").FullName;

    /// <summary>
    /// Path("a", "b") gives Root/a/b. Because this method hides System.IO.Path inside the class,
    /// the class spells out System.IO.Path in full wherever it needs it.
    /// </summary>
    public string Path(params string[] parts) => System.IO.Path.Combine([Root, .. parts]);

    /// <summary>A game folder that GameFolder.Validate accepts: fm.exe and BepInEx, with an optional plugin.</summary>
    public string Game(string? pluginVersion = null)
    {
        // Every call writes to the same "game" folder, so a second call on one Temp reuses and
        // overwrites it.
        var game = Path("game");
        Directory.CreateDirectory(System.IO.Path.Combine(game, "BepInEx"));
        File.WriteAllText(System.IO.Path.Combine(game, "fm.exe"), "");
        if (pluginVersion != null)
        {
            Directory.CreateDirectory(StadiumInstaller.PluginDir(game));
            // The text "old plugin" differs from the "plugin X" text that Package writes, so a
            // test can see whether the plugin was replaced.
            File.WriteAllText(System.IO.Path.Combine(StadiumInstaller.PluginDir(game), "FMZenvoTra.dll"), "old plugin");
            File.WriteAllText(System.IO.Path.Combine(StadiumInstaller.PluginDir(game), "version.txt"), pluginVersion);
        }
        return game;
    }

    /// <summary>A stadium package as DESIGN.md gives it; with pluginVersion it carries plugin/FMZenvoTra.dll.</summary>
    public string Package(string id, string version, int[] stadiums, int[] clubs, string? pluginVersion = null,
        string minPlugin = "1.0", string? name = null)
    {
        // The file is named from name, falling back to id, plus the version, so two packages with
        // the same id and version in one Temp overwrite each other.
        var path = Path($"{name ?? id}-{version}.zip");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // The display name is the id in upper case, which is why the tests expect "ARRUDA". When
        // no plugin is bundled, pluginVersion is written as null.
        Add(zip, "stadium/stadium.json", JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["id"] = id, ["name"] = id.ToUpperInvariant(), ["version"] = version, ["minPlugin"] = minPlugin,
            ["pluginVersion"] = pluginVersion, ["fm"] = new { stadiums, clubs },
        }));
        // model.txt holds "id version", which lets tests read back which version ended up on disk.
        Add(zip, "stadium/model.txt", $"{id} {version}");
        if (pluginVersion != null) Add(zip, "plugin/FMZenvoTra.dll", "plugin " + pluginVersion);
        return path;
    }

    public static void Add(ZipArchive zip, string name, string text)
    {
        // Entries are stored without compression, so their text appears verbatim in the zip bytes;
        // the damaged-package test depends on this.
        using var writer = new StreamWriter(zip.CreateEntry(name, CompressionLevel.NoCompression).Open());
        writer.Write(text);
    }

    public void Dispose()
    {
        // Only IOException is swallowed, so a file that is still held open does not fail the test;
        // any other exception still surfaces.
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}

public static class Installs
{
    /// <summary>
    /// The default options for these helpers: both Databases and ClaimHome are on.
    /// </summary>
    public static readonly InstallOptions All = new(Databases: true, ClaimHome: true);

    public static void Install(this StadiumInstaller installer, string game, string package, InstallOptions? options = null)
    {
        // The hash is taken from the file itself, so the hash check in Open always matches. A
        // corrupted zip gets past this check and fails later, during Install.
        using var pkg = StadiumPackage.Open(package, FileUtil.HashOf(package));
        installer.Install(game, pkg, options ?? All, null, CancellationToken.None);
    }

    public static string Mapping(string game) => File.ReadAllText(MappingFile.PathIn(game));

    /// <summary>Every file under the folder with its text, to compare a folder before and after.</summary>
    public static string Snapshot(string folder) => string.Join("\n", Directory
        .EnumerateFiles(folder, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal)
        .Where(f => !f.EndsWith(".lock") && !f.EndsWith(".bak"))
        .Select(f => System.IO.Path.GetRelativePath(folder, f) + "=" + File.ReadAllText(f)));
}
