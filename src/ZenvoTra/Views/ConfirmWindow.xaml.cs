using System.Windows;

namespace ZenvoTra.Views;

/// <summary>
/// One question with two answers.
/// </summary>
public partial class ConfirmWindow : Window
{
    private ConfirmWindow()
    {
        InitializeComponent();
    }

    /// <summary>Asks and returns whether the user confirmed.</summary>
    public static bool Ask(Window owner, string title, string message, string confirmText)
    {
        var dialog = Create(title, message, confirmText);
        dialog.Owner = owner;
        return dialog.ShowDialog() == true;
    }

    /// <summary>Builds the window without showing it.</summary>
    internal static ConfirmWindow Create(string title, string message, string confirmText)
    {
        var dialog = new ConfirmWindow { Title = title, Message = { Text = message } };
        dialog.ConfirmButton.Content = confirmText;
        return dialog;
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }
}
