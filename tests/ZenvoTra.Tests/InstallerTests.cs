/*
 * Runs StadiumInstaller against temp game folders: fresh installs with and without a bundled
 * plugin, updates, mapping edits, the default stadium, uninstall, rollback and crash recovery, and
 * refusal of damaged packages. The failure tests set Fault, a hook the installer calls with stage
 * names, so that it throws at one chosen stage. They then compare Installs.Snapshot taken before
 * and after to show the game folder was restored, ignoring .lock and .bak files.
 */
using ZenvoTra.Services;
using ZenvoTra.ViewModels;

namespace ZenvoTra.Tests;

public class InstallerTests
{
    [Fact]
    public void Install_with_the_plugin_inside_places_stadium_plugin_and_mapping()
    {
        using var t = new Temp();
        var game = t.Game();
        // The game has no plugin, so plugin 1.2 can only have come from inside the package.
        new StadiumInstaller().Install(game, t.Package("arruda", "1.0", [501], [77], pluginVersion: "1.2"));

        var installed = StadiumInstaller.ReadInstalled(game, "arruda")!;
        Assert.Equal(("ARRUDA", "1.0"), (installed.Name, installed.Version));
        Assert.Equal("1.2", StadiumInstaller.ReadPluginVersion(game));
        Assert.Equal("plugin 1.2", File.ReadAllText(Path.Combine(StadiumInstaller.PluginDir(game), "FMZenvoTra.dll")));
        var overview = StadiumInstaller.ReadOverview(game);
        Assert.Equal("arruda", Assert.Single(overview.Stadiums).Stadium.Id);
        Assert.Equal([77], overview.Stadiums[0].Clubs);
        // With options All, both flags read back true and only club 77 is mapped.
        Assert.Equal((true, true, (IReadOnlyList<int>)[77]), StadiumInstaller.ReadMapping(game, "arruda"));
        // The staging folder must be gone once the install succeeds.
        Assert.False(Directory.Exists(Path.Combine(game, "BepInEx", "obretix-staging")));
    }

    [Fact]
    public void Install_without_the_plugin_needs_it_in_the_game_at_the_version_asked()
    {
        using var t = new Temp();
        var package = t.Package("arruda", "1.0", [501], [77], minPlugin: "1.1");
        var bare = t.Game();
        // A game with no plugin at all fails with "not installed", not with a version complaint.
        var e = Assert.Throws<InstallException>(() => new StadiumInstaller().Install(bare, package));
        Assert.Contains("not installed", e.Message);

        File.WriteAllText(Path.Combine(StadiumInstaller.PluginDir(bare), "FMZenvoTra.dll"), "old");
        File.WriteAllText(Path.Combine(StadiumInstaller.PluginDir(bare), "version.txt"), "1.0");
        // The planted plugin is 1.0 and the package asks for at least 1.1, so the plugin is judged
        // too old.
        using (var pkg = StadiumPackage.Open(package, null)) Assert.True(StadiumInstaller.NeedsPlugin(bare, pkg));
        Assert.Contains("needs plugin 1.1", Assert.Throws<InstallException>(() => new StadiumInstaller().Install(bare, package)).Message);

        // Version 1.1 meets the minimum exactly, so the install goes through and the plugin
        // version stays 1.1.
        File.WriteAllText(Path.Combine(StadiumInstaller.PluginDir(bare), "version.txt"), "1.1");
        new StadiumInstaller().Install(bare, package);
        Assert.Equal("1.0", StadiumInstaller.ReadInstalled(bare, "arruda")!.Version);
        Assert.Equal("1.1", StadiumInstaller.ReadPluginVersion(bare));
    }

    [Fact]
    public void Update_replaces_the_older_version_and_the_disk_state_follows()
    {
        using var t = new Temp();
        // The game already has plugin 1.2, so packages without a bundled plugin can install.
        var game = t.Game("1.2");
        new StadiumInstaller().Install(game, t.Package("arruda", "1.0", [501], [77]));
        // The installed version is 1.0 and the offered version is 1.1, which gives "Update
        // available".
        Assert.Equal("Update available", DiskState.Read(game, ["arruda"]).StateOf("arruda", "1.1"));

        new StadiumInstaller().Install(game, t.Package("arruda", "1.1", [501], [78]));
        var disk = DiskState.Read(game, ["arruda", "ressacada"]);
        Assert.Equal("Installed", disk.StateOf("arruda", "1.1"));
        // A stadium that was never installed reads as "Available".
        Assert.Equal("Available", disk.StateOf("ressacada", "1.0"));
        Assert.Equal("arruda 1.1", File.ReadAllText(Path.Combine(StadiumInstaller.StadiumDir(game, "arruda"), "model.txt")));
        Assert.Contains(78, Assert.Single(StadiumInstaller.ReadOverview(game).Stadiums).Clubs);
        // A folder that does not exist is reported as not a valid game.
        Assert.False(DiskState.Read(t.Path("nowhere"), ["arruda"]).GameOk);
    }

    [Fact]
    public void UpdateMapping_SetDefault_and_Uninstall_edit_only_this_stadium()
    {
        using var t = new Temp();
        var game = t.Game("1.2");
        var installer = new StadiumInstaller();
        installer.Install(game, t.Package("arruda", "1.0", [501], [77]));
        installer.Install(game, t.Package("ressacada", "1.0", [502], [88]));

        // The positional arguments turn Databases on and ClaimHome off, and the club list is
        // replaced with 90.
        installer.UpdateMapping(game, "arruda", new InstallOptions(true, false, Clubs: [90]));
        installer.SetDefault(game, "arruda");
        // SetDefault on an id that is not installed throws, and the default set just above stays
        // in place.
        Assert.Throws<InstallException>(() => installer.SetDefault(game, "missing"));
        var overview = StadiumInstaller.ReadOverview(game);
        Assert.Equal("arruda", overview.Default);
        Assert.Equal([90], overview.Stadiums.Single(s => s.Stadium.Id == "arruda").Clubs);
        Assert.False(StadiumInstaller.ReadMapping(game, "arruda")!.Value.ClaimHome);

        installer.Uninstall(game, "arruda");
        Assert.Null(StadiumInstaller.ReadInstalled(game, "arruda"));
        Assert.False(Directory.Exists(StadiumInstaller.StadiumDir(game, "arruda")));
        overview = StadiumInstaller.ReadOverview(game);
        // Removing the default stadium resets the default to an empty string, while ressacada is
        // left untouched.
        Assert.Equal("", overview.Default);
        Assert.Equal("ressacada", Assert.Single(overview.Stadiums).Stadium.Id);
        Assert.DoesNotContain("arruda", Installs.Mapping(game));
        // Once arruda is uninstalled, editing its mapping throws.
        Assert.Throws<InstallException>(() => installer.UpdateMapping(game, "arruda", Installs.All));
    }

    [Theory]
    [InlineData("after-backup")]
    [InlineData("after-stadium")]
    [InlineData("after-plugin")]
    [InlineData("after-mapping")]
    public void A_failed_update_is_undone_at_every_stage(string stage)
    {
        using var t = new Temp();
        var game = t.Game();
        // Version 1.0 carries its own plugin 1.0, so the update to 2.0 touches both the stadium
        // and the plugin.
        new StadiumInstaller().Install(game, t.Package("arruda", "1.0", [501], [77], pluginVersion: "1.0"));
        var before = Installs.Snapshot(game);

        // The hook throws only at the stage under test, so every earlier stage has already run
        // before the failure.
        var failing = new StadiumInstaller { Fault = at => { if (at == stage) throw new IOException("disk pulled out"); } };
        Assert.Throws<IOException>(() => failing.Install(game, t.Package("arruda", "2.0", [501], [78], pluginVersion: "2.0")));
        // Every file's path and text must match the state before the update.
        Assert.Equal(before, Installs.Snapshot(game));
    }

    [Fact]
    public void A_failed_uninstall_is_undone()
    {
        using var t = new Temp();
        var game = t.Game("1.2");
        new StadiumInstaller().Install(game, t.Package("arruda", "1.0", [501], [77]));
        var before = Installs.Snapshot(game);
        // Uninstall passes through the same "after-mapping" stage, so a throw there must still be
        // undone.
        var failing = new StadiumInstaller { Fault = at => { if (at == "after-mapping") throw new IOException("no"); } };
        Assert.Throws<IOException>(() => failing.Uninstall(game, "arruda"));
        Assert.Equal(before, Installs.Snapshot(game));
    }

    [Fact]
    public void RecoverPending_undoes_an_install_killed_halfway()
    {
        using var t = new Temp();
        var game = t.Game();
        new StadiumInstaller().Install(game, t.Package("arruda", "1.0", [501], [77], pluginVersion: "1.0"));
        var before = Installs.Snapshot(game);

        var crashing = new StadiumInstaller { Fault = at => { if (at == "after-mapping") throw new StadiumInstaller.SimulatedCrash(at); } };
        // Unlike an IOException, this crash leaves the update in place on disk: version 2.0
        // remains until recovery runs.
        Assert.Throws<StadiumInstaller.SimulatedCrash>(() => crashing.Install(game, t.Package("arruda", "2.0", [501], [78], pluginVersion: "2.0")));
        Assert.Equal("2.0", StadiumInstaller.ReadInstalled(game, "arruda")!.Version);
        StadiumInstaller.RecoverPending(game, () => true); // never while the game runs
        Assert.Equal("2.0", StadiumInstaller.ReadInstalled(game, "arruda")!.Version);

        // Once the callback reports that the game is not running, recovery restores the exact 1.0
        // state.
        StadiumInstaller.RecoverPending(game, () => false);
        Assert.Equal(before, Installs.Snapshot(game));
    }

    [Fact]
    public void A_damaged_package_is_refused_and_nothing_is_installed()
    {
        using var t = new Temp();
        var game = t.Game("1.2");
        var good = t.Package("arruda", "1.0", [501], [77]);
        // A hash that does not match the file makes Open throw before any install starts.
        Assert.Throws<PackageException>(() => StadiumPackage.Open(good, new string('0', 64)));

        // The stored model.txt: its data changed (CRC), then its size in both headers made one byte smaller.
        var bytes = File.ReadAllBytes(good);
        // The text can be found because Package stores entries uncompressed; only its first
        // occurrence is changed.
        var at = bytes.AsSpan().IndexOf("arruda 1.0"u8);
        // Changing one letter keeps the size the same but breaks the stored CRC. The letter is put
        // back before the size variant is made, so that file has valid data.
        bytes[at] = (byte)'A';
        File.WriteAllBytes(t.Path("crc.zip"), bytes);
        bytes[at] = (byte)'a';
        // These are the local file header and central directory header signatures of the ZIP
        // format; the size is changed in both.
        foreach (var header in new[] { "PK\u0003\u0004"u8.ToArray(), "PK\u0001\u0002"u8.ToArray() })
            for (var i = bytes.AsSpan().IndexOf(header); i >= 0; i = Next(bytes, header, i))
            {
                // 30 and 46 are the fixed lengths of the two headers, so the entry name starts
                // right after them; header[2] equal to 3 means a local header.
                var name = header[2] == 3 ? 30 : 46;
                // This lowers the little-endian uncompressed size field of that entry by one.
                // "arruda 1.0" is 10 bytes, so the stored size becomes 9.
                if (bytes.AsSpan(i + name).StartsWith("stadium/model.txt"u8)) bytes[i + (header[2] == 3 ? 22 : 24)]--;
            }
        File.WriteAllBytes(t.Path("size.zip"), bytes);

        foreach (var damaged in new[] { "crc.zip", "size.zip" })
        {
            // The failure is raised as InstallException, and its message names the bad entry.
            var e = Assert.Throws<InstallException>(() => new StadiumInstaller().Install(game, t.Path(damaged)));
            Assert.Contains("model.txt", e.Message);
            Assert.Null(StadiumInstaller.ReadInstalled(game, "arruda"));
            // Not even the mapping file is created when the package is refused.
            Assert.False(File.Exists(MappingFile.PathIn(game)));
        }

        // The search resumes one byte after i and returns an absolute index. A match 5 bytes into
        // the rest gives i + 6, and no match gives -1, which ends the loop.
        static int Next(byte[] b, byte[] h, int i) => b.AsSpan(i + 1).IndexOf(h) is var n and >= 0 ? i + 1 + n : -1;
    }
}
