namespace ZenvoTra.Services;

/// <summary>A stadium found in the game's plugin folder.</summary>
public sealed record InstalledStadium(string Id, string Name, string Version, PackageInfo Info);

/// <summary>A stadium package in the packages folder.</summary>
public sealed record LocalPackage(string Path, PackageInfo Info, long Length);

public enum InstallStage { Checking, Extracting, Applying, Done }

public sealed record InstallProgress(InstallStage Stage, double Fraction, string Message);

public sealed class InstallException(string message) : Exception(message);

/// <summary>
/// The mapping rules an install or a mapping edit writes: the package's stadium numbers
/// (Databases), its home clubs (ClaimHome), extra clubs pointed at it, and clubs detached from it.
/// </summary>
public sealed record InstallOptions(bool Databases, bool ClaimHome,
    IReadOnlyList<int>? Clubs = null, IReadOnlyList<int>? Detach = null);
