using ZenvoTra.Infrastructure;
using ZenvoTra.Services;

namespace ZenvoTra.Models;

/// <summary>
/// One stadium as the interface shows it: what the catalog says of it, where its package
/// comes from, and what it is for this person (installed, locked, favourite).
/// </summary>
public sealed class Stadium : ObservableObject
{
    private string state = "Available";
    private bool supporter;
    private bool favorite;
    private string size = "";
    private string packageVersion = "1.0";

    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Club { get; init; } = "";
    public string City { get; init; } = "";
    /// <summary>ISO code; the built-in samples are all Brazilian grounds.</summary>
    public string Country { get; init; } = "BR";
    public string Description { get; init; } = "";
    public string Credits { get; init; } = "";
    public string MinPlugin { get; init; } = "1.0";
    public string[] Photos { get; init; } = [];
    public bool IsFeatured { get; init; }
    public bool IsFree { get; init; }

    /// <summary>True for a catalog entry; false for a preview sample, whose install is only simulated.</summary>
    public bool IsReal { get; init; }
    public string? PackageUrl { get; private set; }
    public string? Sha256 { get; private set; }
    public long PackageBytes { get; private set; }
    public string PackagePath { get; private set; } = "";

    public string Size { get => size; init => size = value; }
    public string PackageVersion { get => packageVersion; init => packageVersion = value; }
    public string Version => PackageVersion;

    /// <summary>"Available", "Installed" or "Update available".</summary>
    public string State
    {
        get => state;
        set
        {
            if (!Set(ref state, value)) return;
            Changed(nameof(IsInstalled));
            Changed(nameof(HasUpdate));
            Changed(nameof(StatusRank));
            Changed(nameof(NeedsAccess));
        }
    }

    public bool IsInstalled => State is "Installed" or "Update available";
    public bool HasUpdate => State == "Update available";
    /// <summary>Sort order by status: updates first, then installed, then the rest.</summary>
    public int StatusRank => State switch { "Update available" => 0, "Installed" => 1, _ => 2 };

    public bool IsSupporter
    {
        get => supporter;
        set
        {
            if (!Set(ref supporter, value)) return;
            Changed(nameof(IsLocked));
            Changed(nameof(NeedsAccess));
        }
    }

    /// <summary>A paid stadium for someone who is not a supporter.</summary>
    public bool IsLocked => !IsFree && !IsSupporter;
    /// <summary>Locked and not installed: the person must become a supporter to have it.</summary>
    public bool NeedsAccess => IsLocked && !IsInstalled;

    public bool IsFavorite { get => favorite; set => Set(ref favorite, value); }

    public string CountryName => CountryInfo.Name(Country);
    public string? Flag => CountryInfo.Flag(Country);
    public string? Image => Photos.FirstOrDefault();
    public bool HasManyPhotos => Photos.Length > 1;
    public bool HasCredits => Credits.Length > 0;
    public string Compatibility => FmKits.Localizacao.Loc.T("stadium.compatibility", MinPlugin);

    public static Stadium FromCatalog(CatalogEntry entry) => new()
    {
        Id = entry.Id,
        Name = entry.Name,
        Club = entry.Club,
        City = entry.City,
        Country = entry.Country,
        Description = entry.Description,
        Credits = entry.Credits,
        MinPlugin = entry.MinPlugin,
        Photos = [.. entry.Photos],
        IsFeatured = entry.Featured,
        IsFree = entry.Free,
        IsReal = true,
        PackageUrl = entry.File,
        Sha256 = entry.Sha256,
        PackageBytes = entry.Size,
        Size = LocalPackages.FormatSize(entry.Size),
        PackageVersion = entry.Version,
    };

    /// <summary>A package already on disk: the install takes this file instead of downloading.</summary>
    public void AttachPackage(string path, string version, string size)
    {
        PackagePath = path;
        PackageUrl = null;
        Sha256 = null;
        packageVersion = version;
        this.size = size;
        Changed(nameof(PackageVersion));
        Changed(nameof(Version));
        Changed(nameof(Size));
    }

    /// <summary>The translated fields, for when the language changes.</summary>
    public void LanguageChanged()
    {
        Changed(nameof(CountryName));
        Changed(nameof(Compatibility));
    }
}
