/*
 * Represents one selectable popup integration with a fixed key, display text and custom flag, plus
 * a logo bitmap that can be set after construction.
 */
using Avalonia.Media.Imaging;

namespace Ralneren.Csta.UniConnect.Desktop.ViewModels
{
    public sealed class IntegrationItem : ViewModelBase
    {
        private Bitmap? _logo;

        public IntegrationItem(string key, string display, bool isCustom)
        {
            Key = key;
            Display = display;
            IsCustom = isCustom;
        }

        public string Key { get; }
        public string Display { get; }
        public bool IsCustom { get; }

        public Bitmap? Logo
        {
            get => _logo;
            set
            {
                // ShowText depends on the logo, so it is re-announced whenever SetField reports
                // that a new logo was stored.
                if (SetField(ref _logo, value))
                    OnPropertyChanged(nameof(ShowText));
            }
        }

        // Hide the text fallback once the logo is loaded
        public bool ShowText => IsCustom || _logo == null;
    }
}
