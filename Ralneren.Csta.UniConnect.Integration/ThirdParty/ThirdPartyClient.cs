/*
 * Looks up a contact link by integration and phone number, and lists the active integrations,
 * through the API server set on the named client. Both calls build a fresh client from the
 * factory, attach a bearer token fetched from the authentication service, and dispose the client
 * when the request ends. A lookup with no match returns an empty string, while other failures
 * throw.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using Ralneren.Csta.UniConnect.DomainServices.Integration;

namespace Ralneren.Csta.UniConnect.Integration.ThirdParty;

public sealed class ThirdPartyClient(
    ILogger<ThirdPartyClient> logger,
    IHttpClientFactory httpClientFactory,
    IAuthenticationService authenticationService) : IThirdPartyClient
{
    public static string HttpClientName { get; } = "ThirdPartyClient";

    private async Task<HttpClient> GetHttpClient()
    {
        var httpClient = httpClientFactory.CreateClient(HttpClientName);
        // The token is fetched on every call, and the header is set on this instance only, since
        // CreateClient returns a new client each time.
        var accessToken = await authenticationService.GetAccessToken();
        httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        return httpClient;
    }

    public async Task<string> GetContactInformationAsync(string integration, string phoneNumber,
        CancellationToken cancellationToken = default)
    {
        var httpClient = await GetHttpClient();
        try
        {
            // Null inputs become empty values, and escaping turns a phone number like +4412 into
            // %2B4412, so the plus is not read as a space.
            var url = "/api/ThirdParty?" +
                      $"integration={Uri.EscapeDataString(integration ?? string.Empty)}&phoneNumber={Uri.EscapeDataString(phoneNumber ?? string.Empty)}";
            var response = await httpClient.GetAsync(url, cancellationToken);

            // Nothing found: an empty string rather than a thrown exception, so a caller
            // can treat it as a normal answer.
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                return string.Empty;
            }

            // Any other failure status throws here, because 404 was already answered above.
            response.EnsureSuccessStatusCode();

            // No content, so the API found nothing to show.
            if (response.StatusCode == System.Net.HttpStatusCode.NoContent)
            {
                return string.Empty;
            }

            ContactDetails? contactDetails =
                await response.Content.ReadFromJsonAsync<ContactDetails>(cancellationToken);
            // A JSON null body also counts as no match.
            return contactDetails is null ? string.Empty : contactDetails.Link;
        }
        finally
        {
            httpClient.Dispose();
        }
    }

    public async Task<IEnumerable<string>> GetActiveIntegrationsAsync(
        CancellationToken cancellationToken = default)
    {
        var httpClient = await GetHttpClient();
        try
        {
            const string url = "/api/ThirdParty/GetActiveIntegrations";
            try
            {
                var response = await httpClient.GetAsync(url, cancellationToken);
                response.EnsureSuccessStatusCode();

                var json = await response.Content.ReadFromJsonAsync<IEnumerable<string>>(cancellationToken);
                return json ?? Enumerable.Empty<string>();
            }
            catch (Exception)
            {
                // The exception itself is not passed to the log, and rethrowing leaves callers to
                // handle the failure.
                logger.LogError("Failed to get active third party integrations");

                throw;
            }
        }
        finally
        {
            httpClient.Dispose();
        }
    }
}
