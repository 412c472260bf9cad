/*
 * Hosts the catalog view model as the window's data context and drives it. On load it reads the
 * catalog, merges install states and local packages into it, then shows the account status it
 * already holds and, after a refresh, the new one. Section buttons switch between the catalog
 * panel and the mapping panel. The settings and detail dialogs work on the shared App.Settings,
 * after which the states are read again.
 */
using System.IO;
using System.Windows;
using ZenvoTra.Models;
using ZenvoTra.Services;
using ZenvoTra.ViewModels;
using ZenvoTra.Views;

namespace ZenvoTra;

/// <summary>
/// The launcher's window: the catalog with its sections, the mapping overview,
/// and the way to the account, the settings and each stadium.
/// </summary>
public partial class MainWindow : Window
{
    private readonly CatalogViewModel catalog = new();
    private CatalogResult? loaded;

    private static AppSettings Settings => App.Settings;

    public MainWindow()
    {
        InitializeComponent();
        DataContext = catalog;
        Mapping.EditRequested += OpenDetail;
        Mapping.SettingsRequested += OpenSettings;
        Loaded += async (_, _) =>
        {
            await LoadCatalogAsync();
            ShowAccount(PatreonAccount.Status);
            ShowAccount(await PatreonAccount.RefreshAsync());
        };
    }

    /// <summary>Reads the catalog from the setting catalogUrl; the preview keeps its samples.</summary>
    private async Task LoadCatalogAsync()
    {
        // In preview the samples stay as they are, so nothing is fetched.
        if (App.Preview) return;
        catalog.LoadError = "";
        catalog.IsLoading = true;
        try
        {
            loaded = await RemoteCatalog.LoadAsync(Settings.CatalogUrl);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A failed load empties the catalog and shows the message, but the states are still
            // read below, so local packages still appear.
            AppLog.Write("catalog/load", ex);
            loaded = null;
            catalog.ClearCatalog();
            catalog.LoadError = ex.Message;
        }
        finally
        {
            catalog.IsLoading = false;
        }
        ReadStates();
    }

    /// <summary>The catalog's entries with their install states from the game folder, and the local packages attached.</summary>
    private void ReadStates()
    {
        // With no catalog loaded, only the local packages are applied.
        if (loaded is not null) catalog.ApplyCatalog(loaded, Settings.GamePath);
        catalog.ApplyLocal(Settings.GamePath, LocalPackages.Scan(Settings.PackagesFolder));
    }

    private void ShowAccount(PatreonStatus? status)
    {
        catalog.SetAccount(status);
        // Only an explicit true counts; a null status leaves the person a non-supporter.
        catalog.IsSupporter = status?.Eligible == true;
    }

    /// <summary>
    /// A width of 1200 is under 1400 but not under 1000, giving 3 columns.
    /// </summary>
    private void Window_SizeChanged(object sender, SizeChangedEventArgs e) =>
        catalog.Columns = e.NewSize.Width < 1000 ? 2 : e.NewSize.Width < 1400 ? 3 : 4;

    private async void Section_Click(object sender, RoutedEventArgs e) => await ShowSectionAsync((string)((FrameworkElement)sender).Tag);

    private async Task ShowSectionAsync(string section)
    {
        var mapping = section == "Mapping";
        CatalogPanel.Visibility = mapping ? Visibility.Collapsed : Visibility.Visible;
        Mapping.Visibility = mapping ? Visibility.Visible : Visibility.Collapsed;
        // The mapping panel gets a function rather than a list, so it reads the catalog's stadiums
        // when it needs them.
        if (mapping) await Mapping.ShowAsync(Settings.GamePath, () => catalog.Stadiums.ToList());
        else catalog.Section = section;
    }

    private async void EmptyAction_Click(object sender, RoutedEventArgs e)
    {
        switch (catalog.EmptyActionKind)
        {
            // In preview a retry restores the samples instead of fetching.
            case "Retry" when App.Preview: catalog.RestoreSamples(); break;
            case "Retry": await LoadCatalogAsync(); break;
            case "Clear": catalog.Query = ""; break;
            case "Browse":
                // Checking the Discover button first keeps the navigation in step with the section
                // shown.
                DiscoverNav.IsChecked = true;
                await ShowSectionAsync("Discover");
                break;
        }
    }

    private void Stadium_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).Tag is Stadium stadium) OpenDetail(stadium);
    }

    /// <summary>
    /// The detail window turns a stadium id into its catalog name, falling back to the id itself.
    /// </summary>
    private void OpenDetail(Stadium stadium) =>
        new DetailWindow(stadium, Settings.GamePath, id => catalog.Stadiums.FirstOrDefault(s => s.Id == id)?.Name ?? id) { Owner = this }
            .ShowDialog();

    private void Account_Click(object sender, RoutedEventArgs e)
    {
        var window = new AccountWindow(catalog.IsSupporter, canSimulate: App.Preview) { Owner = this };
        var applied = window.ShowDialog() == true;
        if (window.AccountChanged) ShowAccount(PatreonAccount.Status);
        // Only in preview does the dialog's choice set the supporter flag directly.
        if (applied && App.Preview) catalog.IsSupporter = window.IsSupporter;
    }

    private void Settings_Click(object sender, RoutedEventArgs e) => OpenSettings();

    /// <summary>Stores the game folder and usage events, then reads the stadiums' states again.</summary>
    private async void OpenSettings()
    {
        var window = new SettingsWindow(Settings) { Owner = this };
        if (window.ShowDialog() != true) return;
        Settings.GamePath = window.GamePath;
        Settings.SendUsageEvents = window.SendUsageEvents;
        UsageEvents.Enabled = Settings.SendUsageEvents;
        // A failed save is logged and shown, but the new values stay in memory and the states are
        // still reread.
        try { Settings.Save(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Write("settings/save", ex);
            MessageBox.Show(this, ex.Message, "ZenvoTra", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        if (!App.Preview) ReadStates();
        // An open mapping panel is reloaded so it reflects the new game folder.
        if (Mapping.IsVisible) await Mapping.ShowAsync(Settings.GamePath, () => catalog.Stadiums.ToList());
    }
}
