/*
 * Defines an update contract: an awaitable check, an event signalling readiness, and a synchronous
 * apply call.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Ralneren.Csta.UniConnect.Desktop.Updates;

internal interface IUpdateService
{
    event EventHandler<UpdateReadyEventArgs> UpdateReady;
    /// <summary>
    /// Omitting the token passes default, which cannot be cancelled.
    /// </summary>
    Task CheckAndApplyUpdatesAsync(CancellationToken cancellationToken = default);
    void ApplyPendingUpdate(bool restart);
}
