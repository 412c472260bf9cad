/*
 * Shows the patron account state and drives sign-in, refresh and sign-out through PatreonAccount,
 * redrawing the window through Show after each step. Show builds the buttons and status text from
 * three inputs: the status object (null means signed out), the waiting flag and the error field.
 * Each handler clears error first, so a sign-in failure message lasts only until the next action.
 * signIn holds a cancellation source only while a sign-in is awaited. The cancel button and
 * OnClosing cancel through it, and the sign-in's finally block disposes and clears it.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using ZenvoTra.Services;
using FmKits.Localizacao;

namespace ZenvoTra.Views;

/// <summary>
/// The patron account: sign in with Patreon and confirm support.
/// </summary>
public partial class AccountWindow : Window
{
    /// <summary>
    /// Reads the checkbox live, so it returns the user's edits rather than the constructor's value.
    /// </summary>
    public bool IsSupporter => Supporter.IsChecked == true;

    /// <summary>Set once the user has signed in, refreshed or signed out.</summary>
    public bool AccountChanged { get; private set; }

    /// <summary>
    /// Non-null only from the start of SignIn_Click to its finally block; the null checks elsewhere
    /// make cancelling a no-op otherwise.
    /// </summary>
    private CancellationTokenSource? signIn;
    /// <summary>
    /// Set only by a failed sign-in. While set, Show puts it in place of the normal status line and
    /// colors it with the accent brush.
    /// </summary>
    private string? error;

    public AccountWindow(bool supporter, bool canSimulate = false)
    {
        InitializeComponent();
        Supporter.IsChecked = supporter;

        if (canSimulate)
        {
            PreviewPanel.Visibility = Visibility.Visible;
            ApplyButton.Visibility = Visibility.Visible;
        }

        // The first draw uses whatever status PatreonAccount already holds; null gives the
        // signed-out view.
        Show(PatreonAccount.Status);
    }

    private void Show(PatreonStatus? status, bool waiting = false)
    {
        var ok = (Brush)FindResource("CorPatreon");
        var green = new SolidColorBrush(Color.FromRgb(61, 220, 132));

        Waiting.Visibility = waiting ? Visibility.Visible : Visibility.Collapsed;
        CancelSignInButton.Visibility = waiting ? Visibility.Visible : Visibility.Collapsed;
        // Example: waiting=true shows only Cancel and the spinner; a status with Eligible false
        // shows Sign Out, Check and Join.
        SignInButton.Visibility = !waiting && status == null ? Visibility.Visible : Visibility.Collapsed;
        SignOutButton.Visibility = CheckButton.Visibility = !waiting && status != null ? Visibility.Visible : Visibility.Collapsed;
        JoinButton.Visibility = waiting || status?.Eligible == true ? Visibility.Collapsed : Visibility.Visible;

        if (waiting)
        {
            StatusGlyph.Text = "\uE895";
            StatusGlyph.Foreground = ok;
            StatusTitle.Text = Loc.T("account.waitingTitle");
            StatusText.Text = Loc.T("account.waiting");
        }
        else if (status == null)
        {
            StatusGlyph.Text = "\uE77B";
            StatusGlyph.Foreground = (Brush)FindResource("AppTextSecondary");
            StatusTitle.Text = Loc.T("account.none");
            StatusText.Text = error ?? Loc.T("account.signInHint");
        }
        else
        {
            StatusGlyph.Text = status.Eligible ? "\uE73E" : "\uE7BA";
            StatusGlyph.Foreground = status.Eligible ? green : ok;
            // An empty name falls back to the generic signed-in title.
            StatusTitle.Text = status.Name.Length > 0 ? Loc.T("account.signedInAs", status.Name) : Loc.T("account.signedIn");
            StatusText.Text = error ?? Loc.T(status.Eligible ? "account.eligible" : "account.notEligible");
        }

        StatusText.Foreground = error != null ? ok : (Brush)FindResource("Muted");
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        error = null;
        // Created before Show reveals the Cancel button, so that button always has a source to
        // cancel.
        signIn = new CancellationTokenSource();
        Show(null, waiting: true);

        try
        {
            // The callback opens the sign-in URL with the shell's default handler.
            var status = await PatreonAccount.SignInAsync(url => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }), signIn.Token);
            AccountChanged = true;
            Show(status);
            Activate();
        }
        catch (OperationCanceledException)
        {
            // Cancelling from the button or from closing the window counts as no error, so the
            // signed-out view shows the plain hint.
            Show(null);
        }
        catch (PatreonException ex)
        {
            // Unknown codes fall through to the generic failure message.
            error = Loc.T(ex.Code switch
            {
                "cancelled" => "account.errCancelled",
                "timeout" => "account.errTimeout",
                "unavailable" or "patreon-unavailable" => "account.errUnavailable",
                _ => "account.errFailed",
            });
            Show(null);
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException)
        {
            AppLog.Write("patreon/signin", ex);
            error = Loc.T("account.errFailed");
            Show(null);
        }
        finally
        {
            signIn?.Dispose();
            signIn = null;
        }
    }

    private void CancelSignIn_Click(object sender, RoutedEventArgs e) => signIn?.Cancel();

    private async void Check_Click(object sender, RoutedEventArgs e)
    {
        error = null;
        // Disabling the button during the await stops a second refresh from starting.
        CheckButton.IsEnabled = false;
        var status = await PatreonAccount.RefreshAsync();
        AccountChanged = true;
        CheckButton.IsEnabled = true;
        Show(status);
    }

    private async void SignOut_Click(object sender, RoutedEventArgs e)
    {
        error = null;
        SignOutButton.IsEnabled = false;
        await PatreonAccount.SignOutAsync();
        AccountChanged = true;
        SignOutButton.IsEnabled = true;
        Show(null);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Do not leave a sign-in running behind the window.
        signIn?.Cancel();
        base.OnClosing(e);
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        // Used only in simulation mode. WPF accepts DialogResult only for a window opened with
        // ShowDialog, and setting it closes the window.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Patreon_Click(object sender, RoutedEventArgs e)
    {
        Process.Start(new ProcessStartInfo("https://www.patreon.com/cw/ExampleCreator") { UseShellExecute = true });
    }
}
