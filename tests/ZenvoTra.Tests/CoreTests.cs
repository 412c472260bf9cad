/*
 * Tests package scanning, game folder checks, string lookup, the Stadium model's derived flags and
 * change events, country names and flags, and the settings file round trip.
 */
using System.IO.Compression;
using FmKits.Localizacao;
using ZenvoTra.Services;

namespace ZenvoTra.Tests;

public class CoreTests
{
    [Fact]
    public void LocalPackages_keeps_the_highest_version_of_each_stadium_and_skips_other_zips()
    {
        using var t = new Temp();
        var folder = t.Path("packages");
        Directory.CreateDirectory(Path.Combine(folder, "older"));
        // "1.10" must beat "1.9", so versions compare as numbers; as strings "1.9" would sort
        // higher. The packages are spread across a subfolder, so Scan must look inside subfolders.
        File.Move(t.Package("arruda", "1.10", [1], [2]), Path.Combine(folder, "a.zip"));
        File.Move(t.Package("arruda", "1.9", [1], [2]), Path.Combine(folder, "older", "b.zip"));
        File.Move(t.Package("ressacada", "1.0", [3], [4]), Path.Combine(folder, "older", "c.zip"));
        // other.zip is a valid zip that holds no stadium, and broken.zip is not a zip at all; Scan
        // must skip both.
        using (var zip = ZipFile.Open(Path.Combine(folder, "other.zip"), ZipArchiveMode.Create)) Temp.Add(zip, "readme.txt", "hi");
        File.WriteAllText(Path.Combine(folder, "broken.zip"), "not a zip");

        var found = LocalPackages.Scan(folder);
        Assert.Equal(["arruda", "ressacada"], found.Keys.Order());
        Assert.Equal("1.10", found["arruda"].Info.Version);
        Assert.Equal(Path.Combine(folder, "a.zip"), found["arruda"].Path);
        Assert.Empty(LocalPackages.Scan(t.Path("missing")));
    }

    [Fact]
    public void GameFolder_refuses_a_folder_without_fm_or_BepInEx()
    {
        using var t = new Temp();
        // Each step adds one required part, and the message names the next part still missing.
        // t.Game() builds a folder that passes every check.
        Assert.NotNull(GameFolder.Validate(""));
        Assert.NotNull(GameFolder.Validate(t.Path("missing")));
        Directory.CreateDirectory(t.Path("game"));
        Assert.Contains("fm.exe", GameFolder.Validate(t.Path("game")));
        File.WriteAllText(t.Path("game", "fm.exe"), "");
        Assert.Contains("BepInEx", GameFolder.Validate(t.Path("game")));
        Assert.Null(GameFolder.Validate(t.Game()));
    }

    [Fact]
    public void Loc_picks_singular_or_plural_and_formats_the_arguments()
    {
        // TN passes the count as {0} and picks the ".one" text only when the count is 1. In the
        // next lines, extra arguments follow the count, so "no sha256" fills {1}.
        Assert.Equal("1 stadium", Loc.TN("count.stadiums", 1));
        Assert.Equal("3 stadiums", Loc.TN("count.stadiums", 3));
        Assert.Equal("2 entries skipped: no sha256", Loc.TN("notice.skipped", 2, "no sha256"));
        Assert.Equal("Signed in as Ana", Loc.T("account.signedInAs", "Ana"));
    }
}

public class StadiumTests
{
    /// <summary>
    /// 5_242_880 bytes is 5 × 1,048,576, which FormatSize shows as "5 MB".
    /// </summary>
    static readonly CatalogEntry Paid = new("arruda", "Arruda", "Santa Cruz", "Recife", "BR", "2.0", "1.2", 5_242_880, "ab",
        "https://files.example/stadiums/arruda.zip", ["a.png", "b.png"], "", Featured: false, Free: false);

    [Fact]
    public void A_paid_stadium_is_locked_until_the_person_is_a_supporter_and_says_so()
    {
        var stadium = ZenvoTra.Models.Stadium.FromCatalog(Paid);
        var changed = new List<string?>();
        stadium.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        // The entry is neither free nor held by a supporter, so it is locked, and since it is not
        // installed it also needs access.
        Assert.Equal((true, true, "5 MB", "a.png", "Brazil"), (stadium.IsLocked, stadium.NeedsAccess, stadium.Size, stadium.Image, stadium.CountryName));

        stadium.State = "Installed";
        Assert.False(stadium.NeedsAccess); // kept once installed, though still locked for updates
        stadium.IsSupporter = true;
        Assert.False(stadium.IsLocked);
        Assert.Contains("IsLocked", changed);
        Assert.Contains("NeedsAccess", changed);
        Assert.Contains("IsInstalled", changed);
        // The record copy differs only in Free, and a free stadium is never locked.
        Assert.False(ZenvoTra.Models.Stadium.FromCatalog(Paid with { Free = true }).IsLocked);
    }

    [Fact]
    public void CountryInfo_gives_an_unknown_code_back_without_a_flag()
    {
        // Each flag letter is 0x1F1E6 plus its offset from 'A': B gives 0x1F1E7 and R gives
        // 0x1F1F7. RegionInfo rejects "XX", so Name returns the code unchanged and Flag returns
        // null.
        Assert.Equal(("Brazil", "🇧🇷"), (ZenvoTra.Models.CountryInfo.Name("BR"), ZenvoTra.Models.CountryInfo.Flag("BR")));
        Assert.Equal(("XX", null), (ZenvoTra.Models.CountryInfo.Name("XX"), ZenvoTra.Models.CountryInfo.Flag("XX")));
    }
}

/// <summary>
/// FilePath is static. Tests in one collection run one at a time, so no other test reads the path
/// while it points here.
/// </summary>
[Collection("statics")]
public class SettingsTests
{
    [Fact]
    public void Settings_are_saved_and_read_back_and_a_broken_file_gives_the_defaults()
    {
        using var t = new Temp();
        var before = AppSettings.FilePath;
        try
        {
            AppSettings.FilePath = t.Path("ZenvoTra", "settings.json");
            // There is no file yet at the new path, so Load gives the default settings.
            Assert.Equal("https://files.example/stadiums/catalog.json", AppSettings.Load().CatalogUrl);
            new AppSettings { GamePath = "/games/fm", SendUsageEvents = true, ApiBase = "http://127.0.0.1:5080/" }.Save();
            Assert.Contains("\"gamePath\": \"/games/fm\"", File.ReadAllText(AppSettings.FilePath));
            var read = AppSettings.Load();
            Assert.Equal(("/games/fm", true, "http://127.0.0.1:5080/"), (read.GamePath, read.SendUsageEvents, read.ApiBase));

            // Unreadable JSON gives the defaults rather than an exception.
            File.WriteAllText(AppSettings.FilePath, "{ broken");
            Assert.Equal("", AppSettings.Load().GamePath);
        }
        finally { AppSettings.FilePath = before; }
    }
}
