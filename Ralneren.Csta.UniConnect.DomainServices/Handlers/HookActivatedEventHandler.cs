/*
 * Handles the hotkey event by cleaning the captured text with the number formatter and dialling
 * the result through the CSTA client, but only while the app state reports the connection as
 * Monitoring.
 */
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Ralneren.Csta.UniConnect.DomainServices.Formatting;
using Ralneren.Csta.UniConnect.DomainServices.Integration;
using Ralneren.Csta.UniConnect.Domain;

namespace Ralneren.Csta.UniConnect.DomainServices.Handlers
{
    public sealed class HookActivatedEventHandler : IRequestHandler<HookActivatedEvent>
    {
        private readonly ICstaClient _cstaClient;
        private readonly IAppState _appState;
        private readonly INumberFormatter _numberFormatter;

        public HookActivatedEventHandler(ICstaClient cstaClient, IAppState appState,
            INumberFormatter numberFormatter)
        {
            _cstaClient = cstaClient;
            _appState = appState;
            _numberFormatter = numberFormatter;
        }

        public async Task Handle(HookActivatedEvent request, CancellationToken cancellationToken)
        {
            // Checked on each event: in any other connection state the event is dropped, with no
            // call, log entry or retry.
            if (_appState.ConnectionState == ConnectionStatus.Monitoring)
            {
                await _cstaClient.MakeCall(_numberFormatter.FormatNumber(request.Data));
            }
        }
    }
}
