/*
 * Handles each call state update that is addressed to the monitored device. It picks a popup
 * template based on the caller number, fills its placeholders with URL-encoded values, and then
 * opens the result in the browser or runs it in the shell. Which template is used depends on the
 * number: an empty number or "anonymous" gives PopUpSup, 1 to 7 characters gives PopUpInt, and 8
 * or more gives PopUp for the "custom" integration or a template fetched from the third-party
 * client otherwise. Any exception is logged and not rethrown.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MediatR;
using Microsoft.Extensions.Logging;
using Ralneren.Csta.UniConnect.DomainServices.Configuration;
using Ralneren.Csta.UniConnect.DomainServices.Integration;

namespace Ralneren.Csta.UniConnect.DomainServices.Handlers;

public sealed class CallStateUpdatedEventHandler : IRequestHandler<CallStateUpdatedEvent>
{
    private readonly ILogger<CallStateUpdatedEventHandler> _logger;
    private readonly IAppState _appState;
    private readonly IThirdPartyClient _thirdPartyClient;
    private readonly IConfigurationManager _configurationManager;
    private readonly IOperationSystemIntegrationService _opsService;

    public CallStateUpdatedEventHandler(
        ILogger<CallStateUpdatedEventHandler> logger,
        IAppState appState,
        IThirdPartyClient thirdPartyClient,
        IConfigurationManager configurationManager,
        IOperationSystemIntegrationService opsService)
    {
        _logger = logger;
        _appState = appState;
        _thirdPartyClient = thirdPartyClient;
        _configurationManager = configurationManager;
        _opsService = opsService;
    }

    public async Task Handle(CallStateUpdatedEvent request, CancellationToken cancellationToken = default)
    {
        try
        {
            // Events where the called device differs from the own device are ignored without
            // logging.
            if (request.CalledDeviceId == request.DeviceId)
            {
                _logger.LogInformation("Handling call event from {callingDeviceId} to {calledDeviceId} via {networkCalledDevice}", request.CallingDeviceId, request.CalledDeviceId, request.NetworkCalledDevice);

                string number = request.CallingDeviceId;
                string url = await GetUrl(number);

                // An empty template means nothing is configured for this case, or the integration
                // returned nothing. In both cases nothing is opened.
                if (string.IsNullOrEmpty(url))
                {
                    _logger.LogInformation("PopUp information not set correctly. Data: '" + number + "'");
                    return;
                }
                else
                {
                    bool openInBrowser = url.ToLower().StartsWith("http");

                    // GetUrl has already classified the raw number by its length; formatting only
                    // affects the values inserted into the template.
                    number = FormatNumber(number);

                    // Each value is escaped with Uri.EscapeDataString, so "+4930" is inserted as
                    // "%2B4930". A null LastRedirectDevice becomes an empty value.
                    url = url.Replace("$$ANI$$", EncodeValue(number));
                    url = url.Replace("$$BNI$$", EncodeValue(FormatNumber(request.NetworkCalledDevice)));
                    url = url.Replace("$$LNI$$", EncodeValue(FormatNumber(request.LastRedirectDevice ?? string.Empty)));

                    foreach (var privateData in request.PrivateData)
                    {
                        // Keys are uppercased, so a key "crmId" fills "$$CRMID$$". The replacement
                        // itself is case-sensitive, so "$$crmid$$" stays unchanged.
                        url = url.Replace("$$" + privateData.Key.ToUpper() + "$$", EncodeValue(privateData.Value));
                    }

                    if (openInBrowser)
                    {
                        _logger.LogInformation("Open url in browser: " + url);
                        _opsService.ExecuteInBrowser(url);
                    }
                    else
                    {
                        url = url.Replace("file://", "").Replace("FILE://", "");
                        _logger.LogInformation("Execute file: " + url);
                        _opsService.ExecuteInShell(url);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error while handling event: " + ex.Message);
        }
    }

    private static string EncodeValue(string? value)
    {
        return Uri.EscapeDataString(value ?? string.Empty);
    }

    /// <summary>
    /// Reads both flags from the configuration manager on every call. A leading 0 is removed when
    /// RemoveLeadingZero is false, and then 00 becomes +. For example, "00493012" becomes "0493012"
    /// and stays that way when RemoveLeadingZero is false, but becomes "+493012" when it is true
    /// and Convert002Plus is true.
    /// </summary>
    private string FormatNumber(string number)
    {
        if (!_configurationManager.RemoveLeadingZero && number.StartsWith("0"))
        {
            number = number.Substring(1);
        }
        if (_configurationManager.Convert002Plus && number.StartsWith("00"))
        {
            number = "+" + number.Substring(2);
        }
        return number;
    }

    private async Task<string> GetUrl(string number)
    {
        // A null or empty number and "anonymous" in any casing both use the hidden-number
        // template.
        if (string.IsNullOrEmpty(number))
        {
            return _configurationManager.PopUpSup;
        }
        if (number.ToLower() == "anonymous")
        {
            return _configurationManager.PopUpSup;
        }
        // For example, "1234" (4 characters) is treated as internal, and "030123456" (9
        // characters) goes to the external branch.
        if (number.Length > 0 && number.Length < 8)
        {
            return _configurationManager.PopUpInt;
        }
        if (number.Length > 7)
        {
            // The comparison is exact and case-sensitive, so only "custom" uses the configured
            // PopUp template.
            if (_appState.Integration == "custom")
            {
                return _configurationManager.PopUp;
            }

            return await GetPopUpFromIntegration(number);
        }
        return string.Empty;
    }

    private async Task<string> GetPopUpFromIntegration(string number)
    {
        // Whatever the client returns is used as the template, and an empty result stops the
        // popup.
        return await _thirdPartyClient.GetContactInformationAsync(_appState.Integration, number);
    }
}
