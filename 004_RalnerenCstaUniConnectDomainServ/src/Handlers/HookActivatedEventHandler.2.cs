using MediatR;
using Ralneren.Csta.UniConnect.Domain;
using Ralneren.Csta.UniConnect.DomainServices.Formatting;
using Ralneren.Csta.UniConnect.DomainServices.Integration;

namespace Ralneren.Csta.UniConnect.DomainServices.Handlers;

public sealed class HookActivatedEventHandler : IRequestHandler<HookActivatedEvent>
{
    private readonly ICstaClient _cstaClient;
    private readonly IAppState _appState;
    private readonly INumberFormatter _numberFormatter;

    public HookActivatedEventHandler(
        ICstaClient cstaClient,
        IAppState appState,
        INumberFormatter numberFormatter)
    {
        _cstaClient = cstaClient;
        _appState = appState;
        _numberFormatter = numberFormatter;
    }

    public async Task Handle(HookActivatedEvent request, CancellationToken cancellationToken)
    {
        if (_appState.ConnectionState == ConnectionStatus.Opened)
        {
            await _cstaClient.MakeCall(_numberFormatter.FormatNumber(request.Data));
        }
    }
}
