using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using IdentityModel.OidcClient.Browser;
using MediatR;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Ralneren.Csta.UniConnect.Desktop;
using Ralneren.Csta.UniConnect.Desktop.Authentication;
using Ralneren.Csta.UniConnect.DomainServices;
using Ralneren.Csta.UniConnect.DomainServices.Configuration;
using Ralneren.Csta.UniConnect.DomainServices.Handlers;
using Ralneren.Csta.UniConnect.DomainServices.Integration;
using Ralneren.Csta.UniConnect.Integration;
using Ralneren.Csta.UniConnect.Integration.Authentication;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(Ralneren.Csta.UniConnect.Tests.HeadlessApp))]

namespace Ralneren.Csta.UniConnect.Tests;

/// <summary>
/// The program's App with its resources, under a desktop lifetime that the tests start the shell
/// in themselves.
/// </summary>
public sealed class HeadlessApp : App
{
    /// <summary>
    /// The lifetime is set before the base registration runs. With explicit shutdown, no window
    /// closing can end it between tests.
    /// </summary>
    public override void RegisterServices()
    {
        ApplicationLifetime = new ClassicDesktopStyleApplicationLifetime { Args = [], ShutdownMode = ShutdownMode.OnExplicitShutdown };
        base.RegisterServices();
    }

    /// <summary>
    /// Left empty so that framework start-up opens no window of its own.
    /// </summary>
    public override void OnFrameworkInitializationCompleted() { }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<HeadlessApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>The stand-in server on a free loopback port, with the browser stand-in on PATH.</summary>
public static class Stub
{
    /// <summary>
    /// The shared server starts on the first UrlAsync call, and every later caller awaits the same
    /// task. It is never stopped here.
    /// </summary>
    private static readonly Lazy<Task<(WebApplication App, string Url)>> Shared = new(() => StartAsync());

    public static string RepoRoot { get; } = FindRepoRoot();

    public static async Task<string> UrlAsync() => (await Shared.Value).Url;

    public static async Task<(WebApplication App, string Url)> StartAsync(params string[] args)
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        var shims = Path.Combine(RepoRoot, "stubs", "browser");
        // The shims are prefixed only when they are not already first, so repeated starts do not
        // stack them. The colon is the Unix PATH separator.
        if (path is null || !path.StartsWith(shims))
            Environment.SetEnvironmentVariable("PATH", shims + ":" + path);

        // Port 0 lets the OS choose a free port. Caller arguments come after the defaults, so a
        // later --Urls or setting overrides them.
        var app = global::UniConnect.StubServer.StubServer.Create(["--Urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default", "Warning", .. args]);
        await app.StartAsync();
        // Reads the address the server actually bound, which holds the chosen port.
        var url = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return (app, url.Replace("127.0.0.1", "localhost"));
    }

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test binaries until a folder holds stubs/browser/xdg-open. If no
        // ancestor does, the walk ends in an exception once Parent runs out.
        while (!File.Exists(Path.Combine(dir!.FullName, "stubs", "browser", "xdg-open")))
            dir = dir.Parent;
        return dir.FullName;
    }

    public static async Task WaitUntil(Func<bool> condition)
    {
        // Checks up to 100 times, 50 ms apart, for about five seconds in all. The final assert
        // checks again, so a timeout fails the test.
        for (var i = 0; i < 100 && !condition(); i++)
            await Task.Delay(50);
        Assert.True(condition());
    }
}

/// <summary>Settings in a temporary file, so no test touches the user's own settings.</summary>
public static class TempSettings
{
    public static ConfigurationManager Create(string server, Action<ConfigurationManager>? configure = null)
    {
        var file = Path.Combine(Path.GetTempPath(), "uniconnect-tests", Guid.NewGuid() + ".json");
        var settings = new ConfigurationManager(file, new ConfigurationDefaults { ApiServer = server, AuthenticationServer = server });
        configure?.Invoke(settings);
        return settings;
    }
}

/// <summary>Records what the program hands to the window, the dialogs, the hook and the OS.</summary>
public sealed class Recorder : IMainForm, IMessageBoxNotifier, IKeyboardHook, IOperationSystemIntegrationService,
    IPipelineBehavior<CallStateUpdatedEvent, Unit>
{
    /// <summary>
    /// An ordered log that tests compare as exact sequences or search for entries.
    /// </summary>
    public List<string> Seen { get; } = [];
    public List<CallStateUpdatedEvent> Calls { get; } = [];

    public void NotifyOnConnectionClosed() => Seen.Add("ConnectionClosed");
    public void CloseApplication() => Seen.Add("Close");
    public void Minimize() => Seen.Add("Minimize");
    public void ShowAuthenticationError() => Seen.Add("AuthenticationError");
    public void ShowReloginError() => Seen.Add("ReloginError");
    public void ShowAuthorizationError() => Seen.Add("AuthorizationError");
    public void ShowConnectionError() => Seen.Add("ConnectionError");
    public void ShowExtensionWarning() => Seen.Add("ExtensionWarning");
    public void ShowStartupError() => Seen.Add("StartupError");
    public void HookKeyboard() => Seen.Add("Hooked");
    public void RebindHotkey() => Seen.Add("Rebound");
    public void ExecuteInShell(string filePath) => Seen.Add("shell:" + filePath);
    public void ExecuteInBrowser(string url) => Seen.Add("browser:" + url);

    /// <summary>
    /// Runs as a pipeline behavior around every CallStateUpdatedEvent. It records the event under a
    /// lock on the list and then calls next, so the real handling still happens.
    /// </summary>
    public Task<Unit> Handle(CallStateUpdatedEvent request, RequestHandlerDelegate<Unit> next, CancellationToken cancellationToken)
    {
        lock (Calls)
            Calls.Add(request);
        return next();
    }
}

/// <summary>
/// Returns real UTC time plus Offset, so moving Offset ages tokens without any waiting.
/// </summary>
public sealed class TestClock : TimeProvider
{
    public TimeSpan Offset { get; set; }
    public override DateTimeOffset GetUtcNow() => DateTimeOffset.UtcNow + Offset;
}

/// <summary>
/// The domain and integration parts joined by their own bindings, as the desktop program joins
/// them, with the window, dialogs, hook and OS launcher recorded instead of shown.
/// </summary>
public sealed class TestApp
{
    public required ServiceProvider Services { get; init; }
    public required Recorder Recorder { get; init; }
    public required IConfigurationManager Settings { get; init; }
    public required TestClock Clock { get; init; }

    /// <summary>
    /// Resolved from the provider on every access, not cached on the TestApp.
    /// </summary>
    public IAppState State => Services.GetRequiredService<IAppState>();
    public ICstaClient Csta => Services.GetRequiredService<ICstaClient>();
    public IAuthenticationService Auth => Services.GetRequiredService<IAuthenticationService>();
    public Task Send(IRequest request) => Services.GetRequiredService<ISender>().Send(request);

    public static TestApp Create(string server, Action<ConfigurationManager>? configure = null,
        Func<IServiceProvider, IAuthenticationClient>? authenticationClient = null)
    {
        var recorder = new Recorder();
        var settings = TempSettings.Create(server, configure);
        var clock = new TestClock();
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<TimeProvider>(clock);
        // Two sign-in redirect ports, so sign-in can fall back when 7890 is taken, and one
        // sign-out callback.
        services.AddSingleton(new AuthenticationOptions
        {
            RedirectUris = ["http://127.0.0.1:7890/signin-oidc", "http://127.0.0.1:7891/signin-oidc"],
            PostLogoutRedirectUris = ["http://127.0.0.1:7890/signout-callback-oidc"]
        });
        services.AddSingleton<IBrowser>(sp => new SystemBrowser(sp.GetRequiredService<ILogger<SystemBrowser>>()));
        services.AddDomainServices();
        services.AddIntegrationServices();
        services.AddSingleton<IConfigurationManager>(settings);
        services.AddSingleton<IMainForm>(recorder);
        services.AddSingleton<IMessageBoxNotifier>(recorder);
        services.AddSingleton<IKeyboardHook>(recorder);
        services.AddSingleton<IOperationSystemIntegrationService>(recorder);
        // Lets the Recorder capture each call event as a pipeline behavior.
        services.AddSingleton<IPipelineBehavior<CallStateUpdatedEvent, Unit>>(recorder);
        // An optional replacement authentication client; added last, it becomes the one resolved.
        if (authenticationClient is not null)
            services.AddSingleton(authenticationClient);
        return new TestApp { Services = services.BuildServiceProvider(), Recorder = recorder, Settings = settings, Clock = clock };
    }

    /// <summary>Signs in and monitors the configured extension.</summary>
    public async Task StartMonitoringAsync()
    {
        await Send(new ApplicationStartedEvent());
        // Connecting must succeed before monitoring is requested. Monitoring is then confirmed by
        // polling, since it takes effect later.
        Assert.True(await Csta.ConnectWithRetry());
        await Csta.MonitorDevice();
        await Stub.WaitUntil(() => State.ConnectionState == Domain.ConnectionStatus.Monitoring);
    }
}
