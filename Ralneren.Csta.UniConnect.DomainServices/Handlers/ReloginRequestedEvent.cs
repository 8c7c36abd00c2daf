/*
 * Carries no data; sending it asks ReloginRequestedEventHandler to log in again if the session has
 * expired.
 */
using MediatR;

namespace Ralneren.Csta.UniConnect.DomainServices.Handlers;

public sealed record ReloginRequestedEvent() : IRequest;
