using Microsoft.Extensions.DependencyInjection;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net;
using System.Security.Authentication;
using Ralneren.Csta.UniConnect.Domain;
using Ralneren.Csta.UniConnect.Domain.Exceptions;
using Ralneren.Csta.UniConnect.DomainServices.Handlers;
using Ralneren.Csta.UniConnect.Integration.Authentication;
using Ralneren.Csta.UniConnect.Integration.Csta;
using IdentityModel.OidcClient;
using IdentityModel.OidcClient.Results;

namespace Ralneren.Csta.UniConnect.Tests;

/// <summary>Each job of the program, driven through its own code against the stand-in server.</summary>
public sealed class JobTests
{
    private static async Task SimulateIncomingCall(string server, string from, object? inputs = null)
    {
        using var http = new HttpClient();
        var response = await http.PostAsync($"{server}/simulate/incoming?extension=201&from={from}",
            inputs is null ? null : JsonContent.Create(inputs));
        Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);
    }

    [Fact]
    public async Task SignIn_LoadsUserTrunkAndIntegrations_AndHooksTheKeyboard()
    {
        var app = TestApp.Create(await Stub.UrlAsync());

        // No extension is configured, so start-up signs in and fills the state but monitors
        // nothing; Seen must hold exactly the hook entry, with no minimize, warning or error
        // recorded.
        await app.Send(new ApplicationStartedEvent());

        Assert.Equal("Demo User", app.State.User);
        Assert.Equal("demo", app.State.Trunk);
        Assert.Equal(["crm", "helpdesk"], app.State.IntegrationOptions);
        Assert.Equal(["Hooked"], app.Recorder.Seen);
    }

    [Fact]
    public async Task SignIn_TakesTheNextRedirectPort_WhenTheFirstIsBusy()
    {
        // Holds loopback port 7890, the first redirect URI that TestApp.Create registers, so
        // sign-in has to take the callback on 7891 instead.
        var busy = new TcpListener(IPAddress.Loopback, 7890);
        busy.Start();
        try
        {
            var app = TestApp.Create(await Stub.UrlAsync());
            await app.Auth.Login();
            Assert.Equal("Demo User", app.Auth.GetUser());
        }
        finally
        {
            // Releases the port even when sign-in fails, because later tests bind 7890 again.
            busy.Stop();
        }
    }

    [Fact]
    public async Task StartedWithAutoMonitor_MonitorsTheExtension_AndMinimizes()
    {
        // With both Extension and AutoMonitor set, start-up alone must connect and monitor, with
        // no StartMonitoringAsync call.
        var app = TestApp.Create(await Stub.UrlAsync(), s => { s.Extension = "201"; s.AutoMonitor = true; });

        await app.Send(new ApplicationStartedEvent());

        await Stub.WaitUntil(() => app.State.ConnectionState == ConnectionStatus.Monitoring);
        Assert.Contains("Minimize", app.Recorder.Seen);
    }

    [Fact]
    public async Task StartedWithAnExtensionTheHubRefuses_WarnsAndClosesTheConnection()
    {
        // "abc" is an extension the hub refuses. The asserts run right after Send without polling,
        // so the warning and the Disconnected state must already be in place when Send completes.
        var app = TestApp.Create(await Stub.UrlAsync(), s => { s.Extension = "abc"; s.AutoMonitor = true; });

        await app.Send(new ApplicationStartedEvent());

        Assert.Contains("ExtensionWarning", app.Recorder.Seen);
        Assert.Equal(ConnectionStatus.Disconnected, app.State.ConnectionState);
    }

    [Fact]
    public async Task SignInWithoutUniConnectAccess_ShowsNoAccessAndCloses()
    {
        // A private server whose user has Permission None. await using stops it when the test
        // ends, and the shared server is left untouched.
        var (server, url) = await Stub.StartAsync("--User:Permission", "None");
        await using var _ = server;
        var app = TestApp.Create(url);

        await app.Send(new ApplicationStartedEvent());

        // The exact sequence is checked: the authorization error comes first, then the close.
        Assert.Equal(["AuthorizationError", "Close"], app.Recorder.Seen);
    }

    [Fact]
    public async Task Hotkey_DialsTheFormattedSelection_FromTheMonitoredExtension()
    {
        var app = TestApp.Create(await Stub.UrlAsync(), s => s.Extension = "201");
        await app.StartMonitoringAsync();

        // The selection keeps its separators and own country code. The expected called number
        // 87654321 shows the formatter stripping both, while the device and the calling device are
        // the monitored 201.
        await app.Send(new HookActivatedEvent("+45 87-65 43 21"));

        // Dialing shows up as a CallStateUpdatedEvent captured by the Recorder's pipeline
        // behavior, so the test waits for exactly one.
        await Stub.WaitUntil(() => app.Recorder.Calls.Count == 1);
        var call = app.Recorder.Calls[0];
        Assert.Equal(("201", "201", "87654321"), (call.DeviceId, call.CallingDeviceId, call.CalledDeviceId));
        // An outgoing call made from the hotkey must not open any pop-up.
        Assert.DoesNotContain(app.Recorder.Seen, s => s.StartsWith("browser:"));
    }

    [Fact]
    public async Task Hotkey_DialsNothing_WhileNotMonitoring()
    {
        var app = TestApp.Create(await Stub.UrlAsync(), s => s.Extension = "201");
        await app.Send(new ApplicationStartedEvent());
        // Connected but never asked to monitor, so the state stays short of Monitoring.
        Assert.True(await app.Csta.ConnectWithRetry());

        await app.Send(new HookActivatedEvent("87654321"));

        // Nothing can be polled for when no call should appear, so a fixed pause gives a dial time
        // to show up before checking.
        await Task.Delay(300);
        Assert.Empty(app.Recorder.Calls);
    }

    [Fact]
    public async Task IncomingCall_OpensTheContactThatTheIntegrationFinds()
    {
        var server = await Stub.UrlAsync();
        // With Integration set to crm, the caller 12345678 is looked up through the integration,
        // and the test expects the browser on that server's /contacts/1.
        var app = TestApp.Create(server, s => { s.Extension = "201"; s.Integration = "crm"; });
        await app.StartMonitoringAsync();

        await SimulateIncomingCall(server, "12345678");

        await Stub.WaitUntil(() => app.Recorder.Seen.Contains($"browser:{server}/contacts/1"));
    }

    [Fact]
    public async Task IncomingCall_WithPopUpOnAnswer_FillsTheCustomUrlWithInputsCachedAtDelivery()
    {
        var server = await Stub.UrlAsync();
        var app = TestApp.Create(server, s =>
        {
            s.Extension = "201";
            s.PopUpOnAnswer = true;
            // Three placeholders. For caller 0012345678 with input account "4 2", the URL must
            // read n=0012345678 (the caller unchanged), b=201 (the monitored extension) and
            // a=4%202 (the account, URL-encoded).
            s.PopUp = "http://popup.example/?n=$$ANI$$&b=$$BNI$$&a=$$ACCOUNT$$";
        });
        await app.StartMonitoringAsync();

        await SimulateIncomingCall(server, "0012345678", new { account = "4 2" });

        await Stub.WaitUntil(() => app.Recorder.Seen.Contains("browser:http://popup.example/?n=0012345678&b=201&a=4%202"));
        // With pop-up on answer, exactly one browser launch may be recorded for the call.
        Assert.Single(app.Recorder.Seen, s => s.StartsWith("browser:"));
    }

    [Fact]
    public async Task LostConnection_IsReportedToTheWindow()
    {
        var app = TestApp.Create(await Stub.UrlAsync(), s => s.Extension = "201");
        await app.StartMonitoringAsync();

        // Drives the connection-closed path directly with an IOException instead of stopping the
        // server. The cast reaches OnClosed on the concrete client.
        await ((CstaClient)app.Csta).OnClosed(new IOException("gone"));

        Assert.Equal(ConnectionStatus.ConnectionClosed, app.State.ConnectionState);
        Assert.Contains("ConnectionClosed", app.Recorder.Seen);
    }

    [Fact]
    public async Task ServerBackWithinTheRetries_IsReconnectedAndMonitoredAgain()
    {
        // A private server, so it can be stopped without breaking the tests that use the shared
        // one.
        var (server, url) = await Stub.StartAsync();
        var app = TestApp.Create(url, s => s.Extension = "201");
        await app.StartMonitoringAsync();

        // Stopping the server drops the connection, and the client must move to Connecting while
        // it retries.
        await server.DisposeAsync();
        await Stub.WaitUntil(() => app.State.ConnectionState == ConnectionStatus.Connecting);
        (server, _) = await Stub.StartAsync("--Urls", url.Replace("localhost", "127.0.0.1"));
        await using (server)
            await Stub.WaitUntil(() => app.State.ConnectionState == ConnectionStatus.Monitoring);
    }

    [Fact]
    public async Task ExpiredSession_IsRenewedByRelogin_WhichMonitorsAgain()
    {
        var server = await Stub.UrlAsync();
        var app = TestApp.Create(server, s => s.Extension = "201");
        await app.Send(new ApplicationStartedEvent());
        using (var http = new HttpClient())
            await http.GetAsync(server + "/connect/endsession");
        app.Clock.Offset = TimeSpan.FromHours(2);

        // The failed renewal must raise SessionExpiredException and leave the service flagged,
        // after which connecting gives up and returns false.
        await Assert.ThrowsAsync<SessionExpiredException>(app.Auth.GetAccessToken);
        Assert.True(app.Auth.IsSessionExpired);
        Assert.False(await app.Csta.ConnectWithRetry());

        // Signing in again must clear the flag and bring monitoring back without another start.
        await app.Send(new ReloginRequestedEvent());

        Assert.False(app.Auth.IsSessionExpired);
        await Stub.WaitUntil(() => app.State.ConnectionState == ConnectionStatus.Monitoring);
    }

    /// <summary>Fails every refresh with a transient error; sign-in goes to the real client.</summary>
    private sealed class FailingRefresh(AuthenticationClient inner) : IAuthenticationClient
    {
        /// <summary>
        /// Counts refresh attempts so the test can check the back-off.
        /// </summary>
        public int Refreshes { get; private set; }
        public Task<LoginResult> Login() => inner.Login();
        public Task<LogoutResult> Logout(string idToken) => inner.Logout(idToken);
        /// <summary>
        /// Never calls the inner client, so the access token from sign-in is never replaced.
        /// </summary>
        public Task<RefreshTokenResult> RefreshToken(string refreshToken)
        {
            Refreshes++;
            return Task.FromResult(new RefreshTokenResult { Error = "temporarily_unavailable" });
        }
    }

    [Fact]
    public async Task FailedRefresh_KeepsTheValidToken_BacksOff_AndFailsOnceTheTokenExpires()
    {
        FailingRefresh? client = null;
        // The factory keeps the instance it builds so the test can read Refreshes. It is
        // registered after the integration services, so it is the client the authentication
        // service resolves.
        var app = TestApp.Create(await Stub.UrlAsync(), authenticationClient: sp => client = new FailingRefresh(
            new AuthenticationClient(sp.GetRequiredService<IOidcClientFactory>(), sp.GetRequiredService<AuthenticationOptions>())));
        await app.Auth.Login();
        var token = await app.Auth.GetAccessToken();

        // At 59.5 minutes a refresh is due and fails, yet the still-valid token is returned. The
        // second call falls inside the back-off and does not refresh, so the count stays at 1.
        app.Clock.Offset = TimeSpan.FromMinutes(59.5);
        Assert.Equal(token, await app.Auth.GetAccessToken());
        Assert.Equal(token, await app.Auth.GetAccessToken());
        Assert.Equal(1, client!.Refreshes);

        // At 61 minutes the token has expired and refresh still fails, so an
        // AuthenticationException is thrown. The transient error must not mark the session as
        // expired.
        app.Clock.Offset = TimeSpan.FromMinutes(61);
        await Assert.ThrowsAsync<AuthenticationException>(app.Auth.GetAccessToken);
        Assert.False(app.Auth.IsSessionExpired);
    }
}
