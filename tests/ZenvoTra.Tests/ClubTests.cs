/*
 * Tests ClubDirectory against a clubs.json written into a temporary game folder, and
 * StadiumInstaller's mapping edits against two installed packages. Each test makes its own Temp
 * and disposes it at the end, so no test sees another's files.
 */
using ZenvoTra.Services;

namespace ZenvoTra.Tests;

public class ClubTests
{
    /// <summary>
    /// Writes the list at the same path ClubDirectory reads. The three clubs give an accented name
    /// (Avaí), a name that starts the same way (Avenida) and an empty division.
    /// </summary>
    static string GameWithClubs(Temp t)
    {
        var game = t.Game("1.2");
        var list = Path.Combine(game, "BepInEx", "config", "FMZenvoTra", "clubs.json");
        Directory.CreateDirectory(Path.GetDirectoryName(list)!);
        File.WriteAllText(list, """
            [{"id": 1234, "name": "Avaí", "nation": "Brazil", "division": "Série B"},
             {"id": 1300, "name": "Avenida", "nation": "Brazil", "division": ""},
             {"id": 1400, "name": "Criciúma", "nation": "Brazil", "division": "Série A"}]
            """);
        return game;
    }

    [Fact]
    public void Search_ignores_case_and_accents_and_orders_by_name()
    {
        using var t = new Temp();
        var game = GameWithClubs(t);
        Assert.True(ClubDirectory.Available(game));
        // "AVA" matches only Avaí and "aven" only Avenida, because Avenida has no "ava" in it, so
        // the two searches joined give both names.
        Assert.Equal(["Avaí", "Avenida"], ClubDirectory.Search(game, "AVA", 10).Concat(ClubDirectory.Search(game, "aven", 10)).Select(c => c.Name));
        // IgnoreNonSpace drops the accent on ú, so "criciuma" finds Criciúma.
        Assert.Equal("Criciúma", Assert.Single(ClubDirectory.Search(game, "criciuma", 10)).Name);
        // "av" matches both Avaí and Avenida, and max 1 keeps just the first by name.
        Assert.Single(ClubDirectory.Search(game, "av", 1));
        // No name holds "1234", so this hit comes from the id compare.
        Assert.Equal("Avaí", Assert.Single(ClubDirectory.Search(game, "1234", 10)).Name);
        Assert.Empty(ClubDirectory.Search(game, "  ", 10));
        Assert.Equal("Brazil · Série B", ClubDirectory.Find(game, 1234)!.Detail);
        Assert.Null(ClubDirectory.Find(game, 9));
    }

    [Fact]
    public void No_club_list_finds_nothing()
    {
        using var t = new Temp();
        // This folder has no clubs.json, so reading it throws an IOException and Read returns
        // null, which Available, Search and Find all treat as no clubs.
        var game = t.Game();
        Assert.False(ClubDirectory.Available(game));
        Assert.Empty(ClubDirectory.Search(game, "Avaí", 10));
        Assert.Null(ClubDirectory.Find(game, 1234));
    }

    [Fact]
    public void The_detail_window_mapping_edit_adds_refuses_and_detaches_clubs()
    {
        using var t = new Temp();
        var game = GameWithClubs(t);
        var installer = new StadiumInstaller();
        installer.Install(game, t.Package("ressacada", "1.0", [502], [1234]));
        installer.Install(game, t.Package("heriberto", "1.0", [503], [1400]));

        // Clubs adds 1300 and 55 beside 1400, which heriberto already claims as its home club,
        // giving three.
        installer.UpdateMapping(game, "heriberto", new InstallOptions(true, true, Clubs: [1300, 55]));
        Assert.Equal([55, 1300, 1400], StadiumInstaller.ReadMapping(game, "heriberto")!.Value.Clubs.Order());

        // 1234 already points at ressacada, so the edit is refused and the message names the
        // stadium that holds it.
        var taken = Assert.Throws<MappingException>(() => installer.UpdateMapping(game, "heriberto", new InstallOptions(true, true, Clubs: [1234])));
        Assert.Contains("ressacada", taken.Message);

        // Detaching drops only this stadium's rules: 1234 stays with ressacada.
        installer.UpdateMapping(game, "heriberto", new InstallOptions(true, true, Clubs: [1300], Detach: [55, 1234]));
        // The overview shows 55 gone from heriberto and 1234 still with ressacada. ReadClubOwners
        // maps each club id to its stadium id.
        var overview = StadiumInstaller.ReadOverview(game);
        Assert.Equal([1300, 1400], overview.Stadiums.Single(s => s.Stadium.Id == "heriberto").Clubs.Order());
        Assert.Equal([1234], overview.Stadiums.Single(s => s.Stadium.Id == "ressacada").Clubs);
        Assert.Equal("ressacada", StadiumInstaller.ReadClubOwners(game)[1234]);
    }
}
