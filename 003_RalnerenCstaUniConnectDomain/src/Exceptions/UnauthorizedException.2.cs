using System;

namespace Ralneren.Csta.UniConnect.Domain.Exceptions;

public sealed class UnauthorizedException : Exception
{
    public UnauthorizedException() : base() { }
}
