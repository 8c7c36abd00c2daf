/*
 * Copies each connection state change into AppState, which raises its ConnectionStateUpdated
 * event. Only ConnectionClosed also notifies the main form.
 */
using MediatR;
using Ralneren.Csta.UniConnect.Domain;

namespace Ralneren.Csta.UniConnect.DomainServices.Handlers;

public sealed class ConnectionStateUpdatedEventHandler : IRequestHandler<ConnectionStateUpdatedEvent>
{
    private readonly IAppState _appState;
    private readonly IMainForm _mainForm;

    public ConnectionStateUpdatedEventHandler(IAppState appState, IMainForm mainForm)
    {
        _appState = appState;
        _mainForm = mainForm;
    }

    public Task Handle(ConnectionStateUpdatedEvent request, CancellationToken cancellationToken)
    {
        _appState.UpdateConnectionState(request.State);

        if (request.State == ConnectionStatus.ConnectionClosed)
        {
            _mainForm.NotifyOnConnectionClosed();
        }

        // All the work is synchronous, so the method returns an already completed task.
        return Task.CompletedTask;
    }
}
