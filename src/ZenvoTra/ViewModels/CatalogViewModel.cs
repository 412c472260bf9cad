using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using ZenvoTra.Infrastructure;
using ZenvoTra.Models;
using ZenvoTra.Services;

namespace ZenvoTra.ViewModels;

/// <summary>
/// The catalog: every stadium, what each one is for a given person, and the
/// filtered, sorted, grouped view the interface draws.
/// </summary>
public sealed class CatalogViewModel : ObservableObject
{
    public const string AllCountries = "All countries";
    private const string SamplesNotice = "Preview catalog · sizes, membership and installation states are examples.";

    private bool supporter;
    private bool bulk;
    private PatreonStatus? account;
    private int columns = 3;
    private string query = "";
    private string section = "Discover";
    private string country = AllCountries;
    /// <summary>
    /// Read once, when the object is built, as is the Stadiums initializer. Changing UseSamples
    /// afterwards does not refill or relabel an existing catalog.
    /// </summary>
    private string notice = UseSamples ? SamplesNotice : "";
    private string sortBy = "Name";
    private string viewMode = "Gallery";
    private int visibleCount;
    private bool loading;
    private string loadError = "";
    private string needle = "";

    private static List<Stadium> Samples() =>
    [
        new() { Id = "heriberto_hulse", Name = "Heriberto Hülse", City = "Criciúma", Club = "Criciúma", Size = "412 MB", State = "Available" },
        new() { Id = "ressacada", Name = "Ressacada", City = "Florianópolis", Club = "Avaí", Size = "305.7 MB", State = "Update available" },
        new() { Id = "arruda", Name = "Arruda", City = "Recife", Club = "Santa Cruz", Size = "268 MB", State = "Available" },
        new() { Id = "brinco_de_ouro", Name = "Brinco de Ouro", City = "Campinas", Club = "Guarani", Size = "189 MB", State = "Installed" },
        new() { Id = "mrv_arena", Name = "Arena MRV", City = "Belo Horizonte", Club = "Atlético Mineiro", Size = "341 MB", State = "Available" },
    ];

    /// <summary>
    /// Whether to show the built-in catalog instead of an empty one.
    /// Off in the shipped app: nothing appears until whatever we actually
    /// offer is configured, because a list padded with guesses would be
    /// worse than one that simply says what is missing.
    /// </summary>
    public static bool UseSamples { get; set; }

    /// <summary>Whether a real catalog came back, rather than this having fallen back to samples.</summary>
    public bool UsesCatalog { get; private set; }

    public CatalogViewModel()
    {
        // Filtered must exist before ApplySort and Refresh, which both work through it.
        Filtered = CollectionViewSource.GetDefaultView(Stadiums);
        Filtered.Filter = Filter;
        ApplySort();
        RebuildCountries();
        // Samples put in by the Stadiums initializer need the same handler that RestoreSamples and
        // ApplyCatalog attach.
        foreach (var stadium in Stadiums) Hook(stadium);
        Refresh();
    }

    /// <summary>
    /// Gets rid of whatever is shown — the samples included — to say the catalog
    /// could not be had. Leaving the samples in place from a failed attempt is
    /// how a working-looking app can quietly show information that does not exist.
    /// </summary>
    public void ClearCatalog()
    {
        UsesCatalog = false;
        Stadiums.Clear();
        RebuildCountries();
        Changed(nameof(Spotlight));
        Refresh();
    }

    /// <summary>
    /// Puts the built-in sample entries in, used only when they are asked for.
    /// The app does not fall back to these on its own: an empty screen that
    /// says so is more useful than one quietly full of made-up stadiums.
    /// </summary>
    public void RestoreSamples()
    {
        UsesCatalog = false;
        // While bulk is set, the per-stadium handlers return at once, so loading the list does not
        // trigger one Refresh per stadium. The finally block clears the flag even on a throw, or
        // later changes would never reach the lists.
        bulk = true;
        try
        {
            Stadiums.Clear();
            foreach (var stadium in Samples())
            {
                Hook(stadium);
                stadium.IsSupporter = supporter;
                Stadiums.Add(stadium);
            }
        }
        finally
        {
            bulk = false;
        }

        RebuildCountries();
        Notice = SamplesNotice;
        Changed(nameof(Spotlight));
        Refresh();
    }

    /// <summary>
    /// The filtered, sorted view of Stadiums bound to the list.
    /// </summary>
    public ICollectionView Filtered { get; }

    /// <summary>How many cards sit in a row in the gallery view: 2, 3 or 4.</summary>
    public int Columns
    {
        get => columns;
        set
        {
            // Only the gallery arranges anything by this; in the list there is
            // no point rebuilding for a number that will never be used.
            if (Set(ref columns, value) && IsGallery) RebuildFeed();
        }
    }

    /// <summary>
    /// Country group headers show when no single country is picked and more
    /// than one country is on screen.
    /// </summary>
    public bool ShowGroupHeaders { get; private set; }

    public ObservableCollection<Stadium> Stadiums { get; } =
        new(UseSamples ? Samples() : []);

    public ObservableCollection<CountryOption> Countries { get; } = [];

    /// <summary>
    /// What the list is actually made of: rows in gallery mode, individual
    /// stadiums in list mode, chosen by ViewMode.
    /// </summary>
    public IReadOnlyList<object> Feed { get; private set; } = [];

    private void Hook(Stadium stadium) => stadium.PropertyChanged += (_, e) =>
    {
        // Only IsFavorite and State changes are acted on below; any other property change is
        // ignored.
        if (bulk) return;
        if (e.PropertyName == nameof(Stadium.IsFavorite))
        {
            // Only the favourites list changes when a heart is toggled — and
            // then the card being looked at is about to disappear, so everything
            // gets rebuilt rather than one item being removed out from under a
            // list that is being drawn. Anywhere else it is just the count.
            if (Section == "Favorites") Refresh();
            else Changed(nameof(FavoriteCount));
            return;
        }

        if (e.PropertyName != nameof(Stadium.State)) return;

        // Most rows do not depend on the install state at all, so only the lists
        // that are about it are rebuilt.
        if (Section is "Installed" or "Updates" || SortBy == "Status")
        {
            Refresh();
            return;
        }

        // Both counts live in the top bar and are linked to buttons, so they
        // have to stay current even on the Discover list.
        Changed(nameof(InstalledCount));
        Changed(nameof(UpdateCount));
    };

    private Stadium? hidden;

    private void RebuildCountries()
    {
        Countries.Clear();
        Countries.Add(new CountryOption(this, AllCountries, null, isAll: true));
        // The "All countries" entry always comes first, followed by each distinct country once, in
        // sorted order.
        foreach (var name in Stadiums.Select(x => x.Country).Distinct().OrderBy(x => x))
            Countries.Add(new CountryOption(this, name, CountryInfo.Flag(name)));

        // Whatever was being looked at before can have disappeared with the
        // catalog that was there, and a filter with no matches reads as broken.
        if (country != AllCountries && !Countries.Any(c => c.Name == country)) country = AllCountries;
        // The selected country may have just been reset, so every option re-reports IsSelected.
        foreach (var option in Countries) option.SelectionChanged();
    }

    public void ApplyCatalog(CatalogResult catalog, string gamePath) =>
        ApplyCatalog(catalog, DiskState.Read(gamePath, catalog.Entries.Select(e => e.Id)));

    /// <summary>Fills this with the catalog the addon published, replacing what was shown.</summary>
    public void ApplyCatalog(CatalogResult catalog, DiskState disk)
    {
        UsesCatalog = true;
        PluginSource.Current = catalog.Plugin;
        bulk = true;
        try
        {
            // Favourites carry over by Id. A stadium the new catalog no longer lists loses its
            // heart.
            var favorites = Stadiums.Where(s => s.IsFavorite).Select(s => s.Id).ToHashSet();
            Stadiums.Clear();
            foreach (var entry in catalog.Entries)
            {
                var stadium = Stadium.FromCatalog(entry);
                Hook(stadium);
                stadium.IsSupporter = supporter;
                stadium.IsFavorite = favorites.Contains(stadium.Id);
                // The disk's word for whether this one is installed, rather than what
                // FromCatalog guessed off "Available"/"Installed" — by far the most
                // common case, and the one that left nothing installed at all.
                stadium.State = disk.StateOf(stadium.Id, stadium.PackageVersion);
                Stadiums.Add(stadium);
            }
        }
        finally
        {
            bulk = false;
        }

        RebuildCountries();
        foreach (var warning in catalog.Warnings)
            // A malformed entry is invisible otherwise, which makes a server-side typo
            // look like the app simply omitting a stadium.
            AppLog.Write("catalog/entry", new Exception(warning));
        // A signed catalog shows no notice. Otherwise the notice gives the entry count, plus the
        // skipped count and the first warning when any were skipped.
        Notice = catalog.Signed
            ? ""
            : FmKits.Localizacao.Loc.TN("notice.local", catalog.Entries.Count)
              + (catalog.Warnings.Count > 0 ? " " + FmKits.Localizacao.Loc.TN("notice.skipped", catalog.Warnings.Count, catalog.Warnings[0]) : "");
        Changed(nameof(Spotlight));
        Refresh();
    }

    /// <summary>
    /// Whether the person is a supporter; passed on to every stadium.
    /// </summary>
    public bool IsSupporter
    {
        get => supporter;
        set
        {
            // Assigning the same value again does nothing, including no Refresh.
            if (!Set(ref supporter, value)) return;
            bulk = true;
            try { foreach (var stadium in Stadiums) stadium.IsSupporter = value; }
            finally { bulk = false; }
            Refresh();
            Changed(nameof(IsNotSupporter));
        }
    }

    public void SetAccount(PatreonStatus? status)
    {
        account = status;
        Changed(nameof(AccountSignedIn));
        Changed(nameof(AccountSignedOut));
        Changed(nameof(AccountMember));
        Changed(nameof(AccountName));
        Changed(nameof(AccountInitial));
        Changed(nameof(AccountStatus));
        Changed(nameof(AccountStatusBrush));
        Changed(nameof(AccountAvatarBrush));
        Changed(nameof(AccountLabel));
    }

    public bool AccountSignedIn => account is not null;
    public bool AccountSignedOut => account is null;
    public bool AccountMember => account?.Eligible == true;
    public string AccountName => account is { Name.Length: > 0 } ? account.Name : FmKits.Localizacao.Loc.T("account.signedIn");

    // A coloured circle with the first letter where a portrait would go — not all
    // accounts have a photo even with an email to look it up by, and a bare avatar
    // outline reads as broken rather than as deliberately not showing one.
    public string AccountInitial
    {
        get
        {
            var name = AccountName.Trim();
            // A name of only spaces passes the Length check in AccountName, trims to empty, and
            // gets "?".
            return name.Length == 0 ? "?" : name[..1].ToUpper(FmKits.Localizacao.Loc.Cultura);
        }
    }
    public string AccountStatus => FmKits.Localizacao.Loc.T(AccountMember ? "account.statusMember" : "account.statusFree");

    // Only a Patreon patron gets a coloured badge; everyone else's is plain grey.
    public Brush AccountStatusBrush => AccountMember ? Coral : Gray;
    public Brush AccountAvatarBrush => AccountMember ? Coral : DarkGray;

    private static readonly Brush Coral = Frozen(249, 104, 84);
    private static readonly Brush Gray = Frozen(167, 166, 158);
    private static readonly Brush DarkGray = Frozen(58, 58, 58);

    private static Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    public string AccountLabel => account is null
        ? FmKits.Localizacao.Loc.T("account.none")
        : $"{AccountName} · {AccountStatus}";
    public bool IsNotSupporter => !IsSupporter;

    /// <summary>Name, Club or Status — what the segmented control on the toolbar offers.</summary>
    public string SortBy
    {
        get => sortBy;
        set
        {
            if (!Set(ref sortBy, value)) return;
            ApplySort();
            Refresh();
        }
    }

    // Toggling the features list instead of the gallery with two switches that
    // could both be on (or both off) kept ending up in the wrong state.
    public string ViewMode
    {
        get => viewMode;
        set
        {
            if (!Set(ref viewMode, value)) return;
            Changed(nameof(IsGallery));
            Changed(nameof(IsList));
            RebuildFeed();
        }
    }

    /// <summary>
    /// Assigning false is ignored; only true switches the mode, so the two bindings act like radio
    /// buttons.
    /// </summary>
    public bool IsGallery { get => ViewMode == "Gallery"; set { if (value) ViewMode = "Gallery"; } }
    public bool IsList { get => ViewMode == "List"; set { if (value) ViewMode = "List"; } }

    /// <summary>
    /// The stadium in the featured block: the one the catalog flags, falling
    /// back to Heriberto. Null once the catalog has no such entries, in which
    /// case the block simply is not shown — hardcoded assets the catalog no
    /// longer names are not something this app should keep pushing.
    /// </summary>
    public Stadium? Spotlight => Stadiums.FirstOrDefault(s => s.IsFeatured)
        ?? (UsesCatalog ? null : Stadiums.FirstOrDefault(s => s.Id == "heriberto_hulse") ?? Stadiums.FirstOrDefault());

    /// <summary>
    /// The featured block only makes sense in the plain "everything, by
    /// country" view: hidden while searching, filtering, or on any of the
    /// other lists, so it reads as a standing pick rather than a duplicate
    /// of the first row.
    /// </summary>
    public bool ShowSpotlight => Spotlight is not null && Section == "Discover"
        && Country == AllCountries && !Searching;

    public string Query
    {
        get => query;
        set { if (Set(ref query, value)) Refresh(); }
    }

    public string Country
    {
        get => country;
        set
        {
            if (!Set(ref country, value)) return;
            foreach (var option in Countries) option.SelectionChanged();
            Refresh();
        }
    }

    public string Section
    {
        get => section;
        set { if (Set(ref section, value)) Refresh(); }
    }

    public string Heading => Section switch
    {
        "Installed" => FmKits.Localizacao.Loc.T("nav.installed"),
        "Updates" => FmKits.Localizacao.Loc.T("nav.updates"),
        "Favorites" => FmKits.Localizacao.Loc.T("nav.favorites"),
        _ => Searching ? FmKits.Localizacao.Loc.T("head.results")
             : Country == AllCountries ? FmKits.Localizacao.Loc.T("nav.discover")
             : CountryInfo.Name(Country),
    };

    public string Subtitle => FmKits.Localizacao.Loc.T(Section switch
    {
        "Installed" => "sub.installed",
        "Updates" => "sub.updates",
        "Favorites" => "sub.favorites",
        _ => "sub.discover",
    });

    /// <summary>Status line about the catalog shown in the toolbar; empty when there is nothing to say.</summary>
    public string Notice
    {
        get => notice;
        set { if (Set(ref notice, value)) Changed(nameof(HasNotice)); }
    }

    public bool HasNotice => Notice.Length > 0;
    public int InstalledCount => Stadiums.Count(s => s.IsInstalled);
    public int UpdateCount => Stadiums.Count(s => s.HasUpdate);
    public int FavoriteCount => Stadiums.Count(s => s.IsFavorite);
    public int TotalCount => Stadiums.Count;

    /// <summary>The flag of the country the heading is about, shown only when the heading is a country.</summary>
    public string? HeadingFlag => Section == "Discover" && Country != AllCountries && !Searching
        ? CountryInfo.Flag(Country)
        : null;

    public bool HasHeadingFlag => HeadingFlag != null;

    public int FreeCount => Stadiums.Count(s => s.IsFree);

    public string ResultLabel => FmKits.Localizacao.Loc.TN("count.stadiums", visibleCount);

    public bool IsEmpty => visibleCount == 0 && !ShowSpotlight;

    /// <summary>
    /// A query of only spaces is not a search.
    /// </summary>
    private bool Searching => Query.Trim().Length > 0;
    public bool IsLoading { get => loading; set { if (Set(ref loading, value)) Refresh(); } }

    /// <summary>Why the catalog could not be had at all, which is a different problem
    /// from having one with nothing in it, and deserves saying so.</summary>
    public string LoadError { get => loadError; set { if (Set(ref loadError, value)) Refresh(); } }

    private bool NoCatalog => !UsesCatalog && Stadiums.Count == 0;
    public bool HasCatalog => !NoCatalog;

    public string EmptyTitle => NoCatalog ? FmKits.Localizacao.Loc.T(IsLoading ? "empty.loading" : "empty.failed")
        : Searching ? FmKits.Localizacao.Loc.T("empty.search", Query.Trim())
        : Section switch
        {
            "Installed" => FmKits.Localizacao.Loc.T("empty.installed"),
            "Updates" => FmKits.Localizacao.Loc.T("empty.updates"),
            "Favorites" => FmKits.Localizacao.Loc.T("empty.favorites"),
            _ => FmKits.Localizacao.Loc.T("empty.none"),
        };

    public string EmptyHint => NoCatalog
        ? IsLoading ? "" : LoadError.Length > 0 ? LoadError : FmKits.Localizacao.Loc.T("empty.failedHint")
        : Searching ? FmKits.Localizacao.Loc.T("empty.searchHint")
        : Section switch
        {
            "Installed" => FmKits.Localizacao.Loc.T("empty.installedHint"),
            "Updates" => FmKits.Localizacao.Loc.T("empty.updatesHint"),
            "Favorites" => FmKits.Localizacao.Loc.T("empty.favoritesHint"),
            _ => FmKits.Localizacao.Loc.T("empty.noneHint"),
        };

    public string EmptyActionKind => NoCatalog ? (IsLoading ? "" : "Retry")
        : Searching ? "Clear"
        : Section == "Installed" ? "Browse"
        : "";

    public string EmptyAction => EmptyActionKind switch
    {
        "Retry" => FmKits.Localizacao.Loc.T("empty.tryAgain"),
        "Clear" => FmKits.Localizacao.Loc.T("empty.clear"),
        "Browse" => FmKits.Localizacao.Loc.T("empty.browse"),
        _ => "",
    };
    public bool HasEmptyAction => EmptyActionKind.Length > 0;

    private bool Filter(object item)
    {
        var stadium = (Stadium)item;
        // hidden is left out, so the stadium shown in the spotlight never appears twice.
        return stadium != hidden && Matches(stadium) && (Country == AllCountries || stadium.Country == Country);
    }

    private bool Matches(Stadium s)
    {
        if (Section == "Installed" && !s.IsInstalled) return false;
        if (Section == "Updates" && !s.HasUpdate) return false;
        if (Section == "Favorites" && !s.IsFavorite) return false;
        if (needle.Length == 0) return true;
        // IgnoreNonSpace makes accents optional: "criciuma" finds "Criciúma".
        return CultureInfo.InvariantCulture.CompareInfo.IndexOf(
            $"{s.Name} {s.City} {s.Club} {s.Country} {s.CountryName}",
            needle, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0;
    }

    /// <summary>
    /// Counts use Matches, which ignores the country filter and the spotlight. Each country's
    /// number is what the current section and search would give across that country; "All" gets the
    /// total.
    /// </summary>
    private void UpdateCountries(List<Stadium> visible)
    {
        var counts = new Dictionary<string, int>();
        var total = 0;
        foreach (var stadium in Stadiums)
        {
            if (!Matches(stadium)) continue;
            total++;
            counts[stadium.Country] = counts.GetValueOrDefault(stadium.Country) + 1;
        }

        foreach (var option in Countries)
            option.Count = option.IsAll ? total : counts.GetValueOrDefault(option.Name);

        // Skip(1).Any() is true only when at least two different countries are visible.
        ShowGroupHeaders = Country == AllCountries && visible.Select(s => s.Country).Distinct().Skip(1).Any();
        Changed(nameof(ShowGroupHeaders));
    }

    private void ApplySort()
    {
        // Disposing the deferral refreshes once, instead of once per sort description change.
        using var _ = Filtered.DeferRefresh();
        Filtered.SortDescriptions.Clear();
        // Country goes first so that each country's stadiums form one contiguous run, which
        // RebuildFeed relies on.
        Filtered.SortDescriptions.Add(new SortDescription(nameof(Stadium.Country), ListSortDirection.Ascending));
        Filtered.SortDescriptions.Add(new SortDescription(SortBy switch
        {
            "Club" => nameof(Stadium.Club),
            "Status" => nameof(Stadium.StatusRank),
            _ => nameof(Stadium.Name),
        }, ListSortDirection.Ascending));
        // For Club or Status, Name breaks ties; for Name, a second Name key would add nothing.
        if (SortBy != "Name") Filtered.SortDescriptions.Add(new SortDescription(nameof(Stadium.Name), ListSortDirection.Ascending));
    }

    /// <summary>Updates install state on the entries already loaded; nothing reloads.</summary>
    public void ApplyLocal(string gamePath, IReadOnlyDictionary<string, LocalPackage> packages) =>
        ApplyLocal(DiskState.Read(gamePath, packages.Keys), packages);

    /// <summary>Updates install state from one listing of the game folder instead of one test per stadium.</summary>
    public void ApplyLocal(DiskState disk, IReadOnlyDictionary<string, LocalPackage> packages)
    {
        bulk = true;
        try
        {
            foreach (var stadium in Stadiums)
            {
                // Stadiums with no local package keep the state they had.
                if (!packages.TryGetValue(stadium.Id, out var package)) continue;
                stadium.AttachPackage(package.Path, package.Info.Version, LocalPackages.FormatSize(package.Length));
                stadium.State = disk.StateOf(stadium.Id, package.Info.Version);
            }
        }
        finally
        {
            bulk = false;
        }

        Refresh();
    }

    public void Refresh()
    {
        // When the stretched featured card is on screen it is drawn on top and
        // owns the interactions, so the same stadium must not be in the list
        // too — two copies of one entry side by side was confusing, and turned
        // the card beneath it into a button that did nothing obvious.
        hidden = ShowSpotlight ? Spotlight : null;
        needle = Query.Trim();

        Filtered.Refresh();
        var visible = Filtered.Cast<Stadium>().ToList();
        visibleCount = visible.Count;
        // UpdateCountries sets ShowGroupHeaders, which RebuildFeed reads next, so this order
        // matters.
        UpdateCountries(visible);
        RebuildFeed(visible);

        foreach (var property in new[] {
            nameof(ShowSpotlight), nameof(ResultLabel), nameof(IsEmpty), nameof(HasCatalog), nameof(EmptyTitle),
            nameof(EmptyHint), nameof(EmptyAction), nameof(EmptyActionKind), nameof(HasEmptyAction),
            nameof(InstalledCount), nameof(UpdateCount), nameof(FavoriteCount), nameof(TotalCount), nameof(FreeCount),
            nameof(HeadingFlag), nameof(HasHeadingFlag),
            nameof(Spotlight), nameof(Heading), nameof(Subtitle),
        }) Changed(property);
    }

    /// <summary>
    /// Re-reads the current view without refiltering, for changes that only alter the layout
    /// (Columns, ViewMode).
    /// </summary>
    private void RebuildFeed() => RebuildFeed([.. Filtered.Cast<Stadium>()]);

    private void RebuildFeed(List<Stadium> visible)
    {
        var feed = new List<object>();

        // hidden is non-null only while the spotlight shows, so the stats, spotlight and heading
        // appear only then.
        if (hidden is not null)
        {
            feed.Add(new StatsItem());
            feed.Add(new SpotlightItem(hidden));
            if (visible.Count > 0) feed.Add(new HeadingItem(visible.Count));
        }

        for (var i = 0; i < visible.Count; i += 1)
        {
            // Countries arrive grouped by the Filtered sort, so a run of equal
            // countries is all one group.
            var end = i;
            while (end < visible.Count && visible[end].Country == visible[i].Country) end += 1;

            if (ShowGroupHeaders)
                feed.Add(new CountryHeaderItem(visible[i].CountryName, visible[i].Flag, end - i));

            if (IsGallery)
            {
                // Rows of at most Columns cards. For example, 7 stadiums at 3 columns give rows of
                // 3, 3 and 1, and each row is told Columns so a short row keeps the same card
                // width.
                for (var row = i; row < end; row += Columns)
                    feed.Add(new CardRowItem(visible.GetRange(row, Math.Min(Columns, end - row)), Columns));
            }
            else
            {
                for (var row = i; row < end; row += 1) feed.Add(visible[row]);
            }

            // The loop's increment then lands on the first stadium of the next country.
            i = end - 1;
        }

        Feed = feed;
        Changed(nameof(Feed));
    }

    /// <summary>
    /// Rebuilds the country chooser's entries and the stadiums' own translated
    /// fields without a network round trip, for when the language changes with
    /// the catalog possibly not even loaded yet.
    /// </summary>
    public void LanguageChanged()
    {
        foreach (var stadium in Stadiums) stadium.LanguageChanged();
        foreach (var country in Countries) country.LanguageChanged();
        // The account texts are localized too, so they are raised again.
        SetAccount(account);
        Refresh();
    }
}

/// <summary>
/// The country chooser: one entry per country, carrying its own count, its
/// flag and whether it is the one being shown. "All countries" exists among
/// them with a count of the whole list rather than any single country's.
/// </summary>
public sealed class CountryOption(CatalogViewModel catalog, string name, string? flag, bool isAll = false) : ObservableObject
{
    private int count;

    public bool IsAll { get; } = isAll;
    public string Name { get; } = name;
    public string DisplayName => IsAll ? FmKits.Localizacao.Loc.T("filter.all") : CountryInfo.Name(Name);
    public string? Flag { get; } = flag;

    /// <summary>False for "All countries", which simply has no country flag of its own.</summary>
    public bool HasFlag => !IsAll && Flag is not null;

    public bool NoFlag => IsAll;
    public int Count { get => count; set => Set(ref count, value); }
    /// <summary>
    /// Assigning false is ignored; a country is deselected only by picking another.
    /// </summary>
    public bool IsSelected { get => catalog.Country == Name; set { if (value) catalog.Country = Name; } }

    public void SelectionChanged() => Changed(nameof(IsSelected));

    public void LanguageChanged() => Changed(nameof(DisplayName));
}
