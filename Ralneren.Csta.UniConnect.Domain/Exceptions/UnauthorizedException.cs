/*
 * Signals refused access; it derives from plain Exception, so AuthenticationException handlers
 * don't catch it.
 */
using System;

namespace Ralneren.Csta.UniConnect.Domain.Exceptions;

public sealed class UnauthorizedException: Exception
{
    public UnauthorizedException() { }
}
