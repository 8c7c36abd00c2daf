/*
 * Checks, class by class, the rules the jobs rest on: number formatting, choosing a pop-up by
 * caller kind, settings persistence and migration, tel: link parsing, forwarding a link to a
 * running instance, registering the Linux tel handler, pop-up launch plans per platform, and an
 * update check without a feed. Most tests build the class directly, with null loggers and
 * temporary settings or folders, rather than through a TestApp.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Ralneren.Csta.UniConnect.Desktop;
using Ralneren.Csta.UniConnect.Desktop.TelProtocol;
using Ralneren.Csta.UniConnect.Desktop.Updates;
using Ralneren.Csta.UniConnect.DomainServices;
using Ralneren.Csta.UniConnect.DomainServices.Configuration;
using Ralneren.Csta.UniConnect.DomainServices.Formatting;
using Ralneren.Csta.UniConnect.DomainServices.Handlers;
using Ralneren.Csta.UniConnect.DomainServices.Integration;
using Ralneren.Csta.UniConnect.Integration;
using Platform = Ralneren.Csta.UniConnect.Integration.OperationSystemIntegrationService.HostPlatform;

namespace Ralneren.Csta.UniConnect.Tests;

/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
public sealed class RuleTests
{
    /// <summary>
    /// A new folder under the temp path with a unique name for each call. Nothing here deletes it.
    /// </summary>
    private static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "uniconnect-tests", Guid.NewGuid().ToString());
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Cases: +45 is the own code and is dropped with the separators; +46 is foreign, so + becomes
    /// 00 and the brackets, spaces and slash go; 12345678 with the rule off gains a leading zero;
    /// the seven-digit 1234567 is left as it is.
    /// </summary>
    [Theory]
    [InlineData("+45 12-34 56 78", true, "12345678")]
    [InlineData("+46 (70) 123/45", true, "00467012345")]
    [InlineData("12345678", false, "012345678")]
    [InlineData("1234567", false, "1234567")]
    public void NumberFormatter_StripsSeparatorsAndOwnCountryCode_AndAppliesTheLeadingZeroRule(string input, bool removeLeadingZero, string expected)
    {
        var settings = TempSettings.Create("http://localhost", s => s.RemoveLeadingZero = removeLeadingZero);
        var formatter = new NumberFormatter(NullLogger<NumberFormatter>.Instance, settings);

        Assert.Equal(expected, formatter.FormatNumber(input));
    }

    /// <summary>
    /// Throws on any call, so the test fails if a custom pop-up leads the handler to consult an
    /// integration.
    /// </summary>
    private sealed class NoThirdParty : IThirdPartyClient
    {
        public Task<string> GetContactInformationAsync(string integration, string phoneNumber, CancellationToken cancellationToken = default) =>
            throw new InvalidOperationException("not asked for custom pop-ups");
        public Task<IEnumerable<string>> GetActiveIntegrationsAsync(CancellationToken cancellationToken = default) =>
            throw new InvalidOperationException();
    }

    [Theory]
    [InlineData("201", "browser:HTTP://int.example/201")]
    [InlineData("anonymous", "shell:C:\\hidden.exe /n:anonymous")]
    [InlineData("", "shell:C:\\hidden.exe /n:")]
    [InlineData("00045871234", "browser:http://ext.example/?n=%2B45871234&x=1")]
    public void IncomingCall_PicksThePopUpByNumberKind_AndFormatsTheCaller(string caller, string expected)
    {
        // One template for each kind of caller. Leading-zero removal is off and the 00-to-plus
        // conversion is on, which shapes the external case.
        var settings = TempSettings.Create("http://localhost", s =>
        {
            s.PopUp = "http://ext.example/?n=$$ANI$$&x=$$X$$";
            s.PopUpInt = "HTTP://int.example/$$ANI$$";
            s.PopUpSup = "FILE://C:\\hidden.exe /n:$$ANI$$";
            s.RemoveLeadingZero = false;
            s.Convert002Plus = true;
        });
        var recorder = new Recorder();
        var handler = new CallStateUpdatedEventHandler(NullLogger<CallStateUpdatedEventHandler>.Instance,
            new AppState(settings), new NoThirdParty(), settings, recorder);

        // The first event rings 201 from the case's caller. The second, from 201 towards 301, must
        // add nothing, so Seen holds only the expected entry.
        handler.Handle(new CallStateUpdatedEvent("201", caller, "201", "201", null!, new() { ["x"] = "1" })).Wait();
        handler.Handle(new CallStateUpdatedEvent("201", "201", "301", "301", null!, new())).Wait();

        Assert.Equal([expected], recorder.Seen);
    }

    [Fact]
    public void Settings_PersistAcrossStarts_MigrateOnlyWithoutAFile_AndSurviveACorruptFile()
    {
        var dir = TempDir();
        // Builds the folder layout of an older user.config under a private legacy root that the
        // migration is pointed at.
        var legacy = Path.Combine(dir, "legacy", "Company", "Uni-Connect.exe_Url_x", "1.2.0.0");
        Directory.CreateDirectory(legacy);
        File.WriteAllText(Path.Combine(legacy, "user.config"),
            "<configuration><userSettings><S><setting name=\"Extension\"><value>305</value></setting>" +
            "<setting name=\"AutoMonitor\"><value>True</value></setting></S></userSettings></configuration>");
        var file = Path.Combine(dir, "settings.json");
        ILegacySettingsMigration[] migrations = [new UserConfigSettingsMigration(Path.Combine(dir, "legacy"))];

        // No settings.json exists yet, so the values come from the legacy file: extension 305 with
        // auto-monitor on.
        var first = new ConfigurationManager(file, null, migrations);
        Assert.Equal(("305", true), (first.Extension, first.AutoMonitor));
        var state = new AppState(first) { PhoneNumber = "201", Hotkey = "CTRL+F3" };
        // Saving writes the state's phone number and hotkey into the settings file as Extension
        // and ShortKey.
        state.Save();

        // Now the file exists, so its 201 wins over the legacy 305. AutoMonitor stays true because
        // the migrated value was saved along with the rest.
        var second = new ConfigurationManager(file, null, migrations);
        Assert.Equal(("201", "CTRL+F3", true), (second.Extension, second.ShortKey, second.AutoMonitor));

        // Even with the file corrupt, loading does not throw. It falls back to the defaults, an
        // empty extension and F2, and does not migrate the legacy file again.
        File.WriteAllText(file, "{ not json");
        var corrupt = new ConfigurationManager(file, null, migrations);
        Assert.Equal(("", "F2"), (corrupt.Extension, corrupt.ShortKey));
    }

    /// <summary>
    /// Cases: the ext parameter and dashes are dropped; the scheme is matched without regard to
    /// case and %2B and %20 are decoded; a plus is kept only at the front; a link with no digits,
    /// or with another scheme, gives null.
    /// </summary>
    [Theory]
    [InlineData("tel:+45-1234-5678;ext=12", "+4512345678")]
    [InlineData("TEL:%2B45%2012%2034", "+451234")]
    [InlineData("tel:1+2", "12")]
    [InlineData("tel:;phone-context=x", null)]
    [InlineData("mailto:1234", null)]
    public void TelUri_ReducesALinkToDigitsWithALeadingPlus(string uri, string? expected)
    {
        Assert.Equal(expected, TelUri.TryParseNumber(uri));
    }

    [Fact]
    public async Task SecondLaunch_ForwardsItsTelLink_ToTheRunningInstance()
    {
        // Set before StartListening, so the listener and the signalling side work from the same
        // fresh runtime folder and not the user's.
        Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", TempDir());
        var received = new TaskCompletionSource<string?>();
        SingleInstance.ActivationRequested += uri => received.TrySetResult(uri);
        SingleInstance.StartListening();
        // Gives the listener time to come up before the second launch signals it.
        await Task.Delay(200);

        SingleInstance.SignalExistingInstance("tel:+4512345678");

        // The timeout makes a lost message fail the test rather than hang it.
        Assert.Equal("tel:+4512345678", await received.Task.WaitAsync(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public void TelHandler_IsRegisteredAsADesktopEntryThatStartsThisProgramWithTheLink()
    {
        var dataHome = TempDir();
        // Redirects the data folder so the desktop entry is written under temp, not into the
        // user's applications.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);

        new LinuxTelProtocolRegistrar(NullLogger<LinuxTelProtocolRegistrar>.Instance).Apply();

        var entry = File.ReadAllText(Path.Combine(dataHome, "applications", "uni-connect-tel.desktop"));
        // The Exec line must quote this process's path and pass the link as %u, and each line must
        // end in a bare newline.
        Assert.Contains($"Exec=\"{Environment.ProcessPath}\" %u\n", entry);
        Assert.Contains("MimeType=x-scheme-handler/tel;\n", entry);
    }

    /// <summary>
    /// Cases: on Linux a URL goes to xdg-open as one argument, spaces and all; on Windows the URL
    /// is the file itself, with no argument; a quoted program is split from its arguments, which
    /// pass as a command line; on macOS a file opens through /usr/bin/open; outer blanks and quotes
    /// are trimmed from a file.
    /// </summary>
    [Theory]
    [InlineData("https://x.example/a b", true, "Linux", "xdg-open", "https://x.example/a b", false)]
    [InlineData("https://x.example/", true, "Windows", "https://x.example/", null, false)]
    [InlineData("\"/opt/pop up/app\" --call 123", false, "Linux", "/opt/pop up/app", "--call 123", true)]
    [InlineData("/opt/report.ods", false, "MacOS", "/usr/bin/open", "/opt/report.ods", false)]
    [InlineData(" \"/opt/pop up/report.ods\" ", false, "Linux", "xdg-open", "/opt/pop up/report.ods", false)]
    public void PopUpLaunch_SplitsProgramFromArguments_PerPlatform(string target, bool isUrl, string platform,
        string file, string? argument, bool isCommandLine)
    {
        var plan = OperationSystemIntegrationService.BuildPlan(target, isUrl, Enum.Parse<Platform>(platform));

        Assert.Equal((file, argument, isCommandLine), (plan.FileName, plan.Argument, plan.ArgumentIsCommandLine));
    }

    [Fact]
    public async Task UpdateCheck_WithoutAFeed_SkipsQuietly()
    {
        // Default settings carry no update feed, so checking and applying must return without
        // throwing and UpdateReady must never fire.
        var service = new VelopackUpdateService(new UpdateManagerSettings(), NullLogger<VelopackUpdateService>.Instance);
        var ready = false;
        service.UpdateReady += (_, _) => ready = true;

        await service.CheckAndApplyUpdatesAsync();
        service.ApplyPendingUpdate(restart: true);

        Assert.False(ready);
    }
}
