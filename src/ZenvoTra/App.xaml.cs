using System.Windows;
using ZenvoTra.Services;
using ZenvoTra.ViewModels;

namespace ZenvoTra;

/// <summary>
/// The start: settings loaded and applied, an interrupted install or removal undone,
/// failures written to the app log, then the main window.
/// </summary>
public partial class App : Application
{
    public static AppSettings Settings { get; private set; } = new();

    /// <summary>Started with --preview: the built-in sample catalog and simulated installs.</summary>
    public static bool Preview { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += (_, a) => AppLog.Write("app/unhandled", a.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, a) => AppLog.Write("app/crash", (Exception)a.ExceptionObject);
        TaskScheduler.UnobservedTaskException += (_, a) => AppLog.Write("app/task", a.Exception);

        Settings = AppSettings.Load();
        PatreonAccount.ApiBase = Settings.ApiBase;
        UsageEvents.Enabled = Settings.SendUsageEvents;
        Preview = e.Args.Contains("--preview");
        CatalogViewModel.UseSamples = Preview;

        try { StadiumInstaller.RecoverPending(Settings.GamePath); }
        catch (InstallException ex) { MessageBox.Show(ex.Message, "ZenvoTra", MessageBoxButton.OK, MessageBoxImage.Warning); }

        new MainWindow().Show();
    }
}
