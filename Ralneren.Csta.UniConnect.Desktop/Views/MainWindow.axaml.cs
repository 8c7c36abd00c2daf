/*
 * Code-behind for the main window, whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace Ralneren.Csta.UniConnect.Desktop.Views {
    public partial class MainWindow : Window {
        public MainWindow() {
            InitializeComponent();
        }
    }
}
