/*
 * Bridges a call-control hub connection to the application's MediatR pipeline. Connection
 * lifecycle callbacks publish ConnectionStateUpdatedEvent, and call events publish
 * CallStateUpdatedEvent with caller-entered inputs for a screen pop. Caller inputs seen on a
 * Delivered event are cached by global call linkage id, so a later Established event for the same
 * call can reuse them, and the entry is dropped when the connection clears. Each access token is
 * drawn from the authentication service. A session-expired failure cancels the session token, and
 * the next ConnectWithRetry calls DisposeAsync and starts a fresh token source.
 */
using MediatR;
using Microsoft.Extensions.Logging;
using Ralneren.Csta.Standard.Events;
using Ralneren.Csta.Standard.Requests;
using Ralneren.Csta.Standard.Shared;
using Ralneren.Csta.Standard.Shared.PrivateData;
using Ralneren.Csta.SignalR.Client;
using Ralneren.Csta.UniConnect.DomainServices.Configuration;
using Ralneren.Csta.UniConnect.DomainServices.Handlers;
using Ralneren.Csta.UniConnect.DomainServices.Integration;
using Ralneren.Csta.UniConnect.Domain;
using Ralneren.Csta.UniConnect.Domain.Exceptions;

namespace Ralneren.Csta.UniConnect.Integration.Csta;

public sealed class CstaClient : BaseCstaSignalRClient, ICstaClient
{
    private readonly ILogger<CstaClient> _logger;
    private readonly IConfigurationManager _configurationManager;
    private readonly IAuthenticationService _authenticationService;
    private readonly ISender _sender;

    /// <summary>
    /// Caller inputs keyed by GlobalCallLinkageId: Delivered writes them, Established reads them as
    /// a fallback, and ConnectionCleared removes them.
    /// </summary>
    private readonly Dictionary<string, CstaStringKeyValuePair[]> _userInputDictionary = new();
    /// <summary>
    /// Token handed to ConnectWithRetryAsync. GetAccessToken cancels it on session expiry, and
    /// ConnectWithRetry replaces it because a cancelled source cannot be reset.
    /// </summary>
    private CancellationTokenSource _sessionCancellation = new();

    public CstaClient(
        ILogger<CstaClient> logger,
        ISignalRHubConnectionFactory connectionFactory,
        IConfigurationManager configurationManager,
        IAuthenticationService authenticationService,
            IOperationSystemIntegrationService opsService,
        ISender sender) : base(connectionFactory)
    {
        _logger = logger;
        _configurationManager = configurationManager;
        _authenticationService = authenticationService;
        _sender = sender;
    }

    public override async Task OnClosed(Exception exception)
    {
        _logger.LogInformation("CstaClient connection closed.");
        await _sender.Send(new ConnectionStateUpdatedEvent(ConnectionStatus.ConnectionClosed));
    }

    public override async Task OnReconnected(string connectionId)
    {
        _logger.LogInformation("CstaClient reconnected.");
        await _sender.Send(new ConnectionStateUpdatedEvent(ConnectionStatus.Connected));
        // The monitor for the configured extension is requested again after every automatic
        // reconnect.
        await MonitorDevice();
    }

    public override async Task OnReconnecting(Exception exception)
    {
        _logger.LogWarning($"CstaClient reconnecting. Error was: {exception.Message}");
        await _sender.Send(new ConnectionStateUpdatedEvent(ConnectionStatus.Connecting));
    }

    public override Task ConnectionCleared(ConnectionClearedEvent message)
    {
        // Remove does nothing when the call never had cached inputs.
        _userInputDictionary.Remove(message.CallLinkageData.GlobalCallData.GlobalCallLinkageId);
        return Task.CompletedTask;
    }

    public override async Task Delivered(DeliveredEvent message)
    {
        _logger.LogInformation("DeliveredEvent received");

        // Inputs are cached before the PopUpOnAnswer check, so answer-mode pops can still find
        // them when the Established event carries none.
        if (message.PrivateData?.UserInputs != null)
            _userInputDictionary[message.CallLinkageData.GlobalCallData.GlobalCallLinkageId] =
                message.PrivateData.UserInputs;

        // In answer mode the pop comes from Established instead, so a ringing call publishes
        // nothing here.
        if (_configurationManager.PopUpOnAnswer)
            return;

        // With pop on ring, a Delivered whose private data names the AnswerCall request type would
        // repeat the pop already sent when the call rang.
        if (IsAnswerCallLeg(message))
        {
            _logger.LogInformation(
                "DeliveredEvent ignored: it is the AnswerCall leg of a call that was delivered when it rang");
            return;
        }

        var privateData = GetPrivateData(message.PrivateData?.UserInputs);

        await _sender.Send(new CallStateUpdatedEvent(
            message.Connection.DeviceId,
            message.CallingDevice.DeviceIdentifier,
            message.CalledDevice.DeviceIdentifier,
            message.NetworkCalledDevice.DeviceIdentifier,
            message.LastRedirectionDevice?.DeviceIdentifier,
            privateData));
    }

    public override async Task Established(EstablishedEvent message)
    {
        _logger.LogInformation("EstablishedEvent received");

        // Established publishes only in answer mode; otherwise Delivered has already popped.
        if (_configurationManager.PopUpOnAnswer)
        {
            var userInputs = message.PrivateData?.UserInputs;

            // Example: a Delivered for linkage id X stored inputs {account: 42}, and an
            // Established for X with no private inputs picks them up here. A miss leaves
            // userInputs null, which gives an empty dictionary.
            if (message.PrivateData?.UserInputs == null &&
                message.CallLinkageData?.GlobalCallData?.GlobalCallLinkageId != null)
                _userInputDictionary.TryGetValue(
                    message.CallLinkageData.GlobalCallData.GlobalCallLinkageId,
                    out userInputs);

            var privateData = GetPrivateData(userInputs);

            await _sender.Send(new CallStateUpdatedEvent(
                message.EstablishedConnection.DeviceId,
                message.CallingDevice.DeviceIdentifier,
                message.CalledDevice.DeviceIdentifier,
                message.NetworkCalledDevice.DeviceIdentifier,
                message.LastRedirectionDevice?.DeviceIdentifier,
                privateData));
        }
    }

    public override async Task MonitorStarted(MonitorStartedEvent message)
    {
        _logger.LogInformation("MonitorStartedEvent received for {deviceId}", message.MonitoredConnection.DeviceId);

        await _sender.Send(new ConnectionStateUpdatedEvent(ConnectionStatus.Monitoring));
    }

    public async Task<bool> ConnectWithRetry()
    {
        // An expired session is not retried: it reports Disconnected and returns false until Login
        // clears the flag.
        if (_authenticationService.IsSessionExpired)
        {
            _logger.LogWarning("CstaClient not connecting: the login session has expired.");
            await _sender.Send(new ConnectionStateUpdatedEvent(ConnectionStatus.Disconnected));
            return false;
        }

        // This is set when GetAccessToken saw SessionExpiredException on an earlier attempt. The
        // old connection is disposed and a fresh token source is created before trying again.
        if (_sessionCancellation.IsCancellationRequested)
        {
            await DisposeAsync();
            _sessionCancellation = new CancellationTokenSource();
        }

        await _sender.Send(new ConnectionStateUpdatedEvent(ConnectionStatus.Connecting));

        var isConnected = await ConnectWithRetryAsync(GetAccessToken, _sessionCancellation.Token);

        if (isConnected)
        {
            _logger.LogInformation("CstaClient connected.");
            await _sender.Send(new ConnectionStateUpdatedEvent(ConnectionStatus.Connected));
        }
        else
        {
            await _sender.Send(new ConnectionStateUpdatedEvent(ConnectionStatus.Disconnected));
        }

        return isConnected;
    }

    public async Task MakeCall(string calledDeviceId)
    {
        // The caller is always the configured extension, and calledDeviceId is sent as the
        // directory number.
        var callerDeviceId = _configurationManager.Extension;

        try
        {
            _logger.LogInformation($"Sending MakeCall request. Caller: {callerDeviceId}, Called: {calledDeviceId}");
            await MakeCall(new MakeCallRequest
            {
                CallingDevice = callerDeviceId,
                CalledDirectoryNumber = calledDeviceId,
                PrivateData = new RequestResponsePrivateData
                {
                    RequestId = CreateRequestId($"makecall-{callerDeviceId}-to-{calledDeviceId}")
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"An error occured while calling {calledDeviceId} from {callerDeviceId}");
            throw;
        }
    }

    public async Task MonitorDevice()
    {
        await MonitorStart(new MonitorStartRequest
        {
            MonitorObject = new MonitorObject
            {
                DeviceObject = _configurationManager.Extension
            },
            PrivateData = new RequestResponsePrivateData
            {
                RequestId = CreateRequestId($"monitorstart-{_configurationManager.Extension}")
            }
        });
    }

    /// <summary>
    /// Passed to the hub as the access token provider, so every token request goes through the
    /// authentication service's refresh logic.
    /// </summary>
    private async Task<string> GetAccessToken()
    {
        try
        {
            return await _authenticationService.GetAccessToken();
        }
        catch (SessionExpiredException)
        {
            // Cancelling the token passed to ConnectWithRetryAsync marks the session for
            // replacement on the next ConnectWithRetry. Rethrowing fails this token request.
            _sessionCancellation.Cancel();
            throw;
        }
    }

    private string CreateRequestId(string signature)
    {
        // A fresh GUID makes each id unique even for repeated requests, for example
        // uniconnect-monitorstart-201- followed by a GUID.
        return $"uniconnect-{signature}-{Guid.NewGuid()}";
    }

    private static bool IsAnswerCallLeg(DeliveredEvent message)
    {
        // The comparison ignores case, and the result is false when the private data or its
        // request type is null.
        return string.Equals(
            message.PrivateData?.CstaCallRequestType,
            "AnswerCall",
            StringComparison.OrdinalIgnoreCase);
    }

    private Dictionary<string, string> GetPrivateData(CstaStringKeyValuePair[]? userInputs)
    {
        // No inputs yields an empty map rather than null. Keys must be distinct, because
        // ToDictionary throws on a repeated key.
        if (userInputs is null)
            return new Dictionary<string, string>();

        return userInputs.ToDictionary(x => x.Key, x => x.Value);
    }

    public async Task CloseConnection()
    {
        // Disconnected is published before disposing, so listeners are updated even if disposal
        // fails.
        await _sender.Send(new ConnectionStateUpdatedEvent(ConnectionStatus.Disconnected));

        await DisposeAsync();
    }
}
