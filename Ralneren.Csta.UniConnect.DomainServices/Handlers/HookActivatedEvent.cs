using MediatR;

namespace Ralneren.Csta.UniConnect.DomainServices.Handlers;

/// <summary>
/// Event triggered when a hook is activated
/// </summary>
public sealed record HookActivatedEvent(string Data) : IRequest;
