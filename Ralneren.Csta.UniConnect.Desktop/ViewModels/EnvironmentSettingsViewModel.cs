/*
 * Binds the API and authentication server addresses of the shared app state for editing. Each
 * change is written back and NotifyStateChanged is called before PropertyChanged is raised. The
 * view model also exposes the environment name it was created with.
 */
using Ralneren.Csta.UniConnect.DomainServices;

namespace Ralneren.Csta.UniConnect.Desktop.ViewModels
{
    public sealed class EnvironmentSettingsViewModel : ViewModelBase
    {
        private readonly IAppState _appState;

        public EnvironmentSettingsViewModel(IAppState appState, string environment)
        {
            _appState = appState;
            Environment = environment ?? string.Empty;
            // IsLocalBuild is true when the name is null, empty or whitespace only, and a null
            // name is stored as an empty Environment.
            IsLocalBuild = string.IsNullOrWhiteSpace(environment);
        }

        public string Environment { get; }

        public bool IsLocalBuild { get; }

        public string ApiServer
        {
            get => _appState.ApiServer;
            set
            {
                if (_appState.ApiServer == value) return;
                _appState.ApiServer = value;
                _appState.NotifyStateChanged();
                OnPropertyChanged();
            }
        }

        public string AuthenticationServer
        {
            get => _appState.AuthenticationServer;
            set
            {
                if (_appState.AuthenticationServer == value) return;
                _appState.AuthenticationServer = value;
                _appState.NotifyStateChanged();
                OnPropertyChanged();
            }
        }
    }
}
