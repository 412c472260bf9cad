using System.Diagnostics;

namespace ZenvoTra.Services;

/// <summary>The Football Manager folder with BepInEx, where stadiums are installed.</summary>
public static class GameFolder
{
    /// <summary>Null when the folder is a game folder, else a sentence saying what is wrong.</summary>
    public static string? Validate(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "No game folder is set. Choose it in the settings.";
        if (!Directory.Exists(path)) return "The game folder does not exist.";
        if (!File.Exists(Path.Combine(path, "fm.exe"))) return "This folder does not hold fm.exe: choose the Football Manager folder.";
        if (!Directory.Exists(Path.Combine(path, "BepInEx"))) return "BepInEx is not installed in this game folder.";
        return null;
    }

    /// <summary>Whether Football Manager (process "fm") is running.</summary>
    public static bool IsGameRunning()
    {
        var running = Process.GetProcessesByName("fm");
        foreach (var p in running) p.Dispose();
        return running.Length > 0;
    }
}
