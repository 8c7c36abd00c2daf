/*
 * Signals an expired session as an AuthenticationException, so handlers catching that base type
 * also catch it.
 */
using System.Security.Authentication;

namespace Ralneren.Csta.UniConnect.Domain.Exceptions;

public sealed class SessionExpiredException : AuthenticationException
{
    public SessionExpiredException() { }
}
