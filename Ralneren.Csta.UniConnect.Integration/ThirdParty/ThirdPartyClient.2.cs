/*
 * Calls the API server's third-party endpoints with a bearer token. Each call builds the named
 * HttpClient, sets its Authorization header from the authentication service and issues a GET. The
 * contact lookup returns the link from the response, or an empty string for 404, 204 or a null
 * body. The active-integrations query returns the listed names, or an empty sequence for a null
 * body, and logs and rethrows on failure.
 */
using Microsoft.Extensions.Logging;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net;
using Ralneren.Csta.UniConnect.DomainServices.Configuration;
using Ralneren.Csta.UniConnect.DomainServices.Integration;

namespace Ralneren.Csta.UniConnect.Integration.ThirdParty;

public sealed class ThirdPartyClient : IThirdPartyClient
{
    /// <summary>
    /// This name is shared with the AddHttpClient registration, which supplies the base address.
    /// </summary>
    public static string HttpClientName => nameof(ThirdPartyClient);

    private readonly ILogger<ThirdPartyClient> _logger;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IAuthenticationService _authenticationService;

    public ThirdPartyClient(
        ILogger<ThirdPartyClient> logger,
        IHttpClientFactory httpClientFactory,
        IAuthenticationService authenticationService
        )
    {
        _logger = logger;
        _httpClientFactory = httpClientFactory;
        _authenticationService = authenticationService;
    }

    private async Task<HttpClient> GetHttpClient()
    {
        var httpClient = _httpClientFactory.CreateClient(HttpClientName);
        // A token is fetched for every client, so each request uses whatever token the
        // authentication service currently returns.
        var accessToken = await _authenticationService.GetAccessToken();
        httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        return httpClient;

    }

    public async Task<string> GetContactInformationAsync(string integration, string phoneNumber, CancellationToken cancellationToken = default)
    {
        using var httpClient = await GetHttpClient();

        // Example: integration "crm" and phone "+4512345678" give
        // "...integration=crm&phoneNumber=%2B4512345678". A null argument becomes an empty value.
        // The leading slash resolves the path against the host root of the base address.
        string requestUri = $"/api/ThirdParty?integration={Uri.EscapeDataString(integration ?? string.Empty)}&phoneNumber={Uri.EscapeDataString(phoneNumber ?? string.Empty)}";

        HttpResponseMessage httpResponseMessage = await httpClient.GetAsync(requestUri, cancellationToken);

        // 404 is checked before EnsureSuccessStatusCode, so an unknown number yields an empty
        // string instead of an HttpRequestException.
        if (httpResponseMessage.StatusCode == HttpStatusCode.NotFound)
            return string.Empty;

        httpResponseMessage.EnsureSuccessStatusCode();

        // 204 passes the success check but has no body to deserialize.
        if (httpResponseMessage.StatusCode == HttpStatusCode.NoContent)
            return string.Empty;

        ContactDetails? contactDetails = await httpResponseMessage.Content.ReadFromJsonAsync<ContactDetails>(cancellationToken);

        if (contactDetails == null)
            return string.Empty;

        return contactDetails.Link;
    }

    public async Task<IEnumerable<string>> GetActiveIntegrationsAsync(CancellationToken cancellationToken = default)
    {
        using var httpClient = await GetHttpClient();

        string requestUri = $"/api/ThirdParty/GetActiveIntegrations";

        // Only sending, status checking and reading happen inside the try, so failures while
        // building the client or getting a token are not logged here.
        try
        {
            HttpResponseMessage httpResponseMessage = await httpClient.GetAsync(requestUri, cancellationToken);

            httpResponseMessage.EnsureSuccessStatusCode();

            var activeIntegrations = await httpResponseMessage.Content.ReadFromJsonAsync<IEnumerable<string>>(cancellationToken);

            // A JSON null body becomes an empty sequence rather than null.
            return activeIntegrations ?? Enumerable.Empty<string>();
        }
        catch (Exception)
        {
            _logger.LogError("Failed to get active third party integrations");
            throw;
        }
    }
}
