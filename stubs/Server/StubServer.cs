/*
 * Stand-in server for the three outside services Uni-Connect talks to; it is not the real
 * product's server. It holds just enough OpenID Connect for a native client (authorization code
 * with PKCE over a loopback redirect, signed JWTs, refresh tokens), the CSTA SignalR hub at /csta,
 * and the two third-party contact routes. Users, contacts and integrations come from
 * stubsettings.json; the signing key is kept in a file beside the program; everything else lives
 * in memory.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.SignalR;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace UniConnect.StubServer;

public sealed record Contact(string Id, string Name, string PhoneNumber, string Integration);

public static class StubServer
{
    private sealed record PendingCode(string ClientId, string RedirectUri, string CodeChallenge, string? Nonce, string Scope);

    public static WebApplication Create(string[] args)
    {
        // Settings and logos sit beside the program; the command line still overrides the settings.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        builder.Configuration.AddJsonFile("stubsettings.json").AddCommandLine(args);
        // The signing key is written once beside the program and read back on later starts, so
        // tokens issued before a restart stay valid.
        var rsa = RSA.Create(2048);
        var keyFile = Path.Combine(AppContext.BaseDirectory, "signing-key.pem");
        if (File.Exists(keyFile))
            rsa.ImportFromPem(File.ReadAllText(keyFile));
        else
            File.WriteAllText(keyFile, rsa.ExportRSAPrivateKeyPem());
        var key = new RsaSecurityKey(rsa) { KeyId = "stub-signing-key" };
        builder.Services.AddSignalR();
        builder.Services.AddAuthorization();
        builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer(options =>
        {
            options.MapInboundClaims = false;
            options.TokenValidationParameters = new TokenValidationParameters
            {
                IssuerSigningKey = key,
                ValidateIssuer = false,
                ValidateAudience = false,
                NameClaimType = "name"
            };
            // WebSockets cannot carry headers, so SignalR sends the token in the query string.
            options.Events = new JwtBearerEvents
            {
                OnMessageReceived = context =>
                {
                    if (context.Request.Path.StartsWithSegments("/csta"))
                        context.Token ??= context.Request.Query["access_token"];
                    return Task.CompletedTask;
                }
            };
        });

        var app = builder.Build();
        app.UseStaticFiles();
        app.UseAuthentication();
        app.UseAuthorization();
        MapSignIn(app, key);
        MapCsta(app);
        MapThirdParty(app);
        return app;
    }

    private static string BaseUrl(HttpRequest request) => $"{request.Scheme}://{request.Host}";

    private static void MapSignIn(WebApplication app, RsaSecurityKey key)
    {
        var codes = new ConcurrentDictionary<string, PendingCode>();
        var refreshTokens = new ConcurrentDictionary<string, string>();
        var user = app.Configuration.GetSection("User");
        var lifetime = TimeSpan.FromSeconds(app.Configuration.GetValue("AccessTokenLifetimeSeconds", 3600));
        var credentials = new SigningCredentials(key, SecurityAlgorithms.RsaSha256);
        var tokens = new JsonWebTokenHandler();

        Dictionary<string, object> UserClaims() => new()
        {
            ["sub"] = user["Subject"] ?? "1",
            ["name"] = user["Name"] ?? string.Empty,
            ["ralneren-trunk"] = user["Trunk"] ?? string.Empty,
            ["ralneren-permission"] = user["Permission"] ?? string.Empty
        };

        string Sign(HttpRequest request, Dictionary<string, object> claims, string? audience) =>
            tokens.CreateToken(new SecurityTokenDescriptor
            {
                Issuer = BaseUrl(request),
                Audience = audience,
                Claims = claims,
                Expires = DateTime.UtcNow + lifetime,
                SigningCredentials = credentials
            });

        IResult IssueTokens(HttpRequest request, string clientId, string scope, string? nonce, bool withIdToken)
        {
            var refreshToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            refreshTokens[refreshToken] = clientId + " " + scope;
            var access = UserClaims();
            access["client_id"] = clientId;
            access["scope"] = scope;
            var response = new Dictionary<string, object>
            {
                ["access_token"] = Sign(request, access, null),
                ["token_type"] = "Bearer",
                ["expires_in"] = (int)lifetime.TotalSeconds,
                ["refresh_token"] = refreshToken,
                ["scope"] = scope
            };
            if (withIdToken)
            {
                var identity = UserClaims();
                if (nonce is not null)
                    identity["nonce"] = nonce;
                response["id_token"] = Sign(request, identity, clientId);
            }
            return Results.Json(response);
        }

        app.MapGet("/.well-known/openid-configuration", (HttpRequest request) =>
        {
            var baseUrl = BaseUrl(request);
            return Results.Json(new Dictionary<string, object>
            {
                ["issuer"] = baseUrl,
                ["authorization_endpoint"] = baseUrl + "/connect/authorize",
                ["token_endpoint"] = baseUrl + "/connect/token",
                ["userinfo_endpoint"] = baseUrl + "/connect/userinfo",
                ["end_session_endpoint"] = baseUrl + "/connect/endsession",
                ["jwks_uri"] = baseUrl + "/.well-known/jwks",
                ["response_types_supported"] = new[] { "code" },
                ["subject_types_supported"] = new[] { "public" },
                ["id_token_signing_alg_values_supported"] = new[] { "RS256" },
                ["code_challenge_methods_supported"] = new[] { "S256" },
                ["grant_types_supported"] = new[] { "authorization_code", "refresh_token" }
            });
        });

        app.MapGet("/.well-known/jwks", () =>
        {
            var parameters = key.Rsa.ExportParameters(false);
            return Results.Json(new
            {
                keys = new[]
                {
                    new
                    {
                        kty = "RSA", use = "sig", alg = "RS256", kid = key.KeyId,
                        n = Base64UrlEncoder.Encode(parameters.Modulus), e = Base64UrlEncoder.Encode(parameters.Exponent)
                    }
                }
            });
        });

        // No login page: the stand-in signs the configured user in at once and redirects back.
        app.MapGet("/connect/authorize", (HttpRequest request) =>
        {
            var query = request.Query;
            string? redirectUri = query["redirect_uri"], challenge = query["code_challenge"];
            if (!IsLoopback(redirectUri) || query["response_type"] != "code"
                || query["code_challenge_method"] != "S256" || string.IsNullOrEmpty(challenge))
                return Results.BadRequest("A code request with S256 PKCE and a loopback redirect_uri is required.");

            var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            // Any client_id, or none, is stored as given and is only matched again at the token
            // route. There is no client registry, unlike an OpenID provider, which refuses an
            // unknown client.
            codes[code] = new PendingCode(query["client_id"].ToString(), redirectUri!, challenge, query["nonce"], query["scope"].ToString());
            return Results.Redirect($"{redirectUri}?code={code}&state={WebUtility.UrlEncode(query["state"])}");
        });

        app.MapPost("/connect/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var invalidGrant = Results.Json(new { error = "invalid_grant" }, statusCode: 400);
            switch (form["grant_type"].ToString())
            {
                case "authorization_code":
                    if (!codes.TryRemove(form["code"].ToString(), out var pending) || pending.RedirectUri != form["redirect_uri"]
                        || pending.ClientId != form["client_id"] || !VerifierMatches(form["code_verifier"].ToString(), pending.CodeChallenge))
                        return invalidGrant;
                    return IssueTokens(request, pending.ClientId, pending.Scope, pending.Nonce, withIdToken: true);
                case "refresh_token":
                    if (!refreshTokens.TryRemove(form["refresh_token"].ToString(), out var grant))
                        return invalidGrant;
                    var parts = grant.Split(' ', 2);
                    return IssueTokens(request, parts[0], parts[1], null, withIdToken: false);
                default:
                    return Results.Json(new { error = "unsupported_grant_type" }, statusCode: 400);
            }
        });

        app.MapGet("/connect/userinfo", (ClaimsPrincipal principal) =>
            Results.Json(UserClaims().Keys.ToDictionary(type => type, type => principal.FindFirstValue(type))))
            .RequireAuthorization();

        // Ending the session revokes the user's refresh tokens, as signing out elsewhere would.
        app.MapGet("/connect/endsession", (HttpRequest request) =>
        {
            refreshTokens.Clear();
            string? redirectUri = request.Query["post_logout_redirect_uri"];
            return IsLoopback(redirectUri)
                ? Results.Redirect($"{redirectUri}?state={WebUtility.UrlEncode(request.Query["state"])}")
                : Results.Content("Signed out.");
        });

        app.MapGet("/account", () => Results.Content(
            $"<html><body><h1>Account</h1><p>{WebUtility.HtmlEncode(user["Name"])}</p></body></html>", "text/html"));
    }

    private static bool IsLoopback(string? uri) =>
        Uri.TryCreate(uri, UriKind.Absolute, out var parsed) && parsed.Scheme == Uri.UriSchemeHttp && parsed.IsLoopback;

    private static bool VerifierMatches(string verifier, string challenge) =>
        !string.IsNullOrEmpty(verifier)
        && Base64UrlEncoder.Encode(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))) == challenge;

    private static void MapCsta(WebApplication app)
    {
        app.MapHub<CstaHub>("/csta").RequireAuthorization();

        // Rings a monitored extension from another number; the optional JSON body holds the
        // caller's inputs that arrive as private data on the Delivered event.
        app.MapPost("/simulate/incoming", async (string extension, string from, HttpRequest request, IHubContext<CstaHub> hub) =>
        {
            var inputs = request.HasJsonContentType() ? await request.ReadFromJsonAsync<Dictionary<string, string>>() : null;
            await CstaHub.SendCallAsync(hub.Clients.Group(extension), extension, from, extension, inputs);
            return Results.Accepted();
        });
    }

    private static void MapThirdParty(WebApplication app)
    {
        var integrations = app.Configuration.GetSection("Integrations").Get<string[]>() ?? [];
        var contacts = app.Configuration.GetSection("Contacts").Get<Contact[]>() ?? [];

        app.MapGet("/api/ThirdParty/GetActiveIntegrations", () => integrations).RequireAuthorization();

        app.MapGet("/api/ThirdParty", (string? integration, string? phoneNumber, HttpRequest request) =>
        {
            var contact = contacts.FirstOrDefault(c => c.Integration == integration && c.PhoneNumber == phoneNumber);
            return contact is null
                ? Results.NotFound()
                : Results.Json(new { link = $"{BaseUrl(request)}/contacts/{contact.Id}" });
        }).RequireAuthorization();

        app.MapGet("/contacts/{id}", (string id) =>
            contacts.FirstOrDefault(c => c.Id == id) is { } contact
                ? Results.Content($"<html><body><h1>{WebUtility.HtmlEncode(contact.Name)}</h1><p>{contact.PhoneNumber}</p></body></html>", "text/html")
                : Results.NotFound());
    }
}
