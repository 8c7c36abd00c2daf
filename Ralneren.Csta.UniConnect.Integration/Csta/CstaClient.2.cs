/*
 * Bridges CSTA hub callbacks and outgoing CSTA requests to MediatR. Connection lifecycle
 * callbacks, ConnectWithRetry and CloseConnection each send a ConnectionStateUpdatedEvent, and a
 * reconnect also asks again to monitor the configured extension. Delivered stores a call's user
 * inputs under its global call linkage id, Established reads them back when its own event carries
 * none, and ConnectionCleared removes them. The PopUpOnAnswer setting decides whether Delivered or
 * Established sends the CallStateUpdatedEvent, so each call sends it from only one of the two.
 * Outgoing requests carry a request id built from a readable signature and a fresh GUID.
 */
using MediatR;
using Microsoft.Extensions.Logging;
using Ralneren.Csta.SignalR.Client;
using Ralneren.Csta.Standard.Events;
using Ralneren.Csta.Standard.Requests;
using Ralneren.Csta.Standard.Shared;
using Ralneren.Csta.UniConnect.Domain;
using Ralneren.Csta.UniConnect.DomainServices.Configuration;
using Ralneren.Csta.UniConnect.DomainServices.Handlers;
using Ralneren.Csta.UniConnect.DomainServices.Integration;

namespace Ralneren.Csta.UniConnect.Integration.Csta;

public sealed class CstaClient : BaseCstaSignalRClient, ICstaClient
{
    private readonly ILogger<CstaClient> _logger;
    private readonly IConfigurationManager _configurationManager;
    private readonly IAuthenticationService _authenticationService;
    private readonly ISender _sender;
    /// <summary>
    /// Keyed by global call linkage id. Only this class's call-event handlers touch it, so its
    /// contents follow the order in which Delivered, Established and ConnectionCleared arrive.
    /// </summary>
    private readonly Dictionary<string, CstaStringKeyValuePair[]> _userInputDictionary = [];

    public CstaClient(
        ILogger<CstaClient> logger,
        ISignalRHubConnectionFactory connectionFactory,
        IConfigurationManager configurationManager,
        IAuthenticationService authenticationService,
        IOperationSystemIntegrationService opsService,
        ISender sender
        )
        : base(connectionFactory)
    {
        _logger = logger;
        _configurationManager = configurationManager;
        _authenticationService = authenticationService;
        _sender = sender;
    }

    public override async Task OnClosed(Exception exception)
    {
        _logger.LogInformation("CstaClient connection closed.");
        // Closed is a status of its own, separate from the Disconnected status sent by
        // CloseConnection and by a failed ConnectWithRetry.
        await _sender.Send(new ConnectionStateUpdatedEvent(ConnectionStatus.Closed));
    }

    public override async Task OnReconnected(string connectionId)
    {
        _logger.LogInformation("CstaClient reconnected.");
        await _sender.Send(new ConnectionStateUpdatedEvent(ConnectionStatus.Connected));
        // Connected is published first, then monitoring of the configured extension is requested
        // again on the reconnected connection.
        await MonitorDevice();
    }

    public override async Task OnReconnecting(Exception exception)
    {
        _logger.LogWarning("CstaClient reconnecting. Error was: {Message}", exception.Message);
        await _sender.Send(new ConnectionStateUpdatedEvent(ConnectionStatus.Connecting));
    }

    public override Task ConnectionCleared(ConnectionClearedEvent message)
    {
        // Dictionary.Remove on an absent key returns false without throwing, so clearing a call
        // that never had cached inputs is harmless.
        _userInputDictionary.Remove(message.CallLinkageData.GlobalCallData.GlobalCallLinkageId);
        return Task.CompletedTask;
    }

    public override async Task Delivered(DeliveredEvent message)
    {
        _logger.LogInformation("DeliveredEvent received");

        // Only deliveries that carry inputs are cached. A later delivery without inputs leaves an
        // earlier entry in place.
        if (message.PrivateData?.UserInputs != null)
        {
            // A second delivery for the same linkage id, before it is cleared, replaces the inputs.
            _userInputDictionary[message.CallLinkageData.GlobalCallData.GlobalCallLinkageId] = message.PrivateData.UserInputs;
        }

        // Example: with PopUpOnAnswer false, this handler sends the update and Established sends
        // nothing; with it true, this handler only caches and Established sends the update.
        if (!_configurationManager.PopUpOnAnswer)
        {
            // Null inputs become an empty dictionary, so the event never gets a null.
            var userInputs = GetPrivateData(message.PrivateData?.UserInputs);
            await _sender.Send(new CallStateUpdatedEvent(
                        message.Connection.DeviceId,
                        message.CallingDevice.DeviceIdentifier,
                        message.CalledDevice.DeviceIdentifier,
                        message.NetworkCalledDevice.DeviceIdentifier,
                        message.LastRedirectionDevice?.DeviceIdentifier,
                        userInputs));
        }
    }

    public override async Task Established(EstablishedEvent message)
    {
        _logger.LogInformation("EstablishedEvent received");

        if (_configurationManager.PopUpOnAnswer)
        {
            var userInputs = message.PrivateData?.UserInputs;

            // Inputs on the established event take precedence; the cache is only a fallback for
            // when they are absent.
            if (message.PrivateData?.UserInputs is null)
            {
                // A null key would make the dictionary lookup throw ArgumentNullException, so the
                // lookup is skipped and userInputs stays null.
                if (message.CallLinkageData?.GlobalCallData?.GlobalCallLinkageId is not null)
                {
                    // When the id is not cached, TryGetValue sets userInputs to null, which
                    // GetPrivateData turns into an empty dictionary.
                    _userInputDictionary.TryGetValue(message.CallLinkageData.GlobalCallData.GlobalCallLinkageId, out userInputs);
                }
            }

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

    public override Task MonitorStarted(MonitorStartedEvent message)
    {
        _logger.LogInformation("MonitorStartedEvent received for {deviceId}", message.MonitoredConnection.DeviceId);
        return Task.CompletedTask;
    }

    public async Task<bool> ConnectWithRetry()
    {
        // Connecting is announced before the attempt, and the result then picks Connected or
        // Disconnected.
        await _sender.Send(new ConnectionStateUpdatedEvent(ConnectionStatus.Connecting));
        // The token getter is passed as a delegate, not as a token value.
        bool isConnected = await ConnectWithRetryAsync(_authenticationService.GetAccessToken);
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
        // The calling device is always the configured extension; the argument only fills
        // CalledDirectoryNumber.
        string callerDeviceId = _configurationManager.Extension;

        try
        {
            _logger.LogInformation($"Sending MakeCall request. Caller: {callerDeviceId}, Called: {calledDeviceId}");

            // Example: extension 1001 calling 2002 produces a request id
            // "uniconnect-makecall-1001-to-2002-" followed by a GUID.
            var request = new MakeCallRequest()
            {
                CallingDevice = callerDeviceId,
                CalledDirectoryNumber = calledDeviceId,
                PrivateData = new RequestResponsePrivateData
                {
                    RequestId = CreateRequestId($"makecall-{callerDeviceId}-to-{calledDeviceId}")
                }
            };

            await MakeCall(request);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, $"An error occured while calling {calledDeviceId} from {callerDeviceId}");
            // The error is logged here and then rethrown, so the caller still receives the
            // exception.
            throw;
        }
    }

    public async Task MonitorDevice()
    {
        await MonitorStart(new MonitorStartRequest()
        {
            MonitorObject = new MonitorObject()
            {
                DeviceObject = _configurationManager.Extension
            },
            PrivateData = new RequestResponsePrivateData
            {
                RequestId = CreateRequestId($"monitorstart-{_configurationManager.Extension}")
            }
        });
    }

    private string CreateRequestId(string signature)
    {
        // The GUID keeps ids distinct even when the same request is sent twice with identical
        // arguments.
        return $"uniconnect-{signature}-{Guid.NewGuid()}";
    }

    private Dictionary<string, string> GetPrivateData(CstaStringKeyValuePair[]? userInputs)
    {
        if (userInputs is null)
        {
            return [];
        }

        // A repeated key in the inputs makes ToDictionary throw ArgumentException, and that
        // exception propagates out of Delivered or Established.
        return userInputs.ToDictionary(x => x.Key, x => x.Value);
    }

    public async Task CloseConnection()
    {
        // The Disconnected status is published before the connection is disposed.
        await _sender.Send(new ConnectionStateUpdatedEvent(ConnectionStatus.Disconnected));
        await DisposeAsync();
    }
}
