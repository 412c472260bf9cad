/*
 * Shows one stadium's details and runs its install, uninstall and club-mapping edits, either for
 * real against a checked game folder or as a simulated preview that changes no files. Real work
 * goes through RunRealAsync, which may download the package, checks its id and version, then runs
 * the installer on background tasks while Progress callbacks update the window. The busy and
 * closeWhenDone flags let a close request during an operation cancel the shared lifetime token and
 * put off the close until that operation's finally block has run. Mapping edits live in extraClubs
 * against savedExtras and mappingDirty; LoadMappingAsync reloads them from disk after each
 * operation or save, and MappingOptions turns them into installer options.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using FmKits.Localizacao;
using ZenvoTra.Infrastructure;
using ZenvoTra.Models;
using ZenvoTra.Services;

namespace ZenvoTra.Views;

public partial class DetailWindow
{
	/// <summary>
	/// A club search hit paired with the display name of another stadium that already holds it; a
	/// null UsedBy means the club is free, and Taken and Free are always opposites.
	/// </summary>
	public sealed record ClubResult(ClubInfo Club, string? UsedBy)
	{
		public int Id => Club.Id;
		public string Name => Club.Name;
		public string Detail => Club.Detail;
		public bool Taken => UsedBy is not null;
		public bool Free => UsedBy is null;
		/// <summary>
		/// Free clubs get an empty string, so the bound label shows nothing.
		/// </summary>
		public string UsedByText => UsedBy is null ? "" : Loc.T("detail.usedBy", UsedBy);
	}

	readonly Stadium stadium;
	readonly string gamePath;
	readonly bool allowed;
	readonly CancellationTokenSource lifetime = new();
	bool busy;
	bool closeWhenDone;
	/// <summary>
	/// The editable list bound to the UI; savedExtras holds the ids last read from disk, and the
	/// gap between them becomes Detach in MappingOptions.
	/// </summary>
	readonly System.Collections.ObjectModel.ObservableCollection<ClubInfo> extraClubs = [];
	HashSet<int> savedExtras = [];
	bool mappingDirty;
	/// <summary>
	/// Debounce: each keystroke restarts this timer, so a search runs only after typing pauses for
	/// 220 ms.
	/// </summary>
	readonly DispatcherTimer searchTimer = new() { Interval = TimeSpan.FromMilliseconds(220) };
	readonly Func<string, string> stadiumName;
	/// <summary>
	/// Maps club id to the id of the stadium holding it, filled by LoadMappingAsync; empty until
	/// then, so every club looks free.
	/// </summary>
	IReadOnlyDictionary<int, string> owners = new Dictionary<int, string>();

	public DetailWindow(Stadium item, string gamePath = "", Func<string, string>? stadiumName = null)
	{
		// With no name function given, OtherOwner shows the owner's raw id.
		this.stadiumName = stadiumName ?? (found => found);
		InitializeComponent();
		stadium = item;
		this.gamePath = gamePath;
		DataContext = item;
		MaxHeight = SystemParameters.WorkArea.Height - 24; // never let a tall panel push the actions off-screen
		allowed = !item.IsLocked;
		InstallButton.IsEnabled = allowed;
		CountryLabel.Text = item.CountryName.ToUpper(Loc.Cultura);
		MetaLine.Text = $"v{item.Version}  ·  {item.Size}  ·  {item.Compatibility}";
		ClubRule.Content = new TextBlock { Text = Loc.T("detail.ruleClub", item.Club), TextWrapping = TextWrapping.Wrap };
		ExtraClubsList.ItemsSource = extraClubs;
		// The timer stops itself first, so one pause in typing runs exactly one search.
		searchTimer.Tick += async (_, _) => { searchTimer.Stop(); await RunClubSearchAsync(); };
		CreditsText.Text = (item.HasCredits ? $"{item.Credits} " : "") + Loc.T("detail.creditsConversion");
		PhotoList.Visibility = item.Photos.Length > 1 ? Visibility.Visible : Visibility.Collapsed;
		PhotoInfo.Visibility = item.HasManyPhotos ? Visibility.Visible : Visibility.Collapsed;
		// With no photos, index 0 is out of range and the hero image is cleared.
		ShowPhoto(0);
		UpdateAccess();
		RemoveButton.IsEnabled = item.IsInstalled;
		if (item.IsReal)
		{
			RemoveButton.Content = Loc.T("detail.uninstall");
			OperationNote.Text = GameFolder.Validate(gamePath) ?? Loc.T("detail.ready");
			// The mapping read waits for Loaded so the controls it sets already exist.
			Loaded += async (_, _) => await LoadMappingAsync();
			UpdateMappingNote();
		}
		else
		{
			RemoveButton.Content = "Preview uninstall";
			MappingNote.Text = "Preview selections stay in this session. Real FM mappings are not read or changed.";
			OperationNote.Text = "Interface preview · installation is simulated; no game files are changed.";
		}
	}

	void UpdateAccess()
	{
		InstallButton.Visibility = stadium.NeedsAccess ? Visibility.Collapsed : Visibility.Visible;
		AccessButton.Visibility = stadium.NeedsAccess ? Visibility.Visible : Visibility.Collapsed;
		// Priority: the access note wins, then the locked-stadium note, else empty, which the next
		// line hides.
		AccessNote.Text = stadium.NeedsAccess ? Loc.T("detail.noteAccess") : allowed ? "" : Loc.T("detail.noteKeep");
		AccessNote.Visibility = AccessNote.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
	}

	void ShowPhoto(int index)
	{
		// An out-of-range index clears the image but leaves the counter text as it was.
		if (index < 0 || index >= stadium.Photos.Length) { Photo.SetSource(HeroPhoto, null); return; }
		Photo.SetSource(HeroPhoto, stadium.Photos[index]);
		// The counter is 1-based: index 0 of 3 photos shows 1 of 3.
		PhotoCounter.Text = Loc.T("detail.photoOf", index + 1, stadium.Photos.Length);
	}

	void Photo_Changed(object sender, SelectionChangedEventArgs e)
	{
		if (PhotoList.SelectedIndex >= 0) ShowPhoto(PhotoList.SelectedIndex);
	}

	void Access_Click(object sender, RoutedEventArgs e) =>
		Process.Start(new ProcessStartInfo("https://www.patreon.com/cw/ExampleCreator") { UseShellExecute = true });

	protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
	{
		// While an operation runs, cancel its token, refuse this close and set closeWhenDone; the
		// operation's finally block calls Close again once busy is false, and that call gets
		// through.
		if (busy)
		{
			lifetime.Cancel();
			closeWhenDone = true;
			e.Cancel = true;
			OperationNote.Text = Loc.T("detail.finishing");
			return;
		}
		lifetime.Cancel();
		base.OnClosing(e);
	}

	async void Install_Click(object sender, RoutedEventArgs e)
	{
		if (!allowed) return;
		if (stadium.IsReal)
		{
			await RunRealAsync(install: true);
			return;
		}
		InstallButton.IsEnabled = false;
		RemoveButton.IsEnabled = false;
		OperationProgress.Visibility = Visibility.Visible;
		try
		{
			// Simulated progress: 21 steps of 5 from 0 to 100, 65 ms apart, about 1.4 seconds,
			// with the label changing at 50.
			for (var i = 0; i <= 100; i += 5)
			{
				OperationProgress.Value = i;
				OperationNote.Text = i < 50 ? "Preview · downloading example package…" : "Preview · applying example installation…";
				// Closing the window cancels this delay; the exception is swallowed and the state
				// is left unchanged.
				await Task.Delay(65, lifetime.Token);
			}
			stadium.State = "Installed";
			OperationNote.Text = "Preview complete. No files were downloaded or installed.";
		}
		catch (OperationCanceledException)
		{
		}
		finally
		{
			InstallButton.IsEnabled = allowed;
			RemoveButton.IsEnabled = stadium.IsInstalled;
		}
	}

	async void Remove_Click(object sender, RoutedEventArgs e)
	{
		if (stadium.IsReal)
		{
			if (ConfirmWindow.Ask(this, Loc.T("detail.uninstall"), Loc.T("detail.uninstallAsk", stadium.Name), Loc.T("detail.uninstall")))
			{
				await RunRealAsync(install: false);
			}
			return;
		}
		// Preview removal changes state at once, with no confirmation.
		stadium.State = "Available";
		RemoveButton.IsEnabled = false;
		OperationProgress.Visibility = Visibility.Collapsed;
		UpdateAccess();
		OperationNote.Text = "Removed from the preview library. Your game files are unchanged.";
	}

	async Task RunRealAsync(bool install)
	{
		// On a bad folder the error is shown and nothing is disabled or started.
		var error = GameFolder.Validate(gamePath);
		if (error is not null) { OperationNote.Text = Loc.T("detail.inSettings", error); return; }
		// Options are read from the controls here, on the UI thread, before any background work.
		var options = MappingOptions();
		busy = true;
		SaveMappingButton.IsEnabled = false;
		InstallButton.IsEnabled = false;
		RemoveButton.IsEnabled = false;
		OperationProgress.Value = 0;
		OperationProgress.Visibility = Visibility.Visible;
		// A Progress created on the UI thread posts its callbacks back there, so background stages
		// can set controls; Applying reads differently for install and removal, and any other
		// stage shows done.
		var progress = new Progress<InstallProgress>(p =>
		{
			OperationProgress.Value = p.Fraction * 100;
			OperationNote.Text = Loc.T(p.Stage switch
			{
				InstallStage.Checking => "detail.stageChecking",
				InstallStage.Extracting => "detail.stageExtracting",
				InstallStage.Applying => install ? "detail.stageApplying" : "detail.stageRemoving",
				_ => "detail.stageDone",
			});
		});
		var token = lifetime.Token;
		try
		{
			var packagePath = stadium.PackagePath;
			var fromNetwork = false;
			// Only installs with a URL download; otherwise the local PackagePath is used.
			if (install && stadium.PackageUrl is not null)
			{
				var download = new Progress<(long Current, long Total)>(d =>
				{
					// fromNetwork becomes true once any report has Current below Total; a download
					// whose first report is already complete leaves it false.
					if (d.Current < d.Total) fromNetwork = true;
					// Max(1, Total) keeps a zero total from dividing by zero: 512 of 2048 bytes
					// gives 25.
					OperationProgress.Value = d.Current * 100d / Math.Max(1L, d.Total);
					OperationNote.Text = Loc.T("detail.downloading", LocalPackages.FormatSize(d.Current), LocalPackages.FormatSize(d.Total));
				});
				var url = PatreonAccount.DownloadUrl(stadium.PackageUrl, stadium.Id, stadium.PackageVersion);
				// Stadium fields are copied into locals so the background lambda uses only these
				// values.
				var id = stadium.Id;
				var sha = stadium.Sha256!;
				var bytes = stadium.PackageBytes;
				// The session is attached only to URLs starting with ApiBase (case-insensitive);
				// any other host gets null.
				var session = url.StartsWith(PatreonAccount.ApiBase, StringComparison.OrdinalIgnoreCase) ? PatreonAccount.Session : null;
				packagePath = await Task.Run(() => RemoteCatalog.DownloadPackageAsync(url, id, sha, bytes, RemoteCatalog.CacheDir, download, token, session), token);
			}
			// The opened package must match the id and this version; otherwise InstallException
			// stops the install and its message is shown.
			var expectedVersion = stadium.PackageVersion;
			var pluginDownload = new Progress<(long Current, long Total)>(d =>
			{
				OperationProgress.Value = d.Current * 100d / Math.Max(1L, d.Total);
				OperationNote.Text = Loc.T("detail.downloading", LocalPackages.FormatSize(d.Current), LocalPackages.FormatSize(d.Total));
			});
			await Task.Run(async () =>
			{
				var installer = new StadiumInstaller();
				if (install)
				{
					using var package = StadiumPackage.Open(packagePath, stadium.Sha256!);
					if (package.Info.Id != stadium.Id) throw new InstallException(Loc.T("detail.pkgOther"));
					if (package.Info.Version != expectedVersion) throw new InstallException(Loc.T("detail.pkgChanged"));
					// Plugin setup runs before the install and reports its own download progress.
					await PluginSource.EnsureAsync(gamePath, package, installer, pluginDownload, progress, token);
					installer.Install(gamePath, package, options, progress, token);
				}
				else
				{
					// Uninstall is given no cancellation token, only progress.
					installer.Uninstall(gamePath, stadium.Id, progress);
				}
			});
			OperationNote.Text = Loc.T(install ? "detail.installed" : "detail.removed");
			// Usage events are sent only after a successful install that came from a URL.
			if (install && stadium.PackageUrl is not null)
			{
				// Count the real file arriving, not every install the user replays from the cache.
				if (fromNetwork) UsageEvents.Send(stadium.Id, stadium.PackageVersion, "download");
				UsageEvents.Send(stadium.Id, stadium.PackageVersion, "install");
			}
		}
		catch (OperationCanceledException)
		{
			OperationNote.Text = Loc.T("detail.cancelled");
		}
		catch (PatreonException ex)
		{
			// A "sign-in" code asks the user to sign in; any other code is reported as a
			// membership need.
			OperationNote.Text = Loc.T(ex.Code == "sign-in" ? "detail.needSignIn" : "detail.needMembership");
		}
		catch (Exception ex) when (ex is InstallException or PackageException or MappingException)
		{
			// These exception types carry messages meant for the user, shown as they are.
			OperationNote.Text = ex.Message;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			AppLog.Write("install/io", ex);
			OperationNote.Text = Loc.T("detail.ioError", ex.Message);
		}
		catch (Exception ex) when (ex is not OutOfMemoryException)
		{
			// Anything else except OutOfMemoryException is logged and shown generically;
			// OutOfMemoryException is not caught.
			AppLog.Write("install/unexpected", ex);
			OperationNote.Text = Loc.T("detail.unexpected");
		}
		finally
		{
			// State is read back from disk whatever the outcome, so a failed or cancelled run
			// still shows what is really installed; a catalog version newer than the installed one
			// gives "Update available".
			var installed = StadiumInstaller.ReadInstalled(gamePath, stadium.Id);
			stadium.State = installed is null ? "Available"
				: StadiumInstaller.CompareVersions(stadium.PackageVersion, installed.Version) > 0 ? "Update available" : "Installed";
			busy = false;
			OperationProgress.Visibility = Visibility.Collapsed;
			UpdateAccess();
			InstallButton.IsEnabled = allowed;
			RemoveButton.IsEnabled = stadium.IsInstalled;
			// The close put off by OnClosing happens here; otherwise the mapping is refreshed.
			if (closeWhenDone) Close();
			else
			{
				await LoadMappingAsync();
				UpdateMappingNote();
			}
		}
	}

	string? OtherOwner(int club)
	{
		// Returns a name only when a different stadium holds the club; clubs held by this stadium
		// count as free.
		return owners.TryGetValue(club, out var owner) && owner != stadium.Id ? stadiumName(owner) : null;
	}

	/// <summary>
	/// Example: saved {1,2,3} and list {2,4} give Clubs [2,4] and Detach [1,3].
	/// </summary>
	InstallOptions MappingOptions() => new(
		Databases: true,
		ClaimHome: ClubRule.IsChecked == true,
		Clubs: extraClubs.Select(c => c.Id).ToList(),
		Detach: savedExtras.Except(extraClubs.Select(c => c.Id)).ToList());

	async Task LoadMappingAsync()
	{
		// Preview stadiums and bad folders keep the current UI mapping.
		if (!stadium.IsReal || GameFolder.Validate(gamePath) is not null) return;
		var (saved, clubs, installed, mapped) = await Task.Run(() =>
		{
			var saved = StadiumInstaller.ReadMapping(gamePath, stadium.Id);
			// Clubs shipped in the installed package, or none if nothing is installed.
			var installed = StadiumInstaller.ReadInstalled(gamePath, stadium.Id)?.Info.Clubs ?? [];
			var ids = installed.Select(c => c.Id).ToHashSet();
			// Saved clubs not in the package become extras, with a by-id placeholder for unknown
			// ids; null when no mapping is saved.
			var extra = saved?.Clubs
				.Where(c => !ids.Contains(c))
				.Select(c => ClubDirectory.Find(gamePath, c) ?? new ClubInfo(c, Loc.T("detail.clubById", c), "", ""))
				.ToList();
			return (saved, extra, installed, StadiumInstaller.ReadClubOwners(gamePath));
		});
		owners = mapped;
		// Finds the first package club held by another stadium; when none is found, the default
		// tuple's Owner is null.
		var taken = installed.Select(c => (Club: c, Owner: OtherOwner(c.Id))).FirstOrDefault(x => x.Owner is not null);
		// If another stadium holds a package club, the home claim is disabled and unchecked.
		ClubRule.IsEnabled = taken.Owner is null;
		ClubRuleNote.Visibility = taken.Owner is null ? Visibility.Collapsed : Visibility.Visible;
		if (taken.Owner is not null)
		{
			ClubRule.IsChecked = false;
			// Falls back to stadium.Club when the package club has no name.
			ClubRuleNote.Text = Loc.T("detail.clubTaken", taken.Club.Name.Length > 0 ? taken.Club.Name : stadium.Club, taken.Owner);
		}
		if (saved is not null)
		{
			// The saved home claim is applied only when the checkbox is enabled.
			if (ClubRule.IsEnabled) ClubRule.IsChecked = saved.Value.ClaimHome;
			extraClubs.Clear();
			// clubs is non-null whenever saved is.
			foreach (var club in clubs!) extraClubs.Add(club);
			savedExtras = extraClubs.Select(c => c.Id).ToHashSet();
		}
		// Setting the checkbox and the list above can fire Mapping_Changed, so the dirty flag is
		// cleared afterwards.
		mappingDirty = false;
		UpdateMappingNote();
	}

	void UpdateMappingNote()
	{
		if (!stadium.IsReal) return;
		var installed = stadium.IsInstalled;
		SaveMappingButton.Visibility = installed ? Visibility.Visible : Visibility.Collapsed;
		// Save is enabled only when installed, edited and no operation is running.
		SaveMappingButton.IsEnabled = installed && mappingDirty && !busy;
		MappingNote.Text = Loc.T(!installed ? "detail.mappingReal" : mappingDirty ? "detail.mappingUnsaved" : "detail.mappingSaveHint");
		if (!ClubDirectory.Available(gamePath)) MappingNote.Text += " " + Loc.T("detail.clubListMissing");
	}

	void Mapping_Changed(object sender, RoutedEventArgs e)
	{
		if (!IsLoaded) return; // ignore restore while the window is still being built
		mappingDirty = true;
		UpdateMappingNote();
	}

	void ClubSearch_TextChanged(object sender, TextChangedEventArgs e)
	{
		searchTimer.Stop();
		searchTimer.Start();
	}

	async Task RunClubSearchAsync()
	{
		var path = gamePath;
		var text = ClubSearch.Text;
		// Searches off the UI thread using copies of the path and text, with at most 40 results.
		var clubs = await Task.Run(() => ClubDirectory.Search(path, text, 40).ToList());
		// If the text changed during the search, a newer search replaces this one, so these
		// results are dropped.
		if (text != ClubSearch.Text) return;
		// A positive number with no matching result puts a by-id placeholder first: typing 123
		// offers club 123 even when it is not in the directory.
		if (int.TryParse(text.Trim(), out var id) && id > 0 && clubs.All(c => c.Id != id))
			clubs.Insert(0, new ClubInfo(id, Loc.T("detail.clubById", id), "", ""));
		// Clubs already in the list are hidden.
		clubs.RemoveAll(c => extraClubs.Any(x => x.Id == c.Id));
		var results = clubs.Select(c => new ClubResult(c, OtherOwner(c.Id))).ToList();
		ClubResults.ItemsSource = results;
		ClubResults.Visibility = results.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
	}

	void AddClub(ClubResult result)
	{
		// Clubs held by another stadium cannot be added.
		if (result.Taken) return;
		var club = result.Club;
		if (extraClubs.All(c => c.Id != club.Id)) extraClubs.Add(club);
		ClubSearch.Text = "";
		ClubResults.Visibility = Visibility.Collapsed;
		// Marks the mapping as edited and refreshes the save button.
		Mapping_Changed(this, new RoutedEventArgs());
		ClubSearch.Focus();
	}

	void ClubResults_Pick(object sender, MouseButtonEventArgs e)
	{
		if (ClubResults.SelectedItem is ClubResult r) AddClub(r);
	}

	void ClubResults_KeyDown(object sender, KeyEventArgs e)
	{
		if (e.Key is Key.Enter or Key.Return && ClubResults.SelectedItem is ClubResult r)
		{
			AddClub(r);
			e.Handled = true;
		}
	}

	void ClubSearch_KeyDown(object sender, KeyEventArgs e)
	{
		// Down moves focus from the search box into the first result.
		if (e.Key == Key.Down && ClubResults.Items.Count > 0)
		{
			ClubResults.Visibility = Visibility.Visible;
			ClubResults.SelectedIndex = 0;
			(ClubResults.ItemContainerGenerator.ContainerFromIndex(0) as ListBoxItem)?.Focus();
			e.Handled = true;
			return;
		}
		if (e.Key is Key.Enter or Key.Return)
		{
			// Enter adds the first free result, skipping taken ones; if none is free, the key
			// falls through.
			var free = ClubResults.Items.OfType<ClubResult>().FirstOrDefault(r => r.Free);
			if (free is not null)
			{
				AddClub(free);
				e.Handled = true;
				return;
			}
		}
		if (e.Key == Key.Escape && ClubResults.Visibility == Visibility.Visible)
		{
			ClubResults.Visibility = Visibility.Collapsed;
			e.Handled = true;
		}
	}

	void RemoveClub_Click(object sender, RoutedEventArgs e)
	{
		// Each remove button's Tag carries the ClubInfo of its row.
		if (((Button)sender).Tag is ClubInfo club)
		{
			extraClubs.Remove(club);
			Mapping_Changed(this, e);
		}
	}

	async void SaveMapping_Click(object sender, RoutedEventArgs e)
	{
		var error = GameFolder.Validate(gamePath);
		if (error is not null) { MappingNote.Text = Loc.T("detail.inSettings", error); return; }
		// Path, id and options are captured on the UI thread before the background save.
		var (path, id, options) = (gamePath, stadium.Id, MappingOptions());
		SaveMappingButton.IsEnabled = false;
		busy = true;
		try
		{
			await Task.Run(() => new StadiumInstaller().UpdateMapping(path, id, options));
			// busy is cleared before reloading so the refreshed note does not treat the save as
			// still running.
			busy = false;
			await LoadMappingAsync();
			// Replaces the hint set by the reload.
			MappingNote.Text = Loc.T("detail.mappingSaved");
		}
		catch (Exception ex) when (ex is InstallException or MappingException)
		{
			busy = false;
			MappingNote.Text = ex.Message;
			// Save is enabled again so the same edits can be retried.
			SaveMappingButton.IsEnabled = true;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			busy = false;
			AppLog.Write("mapping/io", ex);
			MappingNote.Text = Loc.T("detail.ioError", ex.Message);
			SaveMappingButton.IsEnabled = true;
		}
		finally { busy = false; if (closeWhenDone) Close(); }
	}

	void Close_Click(object sender, RoutedEventArgs e) => Close();
}
