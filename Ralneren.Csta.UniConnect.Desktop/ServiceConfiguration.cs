/*
 * Builds the desktop app's dependency-injection container in one pass. It reads layered JSON
 * configuration and sets up a Serilog file logger. It binds four configuration sections to
 * settings objects registered as singletons, then registers the shell, update, browser and
 * platform-specific services. For each of Windows, Linux (Wayland or not), macOS and a fallback,
 * exactly one keyboard hook, one power-events source and one tel-protocol registrar are chosen.
 * Build also sets the global Serilog logger as a side effect before it creates the container.
 */
using System;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Serilog;
using Ralneren.Csta.UniConnect.Desktop.Authentication;
using Ralneren.Csta.UniConnect.Desktop.KeyHooks;
using Ralneren.Csta.UniConnect.Desktop.Notifier;
using Ralneren.Csta.UniConnect.Desktop.Power;
using Ralneren.Csta.UniConnect.Desktop.Shell;
using Ralneren.Csta.UniConnect.Desktop.TelProtocol;
using Ralneren.Csta.UniConnect.Desktop.Updates;
using Ralneren.Csta.UniConnect.Desktop.ViewModels;
using Ralneren.Csta.UniConnect.DomainServices;
using Ralneren.Csta.UniConnect.DomainServices.Configuration;
using Ralneren.Csta.UniConnect.DomainServices.Integration;
using Ralneren.Csta.UniConnect.Integration;
using Ralneren.Csta.UniConnect.Integration.Authentication;

namespace Ralneren.Csta.UniConnect.Desktop;

/// <summary>
/// Constructs the IServiceProvider for the desktop application.
/// </summary>
internal static class ServiceConfiguration
{
    public static IServiceProvider Build()
    {
        // The section bindings below read from this configuration, so it is built first.
        var configuration = BuildConfiguration();

        var documentsPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var logsDirectory = Path.Combine(documentsPath, "Uni-Connect", "Logs");

        // The same logger feeds static Log calls and, via AddSerilog below, every injected
        // ILogger<T>. With a daily interval Serilog puts the date before the extension. Each file
        // is capped at 1024*1024*1024 bytes (1 GiB), and only the seven newest files are kept.
        Log.Logger = new LoggerConfiguration()
            .Enrich.FromLogContext()
            .WriteTo.File(
                Path.Combine(logsDirectory, "log_uniconnect_desktop_.txt"),
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 1024 * 1024 * 1024,
                rollingInterval: Serilog.RollingInterval.Day,
                retainedFileCountLimit: 7)
            .CreateLogger();

        var services = new ServiceCollection();

        // With dispose: true, the logger is flushed and disposed when the logging provider is
        // disposed along with the container.
        services.AddLogging(builder => builder.AddSerilog(Log.Logger, dispose: true));

        // Get<T>() returns null when the section is absent, so a default-constructed object is
        // registered instead. The next three sections follow the same pattern, and each is
        // injected as its plain type rather than as IOptions<T>.
        var defaults = configuration.GetSection("Defaults").Get<ConfigurationDefaults>()
                       ?? new ConfigurationDefaults();
        services.AddSingleton(defaults);

        var authOptions = configuration.GetSection("Authentication").Get<AuthenticationOptions>()
                          ?? new AuthenticationOptions();
        services.AddSingleton(authOptions);

        var settings = configuration.GetSection("Deployment").Get<DeploymentSettings>()
                       ?? new DeploymentSettings();
        services.AddSingleton(settings);

        var updateSettings =
            configuration.GetSection("UpdateManager").Get<UpdateManagerSettings>() ?? new UpdateManagerSettings();
        services.AddSingleton(updateSettings);
        services.AddSingleton<IUpdateService, VelopackUpdateService>();

        services.AddSingleton<IdentityModel.OidcClient.Browser.IBrowser>(sp =>
            new SystemBrowser(sp.GetRequiredService<ILogger<SystemBrowser>>()));

        services.AddSingleton<AppShell>();
        // Forwarding to the AppShell registration makes IMainForm resolve to the very same shell
        // instance, not a second one.
        services.AddSingleton<IMainForm>(sp => sp.GetRequiredService<AppShell>());
        services.AddSingleton<IMessageBoxNotifier, AvaloniaMessageBoxNotifier>();
        // Transient, so each resolution creates a new view model.
        services.AddTransient<ShellViewModel>();

        // Platform-specific service implementations
        if (OperatingSystem.IsWindows())
        {
            services.AddSingleton<IKeyboardHook, WindowsKeyboardHook>();
            services.AddSingleton<IPowerEvents, WindowsPowerEvents>();
            services.AddSingleton<ITelProtocolRegistrar, WindowsTelProtocolRegistrar>();
        }
        else if (OperatingSystem.IsLinux())
        {
            // Wayland doesn't allow passive global keyboard hooks (unlike X11/XInput2).
            // Use the Wayland hook when running on Wayland.
            var isWayland = string.Equals(
                    Environment.GetEnvironmentVariable("XDG_SESSION_TYPE"),
                    "wayland", StringComparison.OrdinalIgnoreCase)
                || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WAYLAND_DISPLAY"));

            // Either variable is enough on its own. For example, XDG_SESSION_TYPE=x11 together
            // with a non-empty WAYLAND_DISPLAY still selects the Wayland hook.
            if (isWayland)
                services.AddSingleton<IKeyboardHook, WaylandKeyboardHook>();
            else
                services.AddSingleton<IKeyboardHook, LinuxKeyboardHook>();

            services.AddSingleton<IPowerEvents, LinuxPowerEvents>();
            services.AddSingleton<ITelProtocolRegistrar, LinuxTelProtocolRegistrar>();
        }
        else if (OperatingSystem.IsMacOS())
        {
            services.AddSingleton<IKeyboardHook, MacKeyboardHook>();
            services.AddSingleton<IPowerEvents, MacPowerEvents>();
            services.AddSingleton<ITelProtocolRegistrar, MacTelProtocolRegistrar>();
        }
        else
        {
            // Unrecognised systems still get an implementation for all three interfaces, so
            // resolving them does not fail.
            services.AddSingleton<IKeyboardHook, PendingKeyboardHook>();
            services.AddSingleton<IPowerEvents, NoopPowerEvents>();
            services.AddSingleton<ITelProtocolRegistrar, NoopTelProtocolRegistrar>();
        }

        services.AddDomainServices();
        services.AddIntegrationServices();

        return services.BuildServiceProvider();
    }

    private static IConfiguration BuildConfiguration()
    {
        // When the variable is unset, appsettings.Production.json is layered over
        // appsettings.json. Both files are optional, and keys in the later file override those in
        // the earlier one.
        var environment = Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT") ?? "Production";

        // The base path is the application directory, so the JSON files are found next to the
        // binaries whatever the working directory is.
        return new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true)
            .AddJsonFile($"appsettings.{environment}.json", optional: true)
            .Build();
    }
}
