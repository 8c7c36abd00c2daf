/*
 * Declares a factory whose Create method returns an OidcClient for a given pair of sign-in and
 * sign-out redirect URIs.
 */
using IdentityModel.OidcClient;
using Microsoft.Extensions.Options;

namespace Ralneren.Csta.UniConnect.Integration.Authentication;

public interface IOidcClientFactory
{
    OidcClient Create(String redirectUri, String postLogoutRedirectUri);
}
