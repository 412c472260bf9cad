/*
 * Scans a folder and its direct subfolders for zip files and reads each one's package info. For
 * each package id it keeps only the file with the highest version, as ordered by
 * StadiumInstaller.CompareVersions. FormatSize turns a byte count into display text.
 */
using System.IO;

namespace ZenvoTra.Services;

/// <summary>
/// Stadium packages already on disk, in the packages folder or one folder below it.
/// </summary>
public static class LocalPackages
{
    /// <summary>The highest version found per package id across the packages folder.</summary>
    public static Dictionary<string, LocalPackage> Scan(string folder)
    {
        var found = new Dictionary<string, LocalPackage>();
        // A blank or missing folder gives an empty dictionary rather than an error.
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            return found;

        // If an IO or access failure happens part-way through the scan, the packages collected up
        // to that point are still returned.
        try
        {
            // Files directly in the folder are listed before those in subfolders. This order
            // decides which file wins a tie.
            IEnumerable<string> files =
                Directory.EnumerateFiles(folder, "*.zip", SearchOption.TopDirectoryOnly).Concat(
                    Directory.EnumerateDirectories(folder).SelectMany(d =>
                        Directory.EnumerateFiles(d, "*.zip", SearchOption.TopDirectoryOnly)));
            foreach (string file in files)
            {
                PackageInfo? info;
                // A zip that cannot be read is skipped, so one bad file does not stop the scan.
                try { info = StadiumPackage.TryReadInfo(file); }
                catch (Exception ex) when (ex is not OutOfMemoryException) { info = null; }
                if (info == null)
                    continue;
                // A package replaces the kept one only when its version is strictly higher, so for
                // equal versions the first file found is kept.
                if (!found.TryGetValue(info.Id, out LocalPackage? kept)
                    || StadiumInstaller.CompareVersions(kept.Info.Version, info.Version) < 0)
                    found[info.Id] = new LocalPackage(file, info, new FileInfo(file).Length);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Unreadable packages folder — simply no local packages.
        }

        return found;
    }

    public static string FormatSize(long bytes)
    {
        var c = FmKits.Localizacao.Loc.Cultura;
        // Sizes are shown in the culture from Loc.Cultura, for example 1_610_612_736 bytes gives
        // "1.5 GB" and 5_242_880 bytes gives "5 MB".
        return bytes >= 1_073_741_824
            ? (bytes / 1_073_741_824.0).ToString("0.##", c) + " GB"
            : (bytes / 1_048_576.0).ToString("0.#", c) + " MB";
    }
}
