/*
 * Creates the environment settings control, loading its layout and bindings from the paired
 * markup.
 */
using Avalonia.Controls;

namespace Ralneren.Csta.UniConnect.Desktop.Views;

public partial class EnvironmentSettingsView : UserControl
{
    public EnvironmentSettingsView()
    {
        InitializeComponent();
    }
}
