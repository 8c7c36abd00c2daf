/*
 * Presents the popup settings of the shared app state: the integrations to choose from, the
 * selected one, and the popup options. The list is rebuilt from IntegrationOptions in the
 * constructor and again on the UI thread after app state loads or the language changes. Each
 * rebuild starts with the custom entry and loads a logo in the background for every other entry,
 * while a theme change only reloads logos.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using Ralneren.Csta.UniConnect.DomainServices;
using Ralneren.Csta.UniConnect.DomainServices.Configuration;
using Ralneren.Csta.UniConnect.Desktop.Localization;
using Ralneren.Csta.UniConnect.Desktop.Services;

namespace Ralneren.Csta.UniConnect.Desktop.ViewModels
{
    public sealed class PopupSettingsViewModel : ViewModelBase
    {
        /// <summary>
        /// This is the integration key that marks the custom entry; IsCustom compares the stored
        /// integration against it.
        /// </summary>
        private const string CustomKey = "custom";

        private readonly IAppState _appState;
        private readonly IConfigurationManager _configurationManager;
        private readonly ILogger _logger;
        private IntegrationItem _selectedIntegration;

        public ObservableCollection<IntegrationItem> IntegrationItems { get; } = new();

        public PopupSettingsViewModel(
            IAppState appState,
            IConfigurationManager configurationManager,
            ILogger logger)
        {
            _appState = appState;
            _configurationManager = configurationManager;
            _logger = logger;
            // This placeholder keeps the field non-null until RebuildIntegrations picks the real
            // item from the list.
            _selectedIntegration = new IntegrationItem(CustomKey, Localizer.Translate("PopUp_CustomIntegration"), true);
            RebuildIntegrations();

            // Repopulate once the app state has loaded
            _appState.Loaded += (_, _) => Dispatcher.UIThread.Post(RebuildIntegrations);

            // Reload logos when theme changes
            if (Application.Current is { } app)
                app.ActualThemeVariantChanged += (_, _) =>
                    Dispatcher.UIThread.Post(ReloadLogos);

            // Rebuild display labels on language change
            Localizer.LanguageChanged += (_, _) => Dispatcher.UIThread.Post(RebuildIntegrations);
        }

        public IntegrationItem SelectedIntegration
        {
            get => _selectedIntegration;
            set
            {
                // A null value or the already-selected item leaves app state untouched; otherwise
                // the key is saved and IsCustom, which reads that key, is re-announced.
                if (value == null || !SetField(ref _selectedIntegration, value)) return;
                _appState.Integration = value.Key;
                _appState.NotifyStateChanged();
                OnPropertyChanged(nameof(IsCustom));
            }
        }

        public bool IsCustom => _appState.Integration == CustomKey;

        public string PopupOnExternalNumber
        {
            get => _appState.PopupOnExternalNumber;
            set
            {
                if (_appState.PopupOnExternalNumber == value) return;
                _appState.PopupOnExternalNumber = value;
                _appState.NotifyStateChanged();
                OnPropertyChanged();
            }
        }

        public string PopupOnInternalNumber
        {
            get => _appState.PopupOnInternalNumber;
            set
            {
                if (_appState.PopupOnInternalNumber == value) return;
                _appState.PopupOnInternalNumber = value;
                _appState.NotifyStateChanged();
                OnPropertyChanged();
            }
        }

        public string PopupOnHiddenNumber
        {
            get => _appState.PopupOnHiddenNumber;
            set
            {
                if (_appState.PopupOnHiddenNumber == value) return;
                _appState.PopupOnHiddenNumber = value;
                _appState.NotifyStateChanged();
                OnPropertyChanged();
            }
        }

        public bool PopUpOnAnswer
        {
            get => _appState.PopUpOnAnswer;
            set
            {
                if (_appState.PopUpOnAnswer == value) return;
                _appState.PopUpOnAnswer = value;
                _appState.NotifyStateChanged();
                OnPropertyChanged();
            }
        }

        private void RebuildIntegrations()
        {
            // Items are recreated rather than reused, so every rebuild requests its logos again.
            IntegrationItems.Clear();
            IntegrationItems.Add(new IntegrationItem(CustomKey, Localizer.Translate("PopUp_CustomIntegration"), true));

            foreach (var key in _appState.IntegrationOptions)
            {
                // Non-custom entries show their key as text until a loaded logo hides it.
                var item = new IntegrationItem(key, key, false);
                IntegrationItems.Add(item);
                LoadLogo(item);
            }

            // If the stored integration matches no key, the selection falls back to the custom
            // entry at index 0, which the Add above guarantees exists.
            var selected = IntegrationItems.FirstOrDefault(i => i.Key == _appState.Integration)
                           ?? IntegrationItems[0];
            // The field is set directly instead of through the SelectedIntegration setter, so a
            // rebuild neither writes back to app state nor calls NotifyStateChanged.
            SetField(ref _selectedIntegration, selected, nameof(SelectedIntegration));
            OnPropertyChanged(nameof(IsCustom));
        }

        private void ReloadLogos()
        {
            foreach (var item in IntegrationItems)
                if (!item.IsCustom)
                    LoadLogo(item);
        }

        private void LoadLogo(IntegrationItem item)
        {
            // The theme is read at the moment of loading, so ReloadLogos after a theme switch
            // fetches the variant for the new theme.
            var isDark = Avalonia.Application.Current?.ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark;
            var logoUrl = IntegrationLogoLoader.BuildUrl(_configurationManager.ApiServer, item.Key, isDark);
            IntegrationLogoLoader.LoadAsync(logoUrl, _logger)
                .ContinueWith(task =>
                {
                    // Only a successful load that yields a bitmap is applied, and it is posted to
                    // the UI thread because the continuation may run elsewhere. Failures leave the
                    // text fallback visible.
                    if (task is { IsCompletedSuccessfully: true, Result: { } bitmap })
                        Dispatcher.UIThread.Post(() => item.Logo = bitmap);
                });
        }
    }
}
