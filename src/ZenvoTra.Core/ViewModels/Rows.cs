/*
 * Takes a snapshot of which requested stadiums are installed on disk and turns it into a state
 * label per stadium. The small records below it carry the data for different kinds of list rows.
 */
using System.Collections.Generic;
using ZenvoTra.Models;

namespace ZenvoTra.ViewModels;

public sealed record DiskState(bool GameOk, IReadOnlyDictionary<string, string> Versions)
{
    /// <summary>Lê do disco a versão instalada de cada estádio pedido, se a pasta do jogo for válida.</summary>
    public static DiskState Read(string gamePath, IEnumerable<string> ids)
    {
        // Validate returns null for a usable folder, so any message means the game folder is
        // invalid and no versions are read.
        bool ok = ZenvoTra.Services.GameFolder.Validate(gamePath) == null;
        var versions = new Dictionary<string, string>();
        if (ok)
            foreach (var id in ids)
                if (ZenvoTra.Services.StadiumInstaller.ReadInstalled(gamePath, id) is { } i)
                    versions[id] = i.Version;
        // With an invalid folder the snapshot holds an empty map, so every stadium later reports
        // Available.
        return new DiskState(ok, versions);
    }

    public string StateOf(string id, string packageVersion)
    {
        // Ids missing from the snapshot are not installed; otherwise CompareVersions returning
        // zero or less means the package is not newer than the installed copy, giving Installed,
        // and a positive result gives Update available.
        if (!Versions.TryGetValue(id, out var installed)) return "Available";
        return (ZenvoTra.Services.StadiumInstaller.CompareVersions(packageVersion, installed) <= 0)
            ? "Installed" : "Update available";
    }
}

public sealed record SpotlightItem(Stadium Stadium);
public sealed record HeadingItem(int Count);
public sealed record StatsItem();
public sealed record CountryHeaderItem(string Name, string Flag, int Count);
public sealed record CardRowItem(IReadOnlyList<Stadium> Stadiums, int Columns);
