/*
 * Raises Suspending and Resumed events for power changes, with Start as the only method.
 */
using System;

namespace Ralneren.Csta.UniConnect.DomainServices.Integration;

public interface IPowerEvents
{
    event EventHandler Suspending;

    event EventHandler Resumed;

    void Start();
}
