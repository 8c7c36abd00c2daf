/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace Ralneren.Csta.UniConnect.Desktop.Views
{
    public partial class Click2DialView : UserControl
    {
        public Click2DialView()
        {
            InitializeComponent();
        }
    }
}
