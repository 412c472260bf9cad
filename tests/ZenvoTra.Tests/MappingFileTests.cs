/*
 * Checks MappingFile on its own: which rules Apply takes or leaves, what Drop removes, and that
 * Save writes a file Load can read back. It also checks that malformed JSON is refused and left
 * unchanged on disk, and that the installer stops on a broken mapping before installing anything.
 * The JSON holds a default plus stadiums and clubs objects whose keys are ids written as text and
 * whose values are package ids.
 */
using ZenvoTra.Services;

namespace ZenvoTra.Tests;

public class MappingFileTests
{
    /// <summary>
    /// For these tests only stadium 501 and club 77 matter.
    /// </summary>
    static readonly PackageInfo Arruda = new("arruda", "Arruda", "1.0", "0", "1.0", [new(501, "")], [new(77, "")]);

    /// <summary>
    /// The JSON is written to a real file first, so a test can check that a refused file was left
    /// as it was.
    /// </summary>
    static MappingFile Load(Temp t, string json)
    {
        File.WriteAllText(t.Path("mapping.json"), json);
        return MappingFile.Load(t.Path("mapping.json"));
    }

    [Fact]
    public void Own_rules_are_written_but_a_contested_rule_is_left_to_its_owner()
    {
        using var t = new Temp();
        // Stadium 501 already belongs to "other", while club 77 is free.
        var m = Load(t, """{"default": "", "stadiums": {"501": "other"}, "clubs": {}}""");
        m.Apply(Arruda, stadiumRule: true, clubRule: true);
        // The contested stadium rule is not taken over, but the free club rule is.
        Assert.False(m.Uses("stadiums", 501, "arruda"));
        Assert.True(m.Uses("clubs", 77, "arruda"));
        Assert.Equal("arruda", m.ClubOwners()[77]);

        // Applying again with clubRule off withdraws arruda's claim on club 77.
        m.Apply(Arruda, stadiumRule: true, clubRule: false);
        Assert.Empty(m.ClubsOf("arruda"));
        Assert.False(m.Uses("clubs", 77, "arruda"));
        Assert.Equal("", m.ClubOwners().GetValueOrDefault(77, ""));
    }

    [Fact]
    public void Drop_removes_the_package_rules_and_its_default_and_Save_writes_them()
    {
        using var t = new Temp();
        // Stadium 501 maps to an empty owner, and stadium 502 belongs to another package.
        var m = Load(t, """{"default": "arruda", "stadiums": {"501": "", "502": "other"}, "clubs": {"77": "arruda"}}""");
        Assert.Equal("arruda", m.Default);
        // The test expects Drop to clear the arruda default, the arruda club and the empty-valued
        // 501 entry, while keeping 502 for "other".
        m.Drop(Arruda);
        // The config subfolder does not exist yet, so Save has to create it for the Load below to
        // succeed.
        var path = t.Path("config", "mapping.json");
        m.Save(path);
        var saved = MappingFile.Load(path);
        Assert.Equal("", saved.Default);
        Assert.Empty(saved.ClubOwners());
        Assert.DoesNotContain("501", File.ReadAllText(path));
        Assert.Contains("502", File.ReadAllText(path));
    }

    /// <summary>
    /// The cases are a top-level array, clubs given as an array, and JSON cut off before its end.
    /// </summary>
    [Theory]
    [InlineData("[1, 2]")]
    [InlineData("""{"clubs": []}""")]
    [InlineData("{\"clubs\": {\"77\": \"arruda\"")]
    public void A_broken_file_is_refused_and_left_alone(string json)
    {
        using var t = new Temp();
        Assert.Throws<MappingException>(() => Load(t, json));
        Assert.Equal(json, File.ReadAllText(t.Path("mapping.json")));
    }

    [Fact]
    public void The_installer_refuses_a_broken_mapping_before_touching_the_game()
    {
        using var t = new Temp();
        var game = t.Game("1.2");
        // Only the folder is created here; its mapping file is then filled with invalid JSON.
        Directory.CreateDirectory(Path.GetDirectoryName(MappingFile.PathIn(game))!);
        File.WriteAllText(MappingFile.PathIn(game), "{ broken");
        // The mapping error is raised as InstallException, and the stadium never lands.
        Assert.Throws<InstallException>(() => new StadiumInstaller().Install(game, t.Package("arruda", "1.0", [501], [77])));
        Assert.Null(StadiumInstaller.ReadInstalled(game, "arruda"));
    }
}
