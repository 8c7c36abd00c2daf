using Avalonia.Controls;

namespace Ralneren.Csta.UniConnect.Desktop.Views;

/// <summary>
/// Startup window shown while the user signs in; AppShell swaps it for the main window.
/// </summary>
public partial class PreLoginWindow : Window
{
    public PreLoginWindow()
    {
        InitializeComponent();
    }
}
