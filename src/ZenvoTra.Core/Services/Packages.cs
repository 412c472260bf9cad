using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace ZenvoTra.Services;

/// <summary>A stadium or club number the package maps, from stadium.json's "fm" lists.</summary>
public sealed record PackageRow(int Id, string Name);

/// <summary>What stadium.json says of a stadium. PluginVersion is "0" when the package carries no plugin.</summary>
public sealed record PackageInfo(string Id, string Name, string Version, string PluginVersion, string MinPlugin,
    IReadOnlyList<PackageRow> Stadiums, IReadOnlyList<PackageRow> Clubs);

/// <summary>One file in a package: Target is the entry's path, Size and Crc come from the zip entry itself.</summary>
public sealed record PackageFile(string Target, long Size, uint Crc, ZipArchiveEntry Entry)
{
    /// <summary>
    /// Directory entries (names ending in '/') are skipped, and an empty prefix takes every file.
    /// Target keeps the prefix, so a file under stadium/ is listed as "stadium/…".
    /// </summary>
    internal static List<PackageFile> FilesOf(ZipArchive zip, string prefix = "") => zip.Entries
        .Where(e => e.FullName.StartsWith(prefix, StringComparison.Ordinal) && !e.FullName.EndsWith('/'))
        .Select(e => new PackageFile(e.FullName, e.Length, e.Crc32, e)).ToList();

    /// <summary>Opens the zip, after checking the file's SHA-256 when one is given.</summary>
    internal static ZipArchive OpenZip(string path, string? sha256)
    {
        // Both the hash read and the open can fail on I/O, so both sit inside the try. A
        // PackageException thrown for a hash mismatch is none of the caught types and passes
        // through unchanged.
        try
        {
            // A null sha256 skips the check. The comparison ignores case, so upper- and lower-case
            // hex digests both match.
            if (sha256 != null && !FileUtil.HashOf(path).Equals(sha256, StringComparison.OrdinalIgnoreCase))
                throw new PackageException("The package does not match the catalog (SHA-256); it may be damaged. Download it again.");
            return ZipFile.OpenRead(path);
        }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            throw new PackageException($"The package could not be opened: {e.Message}");
        }
    }
}

public sealed class PackageException(string message) : Exception(message);

/// <summary>A stadium package: stadium/stadium.json, the rest of stadium/, and optionally plugin/FMZenvoTra.dll.</summary>
public sealed class StadiumPackage : IDisposable
{
    private readonly ZipArchive zip;

    private StadiumPackage(ZipArchive zip, PackageInfo info)
    {
        this.zip = zip;
        Info = info;
        StadiumFiles = PackageFile.FilesOf(zip, "stadium/");
        PluginFiles = PackageFile.FilesOf(zip, "plugin/");
    }

    public PackageInfo Info { get; }
    public IReadOnlyList<PackageFile> StadiumFiles { get; }
    public IReadOnlyList<PackageFile> PluginFiles { get; }

    private sealed record Fm(int[]? Stadiums, int[]? Clubs);
    private sealed record Manifest(string? Id, string? Name, string? Version, string? MinPlugin, string? PluginVersion, Fm? Fm);

    /// <exception cref="PackageException">The file is not a readable stadium package, or its SHA-256 differs.</exception>
    public static StadiumPackage Open(string path, string? sha256)
    {
        // From here on the archive is open, and every failure below must dispose it before
        // leaving.
        var zip = PackageFile.OpenZip(path, sha256);
        try
        {
            var entry = zip.GetEntry("stadium/stadium.json") ?? throw new PackageException("This is not a stadium package (no stadium/stadium.json).");
            Manifest? m;
            using (var stream = entry.Open())
                m = JsonSerializer.Deserialize<Manifest>(stream, new JsonSerializerOptions(JsonSerializerDefaults.Web));
            // Id and version must be non-empty. The other fields fall back instead: Name to the
            // id, and PluginVersion and MinPlugin to "0".
            if (m?.Id is not { Length: > 0 } id || m.Version is not { Length: > 0 } version)
                throw new PackageException("The package's stadium.json has no id or version.");
            // The manifest gives only numbers, so every row's Name is empty here.
            List<PackageRow> Rows(int[]? ids) => (ids ?? []).Select(n => new PackageRow(n, "")).ToList();
            var info = new PackageInfo(id, m.Name ?? id, version, m.PluginVersion ?? "0", m.MinPlugin ?? "0",
                Rows(m.Fm?.Stadiums), Rows(m.Fm?.Clubs));
            return new StadiumPackage(zip, info);
        }
        catch (Exception e)
        {
            zip.Dispose();
            // JSON and I/O failures become a PackageException. Anything else, including the
            // PackageExceptions thrown above, is rethrown as it was.
            if (e is JsonException or InvalidDataException or IOException)
                throw new PackageException($"The package's stadium.json could not be read: {e.Message}");
            throw;
        }
    }

    /// <summary>Reads stadium.json only; null when the file is not a stadium package.</summary>
    public static PackageInfo? TryReadInfo(string path)
    {
        try
        {
            // No hash check here. The archive is closed on return, and only the Info record
            // outlives it.
            using var package = Open(path, null);
            return package.Info;
        }
        catch (PackageException) { return null; }
    }

    public void Dispose() => zip.Dispose();
}

/// <summary>The plugin package: FMZenvoTra.dll and other top-level files, and an optional goals/ folder.</summary>
public sealed class PluginPackage : IDisposable
{
    private readonly ZipArchive zip;

    /// <param name="version">The version the catalog's plugin entry gives.</param>
    public PluginPackage(string path, string version)
    {
        zip = PackageFile.OpenZip(path, null);
        Version = version;
        // Listing entries can still throw on a damaged archive after it opened, so the zip is
        // closed rather than left holding the file.
        try { Files = PackageFile.FilesOf(zip); }
        catch (InvalidDataException e)
        {
            zip.Dispose();
            throw new PackageException($"The package could not be opened: {e.Message}");
        }
    }

    public string Version { get; }
    public IReadOnlyList<PackageFile> Files { get; }
    /// <summary>
    /// Uncompressed sizes from the zip entries, not the size of the package on disk.
    /// </summary>
    public long TotalSize => Files.Sum(f => f.Size);
    public bool HasGoals => Files.Any(f => f.Target.StartsWith("goals/", StringComparison.Ordinal));

    public void Dispose() => zip.Dispose();
}
