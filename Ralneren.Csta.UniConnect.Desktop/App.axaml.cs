using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.DependencyInjection;
using Ralneren.Csta.UniConnect.Desktop.Shell;
using Ralneren.Csta.UniConnect.Desktop.Theming;
using Ralneren.Csta.UniConnect.DomainServices.Configuration;

namespace Ralneren.Csta.UniConnect.Desktop;

public partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// The main window hides to the tray instead of closing, so only AppShell.CloseApplication
    /// ends the lifetime.
    /// </summary>
    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var services = ServiceConfiguration.Build();
            // The CSTA client disposes only asynchronously. The provider is disposed on the thread
            // pool, where no awaited step needs the UI thread, and waited for so the log is flushed.
            desktop.Exit += (_, _) => Task.Run(async () => await ((IAsyncDisposable)services).DisposeAsync()).Wait();

            var configurationManager = services.GetRequiredService<IConfigurationManager>();
            ThemeApplier.Apply(configurationManager.Theme);
            LanguageApplier.Apply(configurationManager.Language);

            services.GetRequiredService<AppShell>().Run();
        }

        base.OnFrameworkInitializationCompleted();
    }
}
