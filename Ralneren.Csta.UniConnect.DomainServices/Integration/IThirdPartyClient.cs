/*
 * Async queries to an external integration service: contact details for a phone number under a
 * named integration, and the names of active integrations. Both take an optional cancellation
 * token.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Ralneren.Csta.UniConnect.DomainServices.Integration;

public interface IThirdPartyClient
{
    Task<string> GetContactInformationAsync(string integration, string phoneNumber,
        CancellationToken cancellationToken = default);

    Task<IEnumerable<string>> GetActiveIntegrationsAsync(
        CancellationToken cancellationToken = default);
}
