namespace ZenvoTra.Services;

/// <summary>The FM ZenvoTra plugin the catalog offers, installed when a stadium needs it.</summary>
public static class PluginSource
{
    /// <summary>The current catalog's plugin entry, or null when it offers none.</summary>
    public static PluginEntry? Current { get; set; }

    /// <summary>Downloads and installs the catalog's plugin when the package needs one the game lacks.</summary>
    public static async Task EnsureAsync(string game, StadiumPackage package, StadiumInstaller installer,
        IProgress<(long Current, long Total)>? download, IProgress<InstallProgress>? progress, CancellationToken ct)
    {
        if (!StadiumInstaller.NeedsPlugin(game, package)) return;
        var plugin = Current ?? throw new InstallException(
            $"This stadium needs the FM ZenvoTra plugin {package.Info.MinPlugin} or newer, and the catalog offers none to install.");
        var path = await RemoteCatalog.DownloadPackageAsync(plugin.File, "plugin", plugin.Sha256, plugin.Size, RemoteCatalog.CacheDir, download, ct);
        using var pluginPackage = new PluginPackage(path, plugin.Version);
        installer.InstallPlugin(game, pluginPackage, progress, ct);
    }
}
