/*
 * Headless Avalonia tests of the desktop program as built by ServiceConfiguration.Build. Each test
 * first calls UseTempHome, because the program reads its folders from XDG variables. The first
 * test shows MainWindow with a ShellViewModel, checks its labels, then switches language, theme
 * and hotkey. The second runs AppShell against a stub server, starts monitoring, forwards a tel:
 * link through SingleInstance, confirms it, and watches a second hub connection for the call.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Ralneren.Csta.Standard.Events;
using Ralneren.Csta.Standard.Requests;
using Ralneren.Csta.UniConnect.Desktop;
using Ralneren.Csta.UniConnect.Desktop.Shell;
using Ralneren.Csta.UniConnect.Desktop.ViewModels;
using Ralneren.Csta.UniConnect.Desktop.Views;
using Ralneren.Csta.UniConnect.Domain;
using Ralneren.Csta.UniConnect.DomainServices;
using Ralneren.Csta.UniConnect.DomainServices.Integration;

namespace Ralneren.Csta.UniConnect.Tests;

/// <summary>The desktop program as ServiceConfiguration builds it, on Avalonia's headless platform.</summary>
public sealed class ViewTests
{
    /// <summary>Points the settings, the single-instance socket and the tel: entry at a fresh folder.</summary>
    private static string UseTempHome(string? settingsJson = null)
    {
        // A new GUID per call keeps each test's settings file apart from the others.
        var home = Path.Combine(Path.GetTempPath(), "uniconnect-tests", Guid.NewGuid().ToString());
        Directory.CreateDirectory(Path.Combine(home, "Uni-Connect"));
        // Environment variables are process-wide, so each test sets them before calling
        // ServiceConfiguration.Build.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        // With null, no settings.json exists in the new folder.
        if (settingsJson is not null)
            File.WriteAllText(Path.Combine(home, "Uni-Connect", "settings.json"), settingsJson);
        return home;
    }

    /// <summary>
    /// A null Text becomes an empty string, so later string checks such as the underscore test
    /// never meet null.
    /// </summary>
    private static string[] Texts(Visual root) =>
        root.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text ?? "").ToArray();

    [AvaloniaFact]
    public void MainWindow_ShowsTextsAndAConnectionMadeBeforeIt_AndSwitchesLanguageThemeAndHotkeyLabel()
    {
        var home = UseTempHome();
        var services = ServiceConfiguration.Build();
        // The state is set before the view model is resolved, so the window must reflect a
        // connection that already exists: Start is disabled and the brush is green.
        services.GetRequiredService<IAppState>().UpdateConnectionState(ConnectionStatus.Monitoring);
        var model = services.GetRequiredService<ShellViewModel>();
        var window = new MainWindow { DataContext = model };
        window.Show();

        Assert.False(model.StartEnabled);
        Assert.Equal(Color.Parse("#93C156"), ((ISolidColorBrush)model.ConnectionBrush).Color);

        Assert.True(AssetLoader.Exists(new Uri("avares://Uni-Connect.Desktop/Assets/uni-connect.ico")));
        // Subset takes the window's texts as the superset, so every listed label must appear
        // somewhere in the window.
        Assert.Subset(Texts(window).ToHashSet(), new HashSet<string> { "Save", "Start", "Main number", "Extension", "F2" });
        Assert.DoesNotContain(Texts(window), t => t.Contains('_'));

        // The hotkey is typed as "CTRL+F3" but expected back as the label "Ctrl+F3".
        model.Click2Dial.Hotkey = "CTRL+F3";
        model.SetLanguageCommand.Execute("da");
        model.SetThemeCommand.Execute("Dark");
        // This runs queued dispatcher work so the new bindings and theme apply before the texts
        // are read.
        Dispatcher.UIThread.RunJobs();
        try
        {
            Assert.Subset(Texts(window).ToHashSet(), new HashSet<string> { "Gem", "Hovednummer", "Lokalnummer", "Ctrl+F3" });
            Assert.Equal(ThemeVariant.Dark, Application.Current!.ActualThemeVariant);
            Assert.True(model.IsLanguageDanish && model.IsThemeDark);
            Assert.Contains("\"Language\": \"da\"", File.ReadAllText(Path.Combine(home, "Uni-Connect", "settings.json")));
        }
        finally
        {
            // Application.Current is shared by the tests in the process, so language and theme are
            // reset even when an assertion fails.
            model.SetLanguageCommand.Execute("System");
            model.SetThemeCommand.Execute("System");
        }
    }

    [AvaloniaFact]
    public async Task Shell_SignsIn_StartsMonitoringTheTypedExtension_ThenDialsAForwardedTelLinkOnceConfirmed()
    {
        var server = await Stub.UrlAsync();
        // With $$, single braces stay literal JSON and only {{server}} is interpolated, pointing
        // both servers at the stub.
        UseTempHome($$"""{ "ApiServer": "{{server}}", "AuthenticationServer": "{{server}}" }""");
        var lifetime = (ClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!;
        var services = ServiceConfiguration.Build();
        var state = services.GetRequiredService<IAppState>();

        services.GetRequiredService<AppShell>().Run();

        // Run shows PreLoginWindow first, and the sign-in against the stub later replaces it with
        // MainWindow.
        Assert.IsType<PreLoginWindow>(lifetime.MainWindow);
        await Stub.WaitUntil(() => lifetime.MainWindow is MainWindow);
        var model = (ShellViewModel)lifetime.MainWindow!.DataContext!;
        // The hub refuses the empty extension; typing a valid one enables Start again.
        model.StartCommand.Execute(null);
        // Once StartCommand can run again, the refused start has finished.
        await Stub.WaitUntil(() => model.StartCommand.CanExecute(null));
        Dispatcher.UIThread.RunJobs();
        Assert.False(model.StartEnabled);
        model.Click2Dial.PhoneNumber = "201";
        Dispatcher.UIThread.RunJobs();
        Assert.True(model.StartEnabled);
        model.StartCommand.Execute(null);
        await Stub.WaitUntil(() => state.ConnectionState == ConnectionStatus.Monitoring);
        Assert.False(model.StartEnabled);

        // A second monitor of the extension sees the call that the confirmed link places.
        var auth = services.GetRequiredService<IAuthenticationService>();
        // The observer uses the app's own access token so the hub accepts it, and await using
        // disposes it when the test ends.
        await using var observer = new HubConnectionBuilder()
            .WithUrl(server + "/csta", o => o.AccessTokenProvider = async () => await auth.GetAccessToken()).Build();
        var delivered = new TaskCompletionSource<DeliveredEvent>();
        // TrySetResult keeps only the first Delivered event and ignores later ones.
        observer.On<DeliveredEvent>("Delivered", e => delivered.TrySetResult(e));
        await observer.StartAsync();
        await observer.InvokeAsync("MonitorStart", new MonitorStartRequest { MonitorObject = { DeviceObject = "201" } });

        var opened = new List<Window>();
        // The class handler records every window opened from now on, including the confirmation
        // dialog.
        Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (window, _) => opened.Add((Window)window));
        // This sends the link as a second launch would; the number carries a country code and
        // spaces.
        SingleInstance.SignalExistingInstance("tel:+45 8765 4321");
        Button? yes = null;
        await Stub.WaitUntil(() => (yes = opened.SelectMany(w => w.GetLogicalDescendants()).OfType<Button>()
            .FirstOrDefault(b => b.Content as string == "Ja")) is not null);
        // Raising ClickEvent runs the button's click handling without pointer input.
        yes!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        // The five-second limit makes the test fail instead of hanging if no call is delivered.
        var call = await delivered.Task.WaitAsync(TimeSpan.FromSeconds(5));
        // "+45 8765 4321" must arrive as "87654321", called from the monitored extension 201.
        Assert.Equal(("201", "87654321"), (call.CallingDevice.DeviceIdentifier, call.CalledDevice.DeviceIdentifier));
    }
}
