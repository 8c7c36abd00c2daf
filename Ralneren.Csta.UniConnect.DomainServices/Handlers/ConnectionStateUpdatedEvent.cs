using MediatR;
using Ralneren.Csta.UniConnect.Domain;

namespace Ralneren.Csta.UniConnect.DomainServices.Handlers;

/// <summary>
/// Event triggered when a connection state is updated
/// </summary>
public sealed record ConnectionStateUpdatedEvent(ConnectionStatus State) : IRequest;
