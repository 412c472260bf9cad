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
        File.Move(t.Package("arruda", "1.10", [1], [2]), Path.Combine(folder, "a.zip"));
        File.Move(t.Package("arruda", "1.9", [1], [2]), Path.Combine(folder, "older", "b.zip"));
        File.Move(t.Package("ressacada", "1.0", [3], [4]), Path.Combine(folder, "older", "c.zip"));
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
        Assert.Equal("1 stadium", Loc.TN("count.stadiums", 1));
        Assert.Equal("3 stadiums", Loc.TN("count.stadiums", 3));
        Assert.Equal("2 entries skipped: no sha256", Loc.TN("notice.skipped", 2, "no sha256"));
        Assert.Equal("Signed in as Ana", Loc.T("account.signedInAs", "Ana"));
    }
}
