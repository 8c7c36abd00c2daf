using MediatR;

namespace Ralneren.Csta.UniConnect.DomainServices.Handlers;

/// <summary>
/// Event triggered when a call state is updated
/// </summary>
public sealed record CallStateUpdatedEvent(string DeviceId, string CallingDeviceId, string CalledDeviceId, 
    string NetworkCalledDevice, string LastRedirectDevice, Dictionary<string, string> PrivateData) : IRequest;
