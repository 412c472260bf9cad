/*
 * Edits the preferences for the game folder, the catalog cache and usage events. Typing a path
 * restarts a 250 ms timer, and its tick validates the folder off the UI thread. A ticket makes
 * sure only the latest check updates the status line. The cache size is measured when the window
 * loads and again after clearing. PackagesFolder and CatalogUrl are passed through from the
 * settings unchanged, while GamePath and SendUsageEvents are read live from the controls.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ZenvoTra.Services;
using Microsoft.Win32;

namespace ZenvoTra.Views;

/// <summary>
/// Janela de preferências: a pasta do jogo, a cache do catálogo e o envio de eventos de uso.
/// </summary>
public partial class SettingsWindow : Window
{
    private readonly DispatcherTimer pathTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Incremented at the start of each check, so results from overlapping checks can be discarded.
    /// </summary>
    private int pathCheck; // bilhete para validações que se cruzam enquanto se escreve

    public string GamePath => PathInput.Text.Trim();
    public string PackagesFolder { get; }
    public string CatalogUrl { get; }
    public bool SendUsageEvents => UsageEvents.IsChecked == true;

    public SettingsWindow(AppSettings settings)
    {
        InitializeComponent();

        // The tick stops the timer first, so each burst of typing triggers a single validation.
        pathTimer.Tick += async (_, _) => { pathTimer.Stop(); await CheckPathAsync(); };
        PathInput.Text = settings.GamePath;
        PackagesFolder = settings.PackagesFolder;
        CatalogUrl = settings.CatalogUrl;
        UsageEvents.IsChecked = settings.SendUsageEvents;
        CachePath.Text = RemoteCatalog.CacheDir;
        // An empty path shows the folder prompt right away instead of the OK status.
        if (GamePath.Length == 0)
            ShowPathStatus(FmKits.Localizacao.Loc.T("settings.chooseFolder"));
        Loaded += async (_, _) => await ShowCacheSizeAsync();
        Closed += (_, _) => pathTimer.Stop();
    }

    private void Path_Changed(object sender, TextChangedEventArgs e)
    {
        // Espera um quarto de segundo: ninguém quer um aviso por causa de meio caminho.
        pathTimer.Stop();
        pathTimer.Start();
    }

    private async Task CheckPathAsync()
    {
        // Example: check 1 starts, then a keystroke starts check 2 and pathCheck becomes 2. When
        // check 1's validation finishes, its ticket 1 no longer matches, so it leaves the status
        // alone.
        int ticket = ++pathCheck;
        string path = GamePath;
        string? problem = path.Length == 0
            ? FmKits.Localizacao.Loc.T("settings.chooseFolder")
            : await Task.Run(() => GameFolder.Validate(path));
        if (ticket != pathCheck) return; // chegou outra escrita — esta já não conta
        ShowPathStatus(problem);
    }

    private void ShowPathStatus(string? problem)
    {
        PathStatus.Text = problem ?? FmKits.Localizacao.Loc.T("settings.folderOk");
        // A null problem means the folder is valid and uses the GreenDot brush; any message uses
        // Muted.
        PathStatus.Foreground = (System.Windows.Media.Brush)FindResource(problem == null ? "GreenDot" : "Muted");
    }

    private async Task ShowCacheSizeAsync()
    {
        long bytes = await Task.Run(RemoteCatalog.CacheBytes);
        CacheSize.Text = bytes == 0 ? FmKits.Localizacao.Loc.T("settings.cacheEmpty") : LocalPackages.FormatSize(bytes);
        ClearCache.IsEnabled = bytes > 0; // nada a limpar → desligado
    }

    private async void ClearCache_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled while clearing, and ShowCacheSizeAsync re-enables it only if
        // bytes remain.
        ClearCache.IsEnabled = false;
        await Task.Run(RemoteCatalog.ClearCache);
        await ShowCacheSizeAsync();
    }

    private void CopyGame_Click(object sender, RoutedEventArgs e) => Copy(CopyGame, GamePath);
    private void CopyCache_Click(object sender, RoutedEventArgs e) => Copy(CopyCache, RemoteCatalog.CacheDir);

    /// <summary>Copia e confirma no próprio botão — o suficiente sem puxar um diálogo.</summary>
    private static async void Copy(Button button, string text)
    {
        // Empty text is skipped, so an unset game path copies nothing and the label does not
        // change.
        if (text.Length == 0) return;
        try { Clipboard.SetText(text); }
        catch (System.Runtime.InteropServices.ExternalException) { return; } // clipboard ocupado
        button.Content = FmKits.Localizacao.Loc.T("log.copiado");
        await Task.Delay(1400);
        button.Content = FmKits.Localizacao.Loc.T("log.copiar");
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var picker = new OpenFolderDialog
        {
            Title = FmKits.Localizacao.Loc.T("settings.pickGame")
        };
        // The path box changes only when the user confirms the folder picker.
        if (picker.ShowDialog(this) == true)
            PathInput.Text = picker.FolderName;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
