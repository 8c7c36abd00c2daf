/*
 * Avalonia user control whose content comes from its paired markup file.
 */
using Avalonia.Controls;

namespace Ralneren.Csta.UniConnect.Desktop.Views;

public partial class PopupSettingsView : UserControl
{
    public PopupSettingsView()
    {
        // Loads the markup content; controls from the markup exist only after this call.
        InitializeComponent();
    }
}
