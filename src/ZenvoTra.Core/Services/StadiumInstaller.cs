/*
 * Installs stadium packages and a plugin into a game folder, edits the shared mapping file, and
 * removes stadiums, with each change run as a journaled operation. Install, InstallPlugin, the
 * mapping edits and Uninstall each validate the folder and take an exclusive lock file. They then
 * check that the game is closed and the folder writable, and recover leftover operation folders
 * under the staging root before doing their own work. An operation extracts package files into its
 * own staging folder, moves replaced content into that folder's backup, and moves new content into
 * place. It saves the journal before each step, so Rollback knows exactly what to reverse. Any
 * exception runs Undo, except SimulatedCrash, which leaves the folder for the next recovery, while
 * the read-only helpers list stadiums and summarize the mapping without locking.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace ZenvoTra.Services;

/// <summary>
/// Installs, updates and removes stadiums in a game folder. All disk work runs under one
/// per-game lock and is journaled, so an interrupted operation can be undone.
/// </summary>
public sealed class StadiumInstaller
{
    /// <summary>
    /// Marks staging subfolders whose journal could not be read but which held a backup;
    /// RecoverCore skips them, so they stay put for a person to inspect.
    /// </summary>
    private const string QuarantinePrefix = "_quarantine-";

    /// <summary>
    /// Called with a checkpoint name such as "after-backup" or "after-mapping" between steps. A
    /// handler that throws SimulatedCrash leaves the operation half-done, as a killed process
    /// would. Any other exception goes through Undo.
    /// </summary>
    public Action<string>? Fault { get; init; }

    /// <summary>
    /// Checked in Preflight and again after extraction, because the game can be started while files
    /// are being staged.
    /// </summary>
    public Func<bool> IsGameRunning { get; init; } = GameFolder.IsGameRunning;

    public static string PluginDir(string game) =>
        Path.Combine(game, "BepInEx", "plugins", "FMZenvoTra");

    /// <summary>
    /// Each stadium lives in one folder named by its id; ListInstalled turns these folder names
    /// back into ids.
    /// </summary>
    public static string StadiumDir(string game, string id) =>
        Path.Combine(PluginDir(game), "stadiums", id);

    /// <summary>
    /// Lives inside the game folder beside the plugin folder, so staged folders can be put in place
    /// with Directory.Move, which cannot cross volumes.
    /// </summary>
    private static string StagingRoot(string game) => Path.Combine(game, "BepInEx", "obretix-staging");

    /// <summary>Dotted-number comparison: major.minor.patch, missing parts are 0.</summary>
    public static int CompareVersions(string a, string b)
    {
        // Example: "1.10" against "1.9.2" gives [1,10] and [1,9,2]. Index 0 ties, and at index 1,
        // 10 beats 9, so the result is positive even though "1.10" would sort lower as text.
        var av = Parts(a);
        var bv = Parts(b);
        for (var i = 0; i < Math.Max(av.Length, bv.Length); i++)
        {
            // A part missing from the shorter version counts as 0, so "1.2" and "1.2.0" compare
            // equal.
            var c = (i < av.Length ? av[i] : 0).CompareTo(i < bv.Length ? bv[i] : 0);
            if (c != 0) return c;
        }

        return 0;
    }

    /// <summary>
    /// Takes every run of digits and ignores dots, letters and dashes, so "v2.0-beta3" becomes
    /// [2,0,3]. A run too long for a long becomes 0. Null or digit-free text gives an empty array,
    /// which compares equal to "0".
    /// </summary>
    internal static long[] Parts(string? v) => System.Text.RegularExpressions.Regex.Matches(v ?? "", @"\d+").Select(m => long.TryParse(m.Value, out var n) ? n : 0).ToArray();

    public static InstalledStadium? ReadInstalled(string game, string id)
    {
        try
        {
            var path = Path.Combine(StadiumDir(game, id), "stadium.json");
            if (!File.Exists(path)) return null;
            // A leading byte order mark is stripped before parsing, so a file saved with one still
            // reads.
            using var doc = JsonDocument.Parse(File.ReadAllText(path).TrimStart('\uFEFF'));
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            // Missing fields fall back to safe defaults rather than making the stadium unreadable.
            var fm = root.TryGetProperty("fm", out var f) && f.ValueKind == JsonValueKind.Object ? f : default;
            // Returns the fallback for a missing field and also for a non-string one, so
            // "version": 2 reads as "0".
            string Text(string name, string fallback) => root.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString()! : fallback;
            List<PackageRow> Rows(string name)
            {
                var list = new List<PackageRow>();
                // Only numeric entries that fit an int are kept. Their names are left empty
                // because stadium.json holds ids only.
                if (fm.ValueKind == JsonValueKind.Object && fm.TryGetProperty(name, out var arr) && arr.ValueKind == JsonValueKind.Array)
                    foreach (var e in arr.EnumerateArray())
                        if (e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var id)) list.Add(new PackageRow(id, ""));
                return list;
            }
            var version = Text("version", "0");
            // The id comes from the folder name and the name falls back to that id. The fourth
            // argument is always "0" here.
            var package = new PackageInfo(id, Text("name", id), version, "0", Text("minPlugin", "0"), Rows("stadiums"), Rows("clubs"));
            return new InstalledStadium(id, package.Name, version, package);
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException or InvalidOperationException)
        {
            // An unreadable or malformed stadium.json makes the stadium count as not installed,
            // which is how ListInstalled drops it.
            return null;
        }
    }

    /// <summary>The plugin folder's version stamp; "0" if missing or unreadable.</summary>
    public static string ReadPluginVersion(string game)
    {
        // FileNotFoundException and DirectoryNotFoundException derive from IOException, so a
        // missing stamp also yields "0". Surrounding whitespace and newlines are trimmed.
        try { return File.ReadAllText(Path.Combine(PluginDir(game), "version.txt")).Trim(); }
        catch (IOException) { return "0"; }
    }

    /// <summary>
    /// Steps run in this order: validate, lock, preflight, recover, parse the mapping, choose the
    /// plugin, check the minimum version and disk space, stage, then apply to the game folder.
    /// Anything thrown after the journal exists is rolled back.
    /// </summary>
    public void Install(string game, StadiumPackage pkg, InstallOptions options, IProgress<InstallProgress>? progress, CancellationToken ct)
    {
        var info = pkg.Info;
        progress?.Report(new(InstallStage.Checking, 0, "Checking your game folder…"));
        var problem = GameFolder.Validate(game);
        if (problem != null) throw new InstallException(problem);

        // The lock stays held until the method returns, including while Undo runs, so no other
        // operation sees the half-applied state.
        using var _ = AcquireLock(game);
        Preflight(game);
        // Every leftover operation is rolled back, but only failures for this stadium's id or for
        // an empty id block this install. An empty id covers plugin-only operations and unreadable
        // journals. FirstOrDefault on the tuple list yields (null, null) when nothing matches.
        var (fid, fmsg) = RecoverCore(game).FirstOrDefault(f => f.Id == info.Id || f.Id == "");
        if (fid != null || fmsg != null) throw new InstallException(fmsg!);
        var mapping = MappingFile.PathIn(game);
        // The result is discarded. The call exists so that a mapping file that cannot be parsed
        // fails as an InstallException before anything is staged or moved.
        LoadMapping(mapping);

        var pluginPath = Path.Combine(PluginDir(game), "FMZenvoTra.dll");
        var carriesPlugin = pkg.PluginFiles.Any(f => f.Target == "plugin/FMZenvoTra.dll");
        var installedVersion = ReadPluginVersion(game);
        // No stamp but a plugin there already means the user installed it by hand; never overwrite that
        var handmade = File.Exists(pluginPath) && !File.Exists(Path.Combine(PluginDir(game), "version.txt"));
        // Example: a package carrying plugin 1.3 over stamp 1.2 takes it. Over stamp 1.3 it takes
        // it too, since equal versions count. Over stamp 1.4 it keeps the newer plugin. With no
        // plugin there it always takes it. A hand-installed plugin is never replaced.
        var takePlugin = carriesPlugin && (!File.Exists(pluginPath) || (!handmade && CompareVersions(installedVersion, info.PluginVersion) <= 0));
        if (!carriesPlugin && !File.Exists(pluginPath))
            throw new InstallException("The FM ZenvoTra plugin is not installed and this package does not include it.");
        // A plugin carried in this package ends up in the game either way: installed, or kept
        // when the copy already there is as new or identical.
        var carriedPlugin = handmade && carriesPlugin && SameContent(pkg.PluginFiles.First(f => f.Target == "plugin/FMZenvoTra.dll"), pluginPath);
        // For a hand-installed plugin with different content the version is unknown, so the
        // minimum check is skipped. Otherwise the check uses the version that will be in place:
        // the package's plugin if it is taken or adopted, else the stamp.
        if ((!handmade || carriedPlugin) &&
            CompareVersions(takePlugin || carriedPlugin ? info.PluginVersion : installedVersion, info.MinPlugin) < 0)
            throw new InstallException($"This stadium needs plugin {info.MinPlugin} or newer (installed: {installedVersion}).");

        var stadiumWork = pkg.StadiumFiles;
        var pluginWork = takePlugin ? pkg.PluginFiles : Array.Empty<PackageFile>();
        var all = stadiumWork.Concat(pluginWork).ToList();
        // Asks for twice the declared total; CheckSpace adds its own fixed margin on top.
        CheckSpace(game, all.Sum(f => f.Size) * 2); // extracted here, then copied into the game

        var root = StagingRoot(game);
        // Every operation gets its own folder, named by id plus a GUID, and RecoverCore treats
        // each subfolder of the staging root as one operation.
        var opDir = Path.Combine(root, $"{info.Id}-{Guid.NewGuid():N}");
        var stage = Path.Combine(opDir, "stage");
        var backup = Path.Combine(opDir, "backup");
        Directory.CreateDirectory(stage);
        var j = new Journal { Id = info.Id };
        // The journal exists before extraction starts. A crash during extraction therefore leaves
        // a journal with no flags set, and rollback just deletes the folder.
        SaveJournal(opDir, j);

        try
        {
            Extract(all, stage, progress, ct);
            ct.ThrowIfCancellationRequested();
            // A game started during extraction aborts the install here, before anything in the
            // game folder has changed.
            if (IsGameRunning()) throw new InstallException("Football Manager was opened while the stadium was being prepared. Close it and try again.");

            progress?.Report(new(InstallStage.Applying, 0, "Installing…"));
            var stadiumsRoot = Path.Combine(PluginDir(game), "stadiums");
            var target = StadiumDir(game, info.Id);
            Directory.CreateDirectory(stadiumsRoot);
            Directory.CreateDirectory(backup);

            if (Directory.Exists(target))
            {
                // The flag is saved before the move. If a crash falls between the two, Rollback
                // finds no backup and leaves the target as it is.
                j.OldStadiumMoved = true;
                SaveJournal(opDir, j);
                Retry(() => Directory.Move(target, Path.Combine(backup, "stadium")));
            }
            Fault?.Invoke("after-backup");
            // Saved before the move; Rollback removes the target only when the staged stadium
            // folder is gone, which shows the move really happened.
            j.StadiumPlaced = true;
            SaveJournal(opDir, j);
            // Stadium entries must stage under a top-level "stadium" folder; that whole folder
            // becomes the stadium's directory.
            Retry(() => Directory.Move(Path.Combine(stage, "stadium"), target));
            Fault?.Invoke("after-stadium");

            if (takePlugin || carriedPlugin)
            {
                Directory.CreateDirectory(Path.Combine(backup, "plugin"));
                // Staged paths keep the package target, such as stage/plugin/FMZenvoTra.dll, while
                // dest uses only the file name, placing each file directly in the plugin folder.
                var names = pluginWork.Select(f => (Name: Path.GetFileName(f.Target), Staged: Path.Combine(stage, f.Target.Replace('/', Path.DirectorySeparatorChar)))).ToList();
                // The version stamp is handled last and written rather than moved, so it reflects
                // the new version only after every plugin file is in place.
                names.Add(("version.txt", ""));
                foreach (var (name, staged) in names)
                {
                    var dest = Path.Combine(PluginDir(game), name);
                    var step = new PluginStep { Name = name, Existed = File.Exists(dest) };
                    // The backup copy is made before the step is journaled as replaced. If a crash
                    // falls before the save, the file is still untouched and rollback has no step
                    // for it.
                    if (step.Existed) File.Copy(dest, Path.Combine(backup, "plugin", name), overwrite: true);
                    step.Replaced = true;
                    j.Plugin.Add(step);
                    SaveJournal(opDir, j);
                    if (name == "version.txt")
                        FileUtil.WriteAtomic(dest, info.PluginVersion);
                    else
                        Retry(() => MoveOver(staged, dest));
                }
            }
            Fault?.Invoke("after-plugin");

            // The game folder content is in place; only the mapping is left
            j.MappingExisted = File.Exists(mapping);
            if (j.MappingExisted) File.Copy(mapping, Path.Combine(backup, "mapping.json"), overwrite: true);
            j.MappingWritten = true;
            SaveJournal(opDir, j);
            // Loaded again so the edit starts from the file as it is now on disk.
            var file = LoadMapping(mapping);
            file.Apply(info, options.Databases, options.ClaimHome, options.Clubs, options.Detach);
            file.Save(mapping);
            // The hash of the written file lets rollback tell whether someone edited the mapping
            // afterwards, and leave it alone if so.
            j.MappingNewHash = FileUtil.HashOf(mapping);
            SaveJournal(opDir, j);
            Fault?.Invoke("after-mapping");

            // Once Done is saved, recovery simply deletes this folder instead of undoing anything.
            j.Done = true;
            SaveJournal(opDir, j);
            // The dated backup is copied from this operation's saved mapping before Cleanup
            // deletes the folder.
            if (j.MappingExisted) KeepMappingBackup(mapping, Path.Combine(backup, "mapping.json"));
        }
        catch (SimulatedCrash) { throw; /* simulated kill: leave everything in place, like a dead process */ }
        catch (Exception e)
        {
            Undo(game, opDir, j, root, e);
            throw;
        }
        Cleanup(opDir, root);
        progress?.Report(new(InstallStage.Done, 1, "Installed."));
    }

    /// <summary>True when the package does not carry the plugin and the one in the game is missing or older than this stadium needs.</summary>
    public static bool NeedsPlugin(string game, StadiumPackage pkg)
    {
        // A package carrying the plugin never needs a separate one, since Install places or keeps
        // it.
        if (pkg.PluginFiles.Any(f => f.Target == "plugin/FMZenvoTra.dll")) return false;
        var dir = PluginDir(game);
        if (!File.Exists(Path.Combine(dir, "FMZenvoTra.dll"))) return true;
        // A plugin without a version stamp counts as good enough, matching Install, which skips
        // the minimum check for such a plugin.
        return File.Exists(Path.Combine(dir, "version.txt")) && CompareVersions(ReadPluginVersion(game), pkg.Info.MinPlugin) < 0;
    }

    /// <summary>
    /// Installs the plugin on its own. Same per-game lock, journal and rollback as an
    /// install, so the plugin folder never holds a mix of the two versions.
    /// </summary>
    public void InstallPlugin(string game, PluginPackage pkg, IProgress<InstallProgress>? progress, CancellationToken ct)
    {
        progress?.Report(new(InstallStage.Checking, 0, "Checking your game folder…"));
        var problem = GameFolder.Validate(game);
        if (problem != null) throw new InstallException(problem);

        using var _lock = AcquireLock(game);
        Preflight(game);
        // Unlike the stadium operations, any leftover failure blocks a plugin install, whatever
        // its id.
        var (fid, fmsg) = RecoverCore(game).FirstOrDefault();
        if (fid != null || fmsg != null) throw new InstallException(fmsg!);

        var dir = PluginDir(game);
        // A plugin file with no stamp was not put there by this installer, and it is refused
        // rather than overwritten.
        var handmade = File.Exists(Path.Combine(dir, "FMZenvoTra.dll")) && !File.Exists(Path.Combine(dir, "version.txt"));
        if (handmade) throw new InstallException("A copy of the FM ZenvoTra plugin that was not installed by this app is in the game. Remove it, then try again.");
        // Only a strictly newer stamp skips the install; an equal version is installed again.
        if (File.Exists(Path.Combine(dir, "FMZenvoTra.dll")) && CompareVersions(ReadPluginVersion(game), pkg.Version) > 0) return; // a newer plugin is already there
        CheckSpace(game, pkg.TotalSize * 2);

        var root = StagingRoot(game);
        var opDir = Path.Combine(root, $"plugin-{Guid.NewGuid():N}");
        var stage = Path.Combine(opDir, "stage");
        var backup = Path.Combine(opDir, "backup");
        Directory.CreateDirectory(stage);
        // An empty id marks a plugin-only operation. Its stadium flags stay false, so Rollback
        // never touches the folder StadiumDir would give for an empty id.
        var j = new Journal { Id = "" };
        SaveJournal(opDir, j);

        try
        {
            Extract(pkg.Files, stage, progress, ct);
            ct.ThrowIfCancellationRequested();
            if (IsGameRunning()) throw new InstallException("Football Manager was opened while the plugin was being prepared. Close it and try again.");

            progress?.Report(new(InstallStage.Applying, 0, "Installing…"));
            Directory.CreateDirectory(Path.Combine(backup, "plugin"));
            Directory.CreateDirectory(dir);
            // Only top-level targets are placed one by one. Nested entries reach the game only
            // through the goals folder, which is moved in whole when HasGoals is set.
            var names = pkg.Files.Where(f => !f.Target.Contains('/')).Select(f => f.Target).ToList();
            if (pkg.HasGoals) names.Add("goals");
            names.Add("version.txt");
            foreach (var name in names)
            {
                var dest = Path.Combine(dir, name);
                var staged = Path.Combine(stage, name);
                if (name == "goals")
                {
                    // Journaled as replaced before either move. After a crash, rollback restores
                    // the saved folder if it was moved aside, or removes a new folder when none
                    // existed before.
                    var step = new PluginStep { Name = name, IsDir = true, Existed = Directory.Exists(dest), Replaced = true };
                    j.Plugin.Add(step);
                    SaveJournal(opDir, j);
                    if (step.Existed) Retry(() => Directory.Move(dest, Path.Combine(backup, "plugin", name)));
                    Fault?.Invoke("after-goals-backup");
                    Retry(() => Directory.Move(staged, dest));
                }
                else
                {
                    var step = new PluginStep { Name = name, Existed = File.Exists(dest) };
                    if (step.Existed) File.Copy(dest, Path.Combine(backup, "plugin", name), overwrite: true);
                    step.Replaced = true;
                    j.Plugin.Add(step);
                    SaveJournal(opDir, j);
                    if (name == "version.txt")
                        FileUtil.WriteAtomic(dest, pkg.Version);
                    else
                        Retry(() => MoveOver(staged, dest));
                }
            }
            Fault?.Invoke("after-plugin");
            // Done is set only after the stamp is written, so an interruption anywhere in the loop
            // rolls back every file.
            j.Done = true;
            SaveJournal(opDir, j);
        }
        catch (SimulatedCrash) { throw; }
        catch (Exception e)
        {
            Undo(game, opDir, j, root, e);
            throw;
        }
        Cleanup(opDir, root);
        progress?.Report(new(InstallStage.Done, 1, "Installed."));
    }

    public void UpdateMapping(string game, string id, InstallOptions options)
    {
        EditMapping(game, id, m =>
        {
            // Runs inside EditMapping, after locking and recovery, and reapplies the options using
            // the ids in stadium.json.
            var installed = ReadInstalled(game, id) ?? throw new InstallException("This stadium is not installed.");
            m.Apply(installed.Info, options.Databases, options.ClaimHome, options.Clubs, options.Detach);
        });
    }

    public void SetDefault(string game, string stadiumId)
    {
        EditMapping(game, stadiumId, m =>
        {
            // An empty id clears the default without any install check; any other id must be an
            // installed stadium.
            if (stadiumId.Length > 0 && ReadInstalled(game, stadiumId) is null) throw new InstallException("This stadium is not installed.");
            m.Default = stadiumId;
        });
    }

    /// <summary>Lock, check, edit the mapping file, and keep the previous file as a backup.</summary>
    private void EditMapping(string game, string id, Action<MappingFile> edit)
    {
        // Mapping edits are not journaled. The file is saved in one step, and the previous content
        // survives only as a dated backup.
        var problem = GameFolder.Validate(game);
        if (problem != null) throw new InstallException(problem);

        using var _ = AcquireLock(game);
        Preflight(game);
        // Recovery filters by id as Install does, so a failed operation for another stadium does
        // not block this edit.
        var (fid, fmsg) = RecoverCore(game).FirstOrDefault(f => f.Id == id || f.Id == "");
        if (fid != null || fmsg != null) throw new InstallException(fmsg!);

        var mapping = MappingFile.PathIn(game);
        var file = LoadMapping(mapping);
        // Read before the edit. Null means there was no file, so there is nothing to back up
        // afterwards.
        var before = File.Exists(mapping) ? File.ReadAllBytes(mapping) : null;
        edit(file);
        // The mapping folder may not exist yet when the file is being created for the first time.
        Directory.CreateDirectory(Path.GetDirectoryName(mapping)!);
        file.Save(mapping);
        if (before is null) return;
        // The old bytes go to a temp file because KeepMappingBackup copies from a path. Failures
        // while saving the backup are ignored, and the temp file is always deleted.
        var saved = Path.Combine(Path.GetTempPath(), $"obretix-mapping-{Guid.NewGuid():N}.json");
        try { File.WriteAllBytes(saved, before); KeepMappingBackup(mapping, saved); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        finally { try { File.Delete(saved); } catch (IOException) { } }
    }

    /// <summary>Every stadium under this plugin folder, sorted by name.</summary>
    public static IReadOnlyList<InstalledStadium> ListInstalled(string game)
    {
        try
        {
            var root = Path.Combine(PluginDir(game), "stadiums");
            if (!Directory.Exists(root)) return Array.Empty<InstalledStadium>();
            // Subfolders whose stadium.json is missing or unreadable give null and are dropped by
            // OfType.
            return Directory.GetDirectories(root)
                .Select(d => ReadInstalled(game, Path.GetFileName(d)))
                .OfType<InstalledStadium>()
                .OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<InstalledStadium>(); // nothing installed yet, or not readable
        }
    }

    /// <summary>The mapping as the screens show it: which installed stadiums hold which clubs.</summary>
    public static MappingOverview ReadOverview(string game)
    {
        var mapping = MappingFile.Load(MappingFile.PathIn(game));
        var stadiums = ListInstalled(game).Select(s => new MappedStadium(s,
            mapping.ClubsOf(s.Id).Concat(s.Info.Clubs.Where(r => mapping.Uses("clubs", r.Id, s.Id)).Select(r => r.Id)).Distinct().ToList())).ToList();
        return new(mapping.Default, stadiums);
    }

    /// <summary>Which installed stadium a club comes from on this machine, by club id, if any.</summary>
    public static IReadOnlyDictionary<int, string> ReadClubOwners(string game)
    {
        // An invalid game folder, or a mapping that cannot be parsed, gives an empty dictionary
        // instead of an exception.
        try { return GameFolder.Validate(game) != null ? new Dictionary<int, string>() : MappingFile.Load(MappingFile.PathIn(game)).ClubOwners(); }
        catch (MappingException) { return new Dictionary<int, string>(); }
    }

    /// <summary>Whether all of the stadium's own stadiums and clubs still point to it, and the clubs mapped to it; null if it is not installed.</summary>
    public static (bool Databases, bool ClaimHome, IReadOnlyList<int> Clubs)? ReadMapping(string game, string id)
    {
        var installed = ReadInstalled(game, id);
        if (installed is null) return null;
        try
        {
            var m = MappingFile.Load(MappingFile.PathIn(game));
            // All is true on an empty list, so a stadium with no stadium rows reports Databases as
            // true.
            return (installed.Info.Stadiums.All(r => m.Uses("stadiums", r.Id, id)), installed.Info.Clubs.All(r => m.Uses("clubs", r.Id, id)), m.ClubsOf(id));
        }
        catch (MappingException) { return null; }
    }

    /// <summary>Removes a stadium: its folder, and its share of the mapping. Safe to run again after a failure.</summary>
    public void Uninstall(string game, string id, IProgress<InstallProgress>? progress = null)
    {
        progress?.Report(new(InstallStage.Checking, 0, "Checking your game folder…"));
        var problem = GameFolder.Validate(game);
        if (problem != null) throw new InstallException(problem);

        using var _ = AcquireLock(game);
        Preflight(game);
        var (fid, fmsg) = RecoverCore(game).FirstOrDefault(f => f.Id == id || f.Id == "");
        if (fid != null || fmsg != null) throw new InstallException(fmsg!);

        // installed can be null while the folder still exists, when stadium.json is unreadable;
        // the folder is then removed but the mapping is left as it is.
        var installed = ReadInstalled(game, id);
        var target = StadiumDir(game, id);
        // Nothing to remove, so this returns without creating a staging folder, which makes a
        // repeat call harmless.
        if (installed is null && !Directory.Exists(target)) return;

        var mapping = MappingFile.PathIn(game);
        // Parsed only to fail early on a mapping that cannot be read, before the folder is moved.
        LoadMapping(mapping);
        var root = StagingRoot(game);
        var opDir = Path.Combine(root, $"{id}-remove-{Guid.NewGuid():N}");
        var backup = Path.Combine(opDir, "backup");
        Directory.CreateDirectory(backup);
        var j = new Journal { Id = id };
        SaveJournal(opDir, j);

        try
        {
            progress?.Report(new(InstallStage.Applying, 0, "Removing…"));
            // Set even when the folder is already gone. Rollback restores only a backup that
            // actually exists.
            j.OldStadiumMoved = true;
            SaveJournal(opDir, j);
            // Moved into the backup rather than deleted, so a failure later on can put the stadium
            // back.
            if (Directory.Exists(target)) Retry(() => Directory.Move(target, Path.Combine(backup, "stadium")));
            Fault?.Invoke("after-backup");

            // The stadium itself is already gone; now drop its share of the mapping
            if (installed != null)
            {
                j.MappingExisted = File.Exists(mapping);
                if (j.MappingExisted) File.Copy(mapping, Path.Combine(backup, "mapping.json"), overwrite: true);
                j.MappingWritten = true;
                SaveJournal(opDir, j);
                var file = LoadMapping(mapping);
                file.Drop(installed.Info);
                file.Save(mapping);
                j.MappingNewHash = FileUtil.HashOf(mapping);
                SaveJournal(opDir, j);
            }
            Fault?.Invoke("after-mapping");
            j.Done = true;
            SaveJournal(opDir, j);
            // The old mapping is kept as a dated backup before Cleanup removes this operation's
            // copy.
            if (j.MappingExisted) KeepMappingBackup(mapping, Path.Combine(backup, "mapping.json"));
        }
        catch (SimulatedCrash) { throw; }
        catch (Exception e)
        {
            Undo(game, opDir, j, root, e);
            throw;
        }
        Cleanup(opDir, root);
        progress?.Report(new(InstallStage.Done, 1, "Removed."));
    }

    /// <summary>
    /// Finishes or undoes an operation that was interrupted, before anything else looks at the
    /// game folder. Quarantined folders are kept for a person to look at; a folder whose
    /// journal cannot be read is only removed when it has no backup to lose.
    /// </summary>
    public static void RecoverPending(string game, Func<bool>? gameRunning = null)
    {
        // Returns quietly for an invalid folder, for no staging root, or while the game is
        // running, since rollback would move files the game may be using.
        if (GameFolder.Validate(game) != null || !Directory.Exists(StagingRoot(game))) return;
        if ((gameRunning ?? GameFolder.IsGameRunning)()) return;
        FileStream lockStream;
        // Another install is running right now; it owns whatever is in those folders
        try { lockStream = AcquireLock(game); } catch (InstallException) { return; }
        using (lockStream)
        {
            var problems = RecoverCore(game);
            // Every leftover operation is still processed; only the first problem's message is
            // thrown.
            if (problems.Count > 0) throw new InstallException(problems[0].Message);
        }
    }

    /// <summary>
    /// Callers must already hold the lock. Returns one entry per operation that could not be
    /// undone: the journal's id, or an empty id for an unreadable journal.
    /// </summary>
    private static List<(string? Id, string Message)> RecoverCore(string game)
    {
        var problems = new List<(string?, string)>();
        var root = StagingRoot(game);
        if (!Directory.Exists(root)) return problems;
        foreach (var opDir in Directory.GetDirectories(root))
        {
            if (Path.GetFileName(opDir).StartsWith(QuarantinePrefix)) continue;
            var journalPath = Path.Combine(opDir, "journal.json");
            if (!File.Exists(journalPath))
            {
                // No journal means the operation stopped before its first save. Each operation
                // creates its folder and saves a journal before changing the game, so nothing
                // there needs undoing.
                TryDelete(opDir);
                continue;
            }
            Journal? j = null;
            // A journal of literal JSON null also leaves j as null.
            try { j = JsonSerializer.Deserialize<Journal>(File.ReadAllText(journalPath)); }
            catch (Exception e) when (e is IOException or JsonException) { /* unreadable journal */ }
            if (j is null)
            {
                // Keep a copy of whatever is there to restore from; no journal means nothing safe can be inferred
                var backupDir = Path.Combine(opDir, "backup");
                if (Directory.Exists(backupDir) && Directory.EnumerateFileSystemEntries(backupDir).Any())
                {
                    // Once renamed, later runs skip the folder, so this message appears once. If
                    // the rename fails, the folder is examined again next time.
                    var kept = Path.Combine(root, QuarantinePrefix + Path.GetFileName(opDir));
                    try { Directory.Move(opDir, kept); }
                    catch (IOException) { kept = opDir; }
                    problems.Add(("", $"An interrupted operation could not be undone automatically. Its backup was kept at {kept}."));
                }
                else
                {
                    TryDelete(opDir);
                }
                continue;
            }
            if (j.Done)
            {
                TryDelete(opDir);
                continue;
            }
            // Rollback errors are collected with the operation's id, so callers can decide whether
            // this failure concerns them.
            try { Rollback(game, opDir, j); }
            catch (InstallException e) { problems.Add((j.Id, e.Message)); }
        }
        try
        {
            // Removes the staging root once it is empty, so the early Directory.Exists checks stay
            // cheap.
            if (Directory.Exists(root) && !Directory.EnumerateFileSystemEntries(root).Any()) Directory.Delete(root);
        }
        catch (IOException) { }
        return problems;
    }

    /// <summary>
    /// Restores what an interrupted operation had there before. The mapping is only put back
    /// while it still holds this operation's result, so later edits by the user are kept.
    /// </summary>
    private static void Rollback(string game, string opDir, Journal j)
    {
        var backup = Path.Combine(opDir, "backup");
        var target = StadiumDir(game, j.Id);
        var mappingPath = MappingFile.PathIn(game);
        var errors = new List<string>();
        // Catches only IO and access errors, so every later step is still attempted. Any recorded
        // error keeps the journal for another try.
        void Try(Action a)
        {
            try { a(); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { errors.Add(e.Message); }
        }

        // Mapping
        if (j.MappingWritten)
        {
            Try(() =>
            {
                var now = FileUtil.HashOf(mappingPath);
                // Skipped when a hash was recorded and the current file's hash is different and
                // non-empty. With no recorded hash, the crash came before the hash was saved, so
                // the file is restored.
                if (j.MappingNewHash != null && now != "" && now != j.MappingNewHash) return; // edited by the user since
                var saved = Path.Combine(backup, "mapping.json");
                if (j.MappingExisted)
                {
                    // The copy is made before MappingWritten is saved, so a written flag means the
                    // saved file was taken when the mapping existed.
                    if (File.Exists(saved)) File.Copy(saved, mappingPath, overwrite: true);
                }
                else if (File.Exists(mappingPath))
                {
                    File.Delete(mappingPath);
                }
            });
        }

        // Plugin files, last change first
        foreach (var step in ((IEnumerable<PluginStep>)j.Plugin).Reverse())
        {
            if (!step.Replaced) continue;
            Try(() =>
            {
                var dest = Path.Combine(PluginDir(game), step.Name);
                var saved = Path.Combine(backup, "plugin", step.Name);
                if (step.IsDir)
                {
                    // Goals files are package-owned and rebuilt on the next install, so the saved copy wins over anything edited after
                    if (Directory.Exists(saved))
                    {
                        if (Directory.Exists(dest)) Directory.Delete(dest, recursive: true);
                        Directory.Move(saved, dest);
                    }
                    else if (!step.Existed && Directory.Exists(dest))
                    {
                        Directory.Delete(dest, recursive: true);
                    }
                }
                else
                {
                    if (step.Existed)
                    {
                        if (File.Exists(saved)) File.Copy(saved, dest, overwrite: true);
                    }
                    else if (File.Exists(dest))
                    {
                        File.Delete(dest);
                    }
                }
            });
        }

        // The new folder is deleted only if the staged copy is gone, which means it was moved in.
        // Otherwise the target holds content this operation did not place.
        if (j.StadiumPlaced) Try(() => { if (Directory.Exists(target) && !Directory.Exists(Path.Combine(opDir, "stage", "stadium"))) Directory.Delete(target, recursive: true); });
        if (j.OldStadiumMoved)
        {
            Try(() =>
            {
                var saved = Path.Combine(backup, "stadium");
                // Only if the new stadium is not in that place: otherwise the old one is the
                // user's now, and overwriting it from a journal would be worse than leaving it
                if (Directory.Exists(saved) && !Directory.Exists(target)) Directory.Move(saved, target);
            });
        }

        // The operation folder and journal stay in place, so the next operation or RecoverPending
        // retries the rollback.
        if (errors.Count > 0)
            throw new InstallException("Something went wrong and the previous files could not be fully restored. A backup was kept at " + opDir + ".");

        // The journal is deleted first. A folder that cannot be fully deleted is then treated as
        // journal-less next time and removed.
        try { File.Delete(Path.Combine(opDir, "journal.json")); }
        catch (IOException) { }
        TryDelete(opDir);
    }

    /// <summary>
    /// Any IOException while opening the lock file, usually a sharing violation from FileShare.None
    /// in another process, is reported as another operation running. The file is never deleted;
    /// holding it open is the lock.
    /// </summary>
    private static FileStream AcquireLock(string game)
    {
        var path = Path.Combine(game, "BepInEx", "FMZenvoTra.lock");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            throw new InstallException("Another install or removal is already running (maybe in another window). Wait for it to finish.");
        }
        catch (UnauthorizedAccessException)
        {
            throw new InstallException("The game folder is not writable. Run the app as administrator or move the game out of a protected folder.");
        }
    }

    /// <summary>True only when the file already there is exactly this one (same size and SHA-256).</summary>
    private static bool SameContent(PackageFile file, string path)
    {
        // Sizes are compared first so that a differing file is rejected without hashing.
        try
        {
            if (!File.Exists(path)) return false;
            if (new FileInfo(path).Length != file.Size) return false;
            using var src = file.Entry.Open();
            var a = SHA256.HashData(src);
            using var dst = File.OpenRead(path);
            return a.AsSpan().SequenceEqual(SHA256.HashData(dst));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return false;
        }
    }

    private static MappingFile LoadMapping(string path)
    {
        // Turns a parse failure into the InstallException that callers show to the user.
        try { return MappingFile.Load(path); }
        catch (MappingException e) { throw new InstallException(e.Message); }
    }

    private void Preflight(string game)
    {
        if (IsGameRunning()) throw new InstallException("Close Football Manager first, then try again.");
        try
        {
            // Writing and deleting an empty file catches read-only folders before any staging work
            // begins.
            var test = Path.Combine(PluginDir(game), ".write-test");
            Directory.CreateDirectory(PluginDir(game));
            File.WriteAllText(test, "");
            File.Delete(test);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new InstallException("The game folder is not writable. Run the app as administrator or move the game out of a protected folder.");
        }
    }

    /// <summary>All work is done in the game's own drive, so they all come out of the same pool.</summary>
    private static void CheckSpace(string game, long needed)
    {
        try
        {
            // The staging folder and the game share a drive, so one free-space figure covers both
            // copies. If the drive cannot be found or queried, the check is skipped.
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(game))!);
            // Adds a 256 MiB margin. For example, a 200 MiB package asks for 400 MiB plus the
            // margin, 656 MiB free in total.
            if (drive.AvailableFreeSpace < needed + 256L * 1024 * 1024)
                throw new InstallException($"Not enough free disk space ({needed / (1024 * 1024)} MB needed, plus a margin).");
        }
        catch (ArgumentException) { }
        catch (IOException) { }
    }

    /// <summary>Writes the files into the staging folder, checking the sizes declared in the manifest.</summary>
    private static void Extract(IReadOnlyList<PackageFile> files, string stage, IProgress<InstallProgress>? progress, CancellationToken ct)
    {
        // At least 1, so progress never divides by zero when every declared size is 0.
        var total = Math.Max(1L, files.Sum(f => f.Size));
        long done = 0;
        // The trailing separator means a sibling such as "stage2" cannot pass the prefix check;
        // ".." segments are already resolved by GetFullPath.
        var full = Path.GetFullPath(stage) + Path.DirectorySeparatorChar;
        var buf = new byte[1024 * 1024];
        foreach (var f in files)
        {
            var path = Path.GetFullPath(Path.Combine(stage, f.Target.Replace('/', Path.DirectorySeparatorChar)));
            if (!path.StartsWith(full, StringComparison.OrdinalIgnoreCase))
                throw new InstallException("The package tried to write outside its folder.");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            try
            {
                using var src = f.Entry.Open();
                // CreateNew makes a second entry with the same target throw rather than overwrite
                // the first.
                using var dst = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, buf.Length);
                uint crc = 0;
                long written = 0;
                int n;
                while ((n = src.Read(buf, 0, buf.Length)) > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    written += n;
                    // Stops as soon as the data runs past the declared size, rather than writing
                    // an oversized file.
                    if (written > f.Size)
                        throw new InstallException(f.Target + " is larger than the package says; the file is corrupt.");
                    crc = Crc32.Update(crc, buf, n);
                    dst.Write(buf, 0, n);
                    done += n;
                    progress?.Report(new(InstallStage.Extracting, (double)done / total, "Preparing " + Path.GetFileName(f.Target) + "…"));
                }
                // Flushes to disk before the checks, so a file that passes them is already
                // durable.
                dst.Flush(true);
                // Also catches entries shorter than declared. Both size and CRC must match the
                // manifest.
                if (written != f.Size || crc != f.Crc)
                    throw new InstallException(f.Target + " did not pass the integrity check; the package is damaged.");
            }
            catch (InvalidDataException)
            {
                throw new InstallException(f.Target + " is damaged inside the package.");
            }
        }
    }

    /// <summary>
    /// Cleanup runs only after a full rollback. When rollback fails, the folder stays and the
    /// message combines both failures.
    /// </summary>
    private static void Undo(string game, string opDir, Journal journal, string root, Exception cause)
    {
        try
        {
            Rollback(game, opDir, journal);
            Cleanup(opDir, root);
        }
        catch (InstallException e)
        {
            // The work folder stays with its journal, so starting again undoes it
            throw new InstallException(e.Message + " (Original problem: " + cause.Message + ")");
        }
    }

    /// <summary>The old mapping file is kept next to the new one, a bounded number of versions, so a past file can be put back.</summary>
    private static void KeepMappingBackup(string mappingPath, string saved)
    {
        try
        {
            // Named to the second. A second backup within the same second is skipped, not
            // overwritten.
            var name = $"{mappingPath}.{DateTime.Now:yyyyMMdd_HHmmss}.bak";
            if (!File.Exists(name)) File.Copy(saved, name, overwrite: true);
            // The yyyyMMdd_HHmmss stamp sorts by time as plain text, so skipping the first five
            // keeps the five newest. Only files named mapping.json.*.bak in that folder are
            // matched.
            var old = Directory.GetFiles(Path.GetDirectoryName(mappingPath)!, "mapping.json.*.bak").OrderByDescending(f => f, StringComparer.Ordinal).Skip(5);
            foreach (var f in old) File.Delete(f);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* the backup is a bonus, never a reason to fail */ }
    }

    /// <summary>
    /// All journal state goes through this one write, made before each step it describes.
    /// </summary>
    private static void SaveJournal(string opDir, Journal j) =>
        FileUtil.WriteAtomic(Path.Combine(opDir, "journal.json"), JsonSerializer.Serialize(j));

    private static void MoveOver(string from, string to)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(to)!);
        // Replaces an existing file at the destination in one move.
        File.Move(from, to, overwrite: true);
    }

    private static void TryDelete(string dir)
    {
        try { Directory.Delete(dir, recursive: true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private static void Cleanup(string opDir, string root)
    {
        TryDelete(opDir);
        try { if (Directory.Exists(root) && !Directory.EnumerateFileSystemEntries(root).Any()) Directory.Delete(root); }
        catch (IOException) { }
    }

    /// <summary>Retries a move a few times; Windows holds folders a little after a game closes.</summary>
    private static void Retry(Action action)
    {
        // Up to five attempts with 250 ms pauses between them; the fifth failure is thrown to the
        // caller.
        for (var i = 0; ; i++)
        {
            try { action(); return; }
            catch (Exception e) when ((e is IOException or UnauthorizedAccessException) && i < 4) { Thread.Sleep(250); }
        }
    }

    /// <summary>
    /// One plugin-folder entry touched by an operation, recorded so Rollback can restore or remove
    /// it.
    /// </summary>
    private sealed class PluginStep
    {
        public string Name { get; set; } = "";   // file name directly in the plugin folder
        public bool Existed { get; set; }        // was there a file there before
        public bool Replaced { get; set; }       // did this operation change it
        public bool IsDir { get; set; }          // goals folder rather than a plain file
    }

    /// <summary>
    /// Flags are saved in the order the work happens. Each is true before its step starts, which
    /// lets Rollback reverse a step that may only have partly run.
    /// </summary>
    private sealed class Journal
    {
        public string Id { get; set; } = "";
        public bool OldStadiumMoved { get; set; }
        public bool StadiumPlaced { get; set; }
        public List<PluginStep> Plugin { get; set; } = new();
        public bool MappingExisted { get; set; }
        public bool MappingWritten { get; set; }
        public string? MappingNewHash { get; set; }  // what the file looks like after this operation, so a later rollback leaves later edits alone
        public bool Done { get; set; }
    }

    /// <summary>
    /// Thrown by a Fault handler to stop an operation without Undo, leaving its folder for the next
    /// recovery.
    /// </summary>
    public sealed class SimulatedCrash : Exception { public SimulatedCrash(string where) : base(where) { } }
}
