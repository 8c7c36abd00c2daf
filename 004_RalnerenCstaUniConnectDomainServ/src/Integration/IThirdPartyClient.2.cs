namespace Ralneren.Csta.UniConnect.DomainServices.Integration
{
    /// <summary>
    /// Contact lookup and active integrations, both cancellable.
    /// </summary>
    public interface IThirdPartyClient
    {
        Task<string> GetContactInformationAsync(string integration, string phoneNumber, CancellationToken cancellationToken = default);

        Task<IEnumerable<string>> GetActiveIntegrationsAsync(CancellationToken cancellationToken = default);
    }
}
