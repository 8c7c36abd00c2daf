using System.Diagnostics;
using System.Runtime.Versioning;
using MediatR;
using Microsoft.Extensions.Logging;
using Tmds.DBus.Protocol;
using Ralneren.Csta.UniConnect.DomainServices.Configuration;
using Ralneren.Csta.UniConnect.DomainServices.Handlers;
using Ralneren.Csta.UniConnect.DomainServices.Integration;

namespace Ralneren.Csta.UniConnect.Desktop.KeyHooks;

/// <summary>
/// Offers the configured click-to-dial key press on Wayland through the XDG <b>GlobalShortcuts</b>
/// portal (org.freedesktop.portal).
/// Requires a desktop session with the portal backend running; if the portal is missing, the
/// feature logs a warning and stays inactive.
/// </summary>
/// <remarks>
/// On each activation, the current primary selection (what's highlighted on screen) is read via
/// <c>wl-paste</c> and handed to <see cref="HookActivatedEvent"/>.
/// </remarks>
[SupportedOSPlatform("linux")]
public sealed class WaylandKeyboardHook : IKeyboardHook
{
    private const string PortalService = "org.freedesktop.portal.Desktop";
    private const string PortalObjectPath = "/org/freedesktop/portal/desktop";
    private const string ShortcutsIface = "org.freedesktop.portal.GlobalShortcuts";
    private const string RequestIface = "org.freedesktop.portal.Request";
    private const string ShortcutId = "uniconnect.click_to_dial";
    private const string AppId = "dk.uni-tel.uniconnect";

    private readonly ILogger<WaylandKeyboardHook> _logger;
    private readonly IConfigurationManager _configurationManager;
    private readonly ISender _sender;

    private Connection? _connection;
    private IDisposable? _activatedSubscription;
    private string? _uniqueName;
    private string? _sessionHandle;

    public WaylandKeyboardHook(ILogger<WaylandKeyboardHook> logger, IConfigurationManager configurationManager,
        ISender sender)
    {
        _logger = logger;
        _configurationManager = configurationManager;
        _sender = sender;
    }

    public void HookKeyboard()
    {
        new Thread(() =>
        {
            try
            {
                // Blocking on the async flow is acceptable here because it runs on its own
                // background thread, not the UI thread.
                RunAsync().GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Wayland GlobalShortcuts keyboard hook terminated.");
            }
        })
        { IsBackground = true, Name = "UniConnectKeyboardHook" }
        .Start();
    }

    public void RebindHotkey()
    {
        // The portal session stays open and `handle_token` is re-salted on every call, so BindShortcutsAsync
        // re-emits Request.Response on a fresh object path; recreating the session is unnecessary.
        var session = _sessionHandle;
        // The handle is copied to a local so the check and later use see the same value even if
        // the field changes on the hook thread.
        if (_connection == null || session == null)
        {
            _logger.LogWarning("The click-to-dial hotkey was changed, but no GlobalShortcuts session is registered — the hotkey stays inactive until Uni-Connect is restarted.");
            return;
        }

        _logger.LogWarning("The click-to-dial hotkey was changed to '{hotkey}'. On Wayland the compositor owns the binding, so this is only offered as the preferred trigger — if the hotkey does not change, rebind Uni-Connect in your desktop's global-shortcut settings.",
            _configurationManager.ShortKey);

        new Thread(() =>
        {
            try
            {
                RebindAsync().GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Re-registering the Wayland global shortcut failed.");
            }
        })
        { IsBackground = true, Name = "UniConnectKeyboardRebind" }
        .Start();
    }

    /// <summary>Re-issue BindShortcuts on the open session and refresh the logged binding.</summary>
    private async Task RebindAsync()
    {
        // The binding is logged only when the portal accepted the rebind.
        if (!await BindShortcutsAsync()) return;
        await LogEffectiveBindingAsync();
    }

    private async Task RunAsync()
    {
        EnsureDesktopEntry();

        if (!await ConnectAsync()) return;
        // _sessionHandle is assigned before subscribing and binding, because the Activated filter
        // and BindShortcuts both read it.
        _sessionHandle = await CreateSessionAsync();
        if (_sessionHandle == null) return;

        // Subscribing before BindShortcuts means an activation right after binding is not lost.
        await SubscribeActivatedAsync();

        if (!await BindShortcutsAsync()) return;

        await LogEffectiveBindingAsync();

        // Keep the connection (and its signal subscription) alive for the application's lifetime.
        await Task.Delay(Timeout.Infinite);
    }

    private async Task<bool> ConnectAsync()
    {
        var address = Address.Session;
        // Without a session bus address no portal can be reached, so setup stops before any
        // connection attempt.
        if (string.IsNullOrEmpty(address))
        {
            _logger.LogWarning("No D-Bus session bus available (DBUS_SESSION_BUS_ADDRESS unset). The click-to-dial hotkey is inactive on this Wayland session.");
            return false;
        }

        try
        {
            _connection = new Connection(address);
            await _connection.ConnectAsync();
            // The unique name is kept for building request paths and is set only after a
            // successful connect.
            _uniqueName = _connection.UniqueName;
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not connect to the D-Bus session bus; click-to-dial hotkey inactive.");
            return false;
        }
    }

    private async Task<string?> CreateSessionAsync()
    {
        var handleToken = NewToken();
        var sessionHandleToken = NewToken();

        var writer = _connection!.GetMessageWriter();
        writer.WriteMethodCallHeader(destination: PortalService, path: PortalObjectPath,
            @interface: ShortcutsIface, member: "CreateSession", signature: "a{sv}");
        WriteVardict(ref writer,
            ("handle_token", handleToken),
            ("session_handle_token", sessionHandleToken));

        var message = writer.CreateMessage();
        // The message is created before the writer is disposed; the writer is not used after that.
        writer.Dispose();
        var results = await AwaitResponseAsync(handleToken, message, "CreateSession", TimeSpan.FromSeconds(60));
        if (results == null)
        {
            _logger.LogWarning("GlobalShortcuts CreateSession did not succeed; click-to-dial hotkey inactive.");
            return null;
        }

        // A successful response without session_handle is treated as failure, and the hotkey stays
        // inactive.
        if (results.TryGetValue("session_handle", out var handle))
        {
            var sessionHandle = handle.GetString();
            _logger.LogInformation("GlobalShortcuts session created.");
            return sessionHandle;
        }

        _logger.LogWarning("GlobalShortcuts CreateSession response carried no session_handle.");
        return null;
    }

    private async Task<bool> BindShortcutsAsync()
    {
        var handleToken = NewToken();
        var trigger = ToPortalTrigger(_configurationManager.ShortKey);

        var writer = _connection!.GetMessageWriter();
        writer.WriteMethodCallHeader(destination: PortalService, path: PortalObjectPath,
            @interface: ShortcutsIface, member: "BindShortcuts", signature: "oa(sa{sv})sa{sv}");

        // Only reached after CreateSessionAsync stored a handle, so the null-forgiving operator
        // holds for both callers.
        writer.WriteObjectPath(_sessionHandle!);
        var shortcuts = writer.WriteArrayStart(DBusType.Struct);
        writer.WriteStructureStart();
        writer.WriteString(ShortcutId);
        WriteVardict(ref writer,
            ("description", "Uni-Connect: ring det markerede nummer op"),
            ("preferred_trigger", trigger));
        writer.WriteArrayEnd(shortcuts);

        // Empty parent_window.
        writer.WriteString(string.Empty);

        // Options: { handle_token: ts }
        WriteVardict(ref writer, ("handle_token", handleToken));

        var message = writer.CreateMessage();
        writer.Dispose();
        // The longer timeout leaves room for the user to answer the portal's shortcut dialog;
        // CreateSession and ListShortcuts use 60 seconds.
        var results = await AwaitResponseAsync(handleToken, message, "BindShortcuts", TimeSpan.FromMinutes(5));
        if (results == null)
        {
            _logger.LogWarning("GlobalShortcuts BindShortcuts was declined or did not complete. The click-to-dial hotkey is not registered; bind it in your desktop's shortcut settings.");
            return false;
        }

        _logger.LogInformation("Registered click-to-dial global shortcut (suggested trigger '{trigger}').", trigger);
        return true;
    }

    /// <summary>
    /// Logs the binding the compositor/portal actually has for the click-to-dial shortcut. The
    /// <c>preferred_trigger</c> is only a suggestion, so logging the effective trigger here is what makes the
    /// result explainable. Best-effort: any failure just logs at Debug.
    /// </summary>
    private async Task LogEffectiveBindingAsync()
    {
        try
        {
            var handleToken = NewToken();

            var writer = _connection!.GetMessageWriter();
            writer.WriteMethodCallHeader(destination: PortalService, path: PortalObjectPath,
                @interface: ShortcutsIface, member: "ListShortcuts", signature: "oa{sv}");
            writer.WriteObjectPath(_sessionHandle!);
            WriteVardict(ref writer, ("handle_token", handleToken));

            var message = writer.CreateMessage();
            writer.Dispose();
            var results = await AwaitResponseAsync(handleToken, message, "ListShortcuts", TimeSpan.FromSeconds(60));
            // A declined or timed-out listing logs nothing here; only an exception reaches the
            // Debug log.
            if (results != null && results.TryGetValue("shortcuts", out var shortcuts))
            {
                _logger.LogInformation("Effective global shortcut binding: {shortcuts}", shortcuts.ToString());
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not list the effective global-shortcut binding.");
        }
    }

    private async Task SubscribeActivatedAsync()
    {
        var rule = new MatchRule
        {
            Type = MessageType.Signal,
            Sender = PortalService,
            Path = PortalObjectPath,
            Interface = ShortcutsIface,
            Member = "Activated"
        };

        _activatedSubscription = await _connection!.AddMatchAsync<(string ObjectPath, string ShortcutId)>(
            rule,
            ReadActivated,
            (ex, value, _, _) =>
            {
                if (ex != null)
                {
                    _logger.LogWarning(ex, "Error handling GlobalShortcuts Activated signal.");
                    return;
                }

                // Activated is matched for the whole portal interface, so signals for other
                // sessions or shortcut ids are ignored here. This comparison needs _sessionHandle
                // to be set before the subscription exists.
                if (value.Item1 != _sessionHandle || value.Item2 != ShortcutId) return;
                OnHotkeyActivated();
            });
    }

    private void OnHotkeyActivated()
    {
        var selection = ReadPrimarySelection();
        _logger.LogInformation("Hotkey activated, selection: {data}", selection);

        _sender.Send(new HookActivatedEvent(selection));
    }

    /// <summary>
    /// The current primary selection (what's highlighted on screen), read via wl-clipboard.
    /// Falls back to the regular clipboard if PRIMARY is empty.
    /// </summary>
    private string ReadPrimarySelection()
    {
        var primary = RunCapture("wl-paste", "--primary", "--no-newline");
        if (!string.IsNullOrEmpty(primary))
            return primary;

        // Never returns null, so HookActivatedEvent always receives a string, possibly empty.
        return RunCapture("wl-paste", "--no-newline") ?? string.Empty;
    }

    private string? RunCapture(string fileName, params string[] arguments)
    {
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = fileName,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            foreach (var arg in arguments)
                startInfo.ArgumentList.Add(arg);

            using var process = Process.Start(startInfo);
            if (process == null) return null;

            // Standard output is read while we wait, so a child that fills the pipe cannot block,
            // and one that stalls with its output open cannot hold us past the timeout.
            var output = process.StandardOutput.ReadToEndAsync();
            // After 5000 ms the child is killed and treated as giving no output.
            if (!process.WaitForExit(5000))
            {
                try { process.Kill(); } catch { /* best effort */ }
                return null;
            }

            // A non-zero exit yields null, which lets ReadPrimarySelection fall back to the
            // regular clipboard.
            return process.ExitCode == 0 ? output.Result : null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not run '{tool}' to read the selection. Is wl-clipboard installed?", fileName);
            return null;
        }
    }

    /// <summary>
    /// Makes sure there's an installed <c>.desktop</c> file that maps to the application's Wayland
    /// <c>app_id</c>, pointing at the current process path. The file is rewritten whenever its content
    /// differs. Best-effort; failures are logged at Debug.
    /// </summary>
    private void EnsureDesktopEntry()
    {
        try
        {
            var processPath = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(processPath)) return;

            var dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            // An unset or blank XDG_DATA_HOME falls back to ~/.local/share.
            if (string.IsNullOrWhiteSpace(dataHome))
                dataHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");

            var applicationsDir = Path.Combine(dataHome, "applications");
            // CreateDirectory does nothing if the directory already exists.
            Directory.CreateDirectory(applicationsDir);

            var desktopFile = Path.Combine(applicationsDir, $"{AppId}.desktop");
            // Backslashes are doubled before quotes are escaped; otherwise the backslash added for
            // a quote would itself be doubled. For example, /opt/a"b becomes /opt/a\"b inside the
            // quoted Exec value.
            var exec = processPath.Replace("\\", "\\\\").Replace("\"", "\\\"");

            var content =
                "[Desktop Entry]\n" +
                "Type=Application\n" +
                "Name=Uni-Connect\n" +
                "Comment=Uni-Connect CTI\n" +
                $"Exec=\"{exec}\"\n" +
                "Terminal=false\n" +
                $"StartupWMClass={AppId}\n" +
                "Categories=Network;Telephony;\n";

            // The file is written only when missing or different, so update-desktop-database runs
            // only after a real change, not on every start.
            if (!File.Exists(desktopFile) || File.ReadAllText(desktopFile) != content)
            {
                File.WriteAllText(desktopFile, content);
                _logger.LogInformation("Wrote primary desktop entry to {path}", desktopFile);
                RunCapture("update-desktop-database", applicationsDir);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not write the primary desktop entry.");
        }
    }

    /// <summary>
    /// Subscribes to the portal <c>Request.Response</c> signal on the predictable request path, then invokes
    /// <paramref name="message"/>, returning the response vardict — or <c>null</c> if the request was declined,
    /// timed out, or the method call itself failed.
    /// </summary>
    private async Task<Dictionary<string, VariantValue>?> AwaitResponseAsync(string handleToken, MessageBuffer message, string operation,
        TimeSpan timeout)
    {
        // The request path is derived from our unique bus name and the handle_token we send in the
        // options. That lets the Response signal be matched without waiting for the handle
        // returned by the call.
        var requestPath = RequestPathFor(handleToken);
        // Continuations run asynchronously, so the awaiting code does not resume inline on the
        // connection's signal-dispatch callback.
        var completion = new TaskCompletionSource<Dictionary<string, VariantValue>?>(TaskCreationOptions.RunContinuationsAsynchronously);

        var rule = new MatchRule
        {
            Type = MessageType.Signal,
            Sender = PortalService,
            Path = requestPath,
            Interface = RequestIface,
            Member = "Response"
        };

        // The match is registered before the method call is sent, so a Response that the portal
        // emits right after replying cannot arrive before anyone listens for it. Disposing the
        // subscription on return drops the match again, so each request leaves no listener behind.
        using var subscription = await _connection!.AddMatchAsync<(uint Response, Dictionary<string, VariantValue> Results)>(
            rule,
            ReadResponse,
            (ex, value, _, _) =>
            {
                if (ex != null)
                {
                    completion.TrySetException(ex);
                    return;
                }

                // Response code 0 = success; 1 = cancelled by user; 2 = other/failure.
                completion.TrySetResult(value.Response == 0 ? value.Results : null);
            });

        try
        {
            // This call only returns the Request object handle. The actual outcome arrives later
            // as the Request.Response signal awaited below.
            await _connection.CallMethodAsync(message);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "GlobalShortcuts {operation} call failed — the portal or its GlobalShortcuts backend may be unavailable on this desktop. Click-to-dial hotkey inactive.", operation);
            return null;
        }

        using var timeoutCts = new CancellationTokenSource(timeout);
        // A timeout resolves to null, the same as a declined or failed request, so callers treat
        // all three alike. TrySetResult makes a late signal after the timeout a no-op.
        using var _ = timeoutCts.Token.Register(() => completion.TrySetResult(null));

        return await completion.Task;
    }

    private static (uint Response, Dictionary<string, VariantValue> Results) ReadResponse(Message message, object? state)
    {
        var reader = message.GetBodyReader();
        var response = reader.ReadUInt32();
        var results = reader.ReadDictionaryOfStringToVariantValue();
        return (response, results);
    }

    private static (string ObjectPath, string ShortcutId) ReadActivated(Message message, object? state)
    {
        var reader = message.GetBodyReader();
        var objectPath = reader.ReadObjectPathAsString();
        var shortcutId = reader.ReadString();
        // Remaining args: `timestamp`, `options` — not needed here.
        return (objectPath, shortcutId);
    }

    /// <summary>
    /// Predictable per-request object path, given our unique D-Bus name and the same token passed in options:
    /// <c>/org/freedesktop/portal/desktop/request/SENDER/TOKEN</c>, where SENDER is the unique name without
    /// the leading ':' and with '.' replaced by '_'.
    /// </summary>
    private string RequestPathFor(string token)
    {
        // For example, the unique name ":1.42" becomes "1_42", giving
        // /org/freedesktop/portal/desktop/request/1_42/uc_….
        var sender = _uniqueName!.TrimStart(':').Replace('.', '_');
        return $"/org/freedesktop/portal/desktop/request/{sender}/{token}";
    }

    /// <summary>
    /// The token is "uc_" plus 32 hex digits with no hyphens, e.g. "uc_3f2a…". It stays within the
    /// letters, digits and underscore allowed in an object path element, which RequestPathFor
    /// relies on.
    /// </summary>
    private static string NewToken() => "uc_" + Guid.NewGuid().ToString("N");

    /// <summary>
    /// Every value is written as a string variant, so this helper only fits options whose values
    /// are all strings.
    /// </summary>
    private static void WriteVardict(ref MessageWriter writer, params (string Key, string Value)[] entries)
    {
        var dictionary = writer.WriteDictionaryStart();
        foreach (var (key, value) in entries)
        {
            writer.WriteDictionaryEntryStart();
            writer.WriteString(key);
            writer.WriteVariantString(value);
        }
        writer.WriteDictionaryEnd(dictionary);
    }

    /// <summary>
    /// Maps the app's Avalonia-style shortcut (e.g. <c>CTRL+F2</c>, <c>F2</c>) to a Shortcuts-spec
    /// trigger string (e.g. <c>CTRL+F2</c>, fallback <c>F2</c>).
    /// </summary>
    private static string ToPortalTrigger(string shortKey)
    {
        // Only a leading "CTRL+" is recognised as a modifier, case-insensitively. Any other prefix
        // stays in keyName and falls to the default.
        var ctrl = shortKey.StartsWith("CTRL+", StringComparison.OrdinalIgnoreCase);
        var keyName = ctrl ? shortKey["CTRL+".Length..] : shortKey;

        // Unknown keys map to F2, so "ALT+F3" yields "F2" and "ctrl+x" yields "CTRL+F2". Letters
        // are sent in lower case, so "ctrl+d" yields "CTRL+d".
        var key = keyName.ToUpperInvariant() switch
        {
            "F2" => "F2",
            "F3" => "F3",
            "F4" => "F4",
            "F5" => "F5",
            "F6" => "F6",
            "F7" => "F7",
            "F8" => "F8",
            "F9" => "F9",
            "F10" => "F10",
            "F11" => "F11",
            "F12" => "F12",
            "D" => "d",
            "R" => "r",
            "T" => "t",
            "U" => "u",
            _ => "F2"
        };

        return ctrl ? $"CTRL+{key}" : key;
    }
}
