// Stand-in for the Zitadel identity provider, which can't be had here. It is not Zitadel: it serves
// the OIDC metadata, the JWKS of an RSA key made at start, and a client_credentials token endpoint
// that issues RS256 access tokens for the clients listed in appsettings.json, shaped like Zitadel's.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Options;

namespace Zitadel.StandIn;

public static class Program
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.Configure<StandInSettings>(builder.Configuration.GetSection("Zitadel"));
        builder.Services.AddSingleton<TokenSigner>();
        var app = builder.Build();

        app.MapGet("/.well-known/openid-configuration", (IOptions<StandInSettings> settings) =>
        {
            var issuer = settings.Value.Issuer.TrimEnd('/');
            return Results.Json(new
            {
                issuer,
                jwks_uri = issuer + "/oauth/v2/keys",
                token_endpoint = issuer + "/oauth/v2/token"
            });
        });

        app.MapGet("/oauth/v2/keys", (TokenSigner signer) => Results.Json(signer.Jwks()));

        app.MapPost("/oauth/v2/token", async (HttpRequest request, IOptions<StandInSettings> settings, TokenSigner signer, ILogger<TokenSigner> logger) =>
        {
            // Only HTTP Basic client authentication is read here. Zitadel also accepts other
            // methods, such as private_key_jwt.
            var client = FindClient(request.Headers.Authorization.ToString(), settings.Value.Clients);
            if (client is null)
            {
                return Results.Json(new { error = "invalid_client" }, statusCode: StatusCodes.Status401Unauthorized);
            }

            var form = await request.ReadFormAsync();
            // Here every grant type but client_credentials gets unsupported_grant_type, while
            // Zitadel also serves others, such as authorization_code and refresh_token.
            if (form["grant_type"] != "client_credentials")
            {
                return Results.Json(new { error = "unsupported_grant_type" }, statusCode: StatusCodes.Status400BadRequest);
            }

            // The requested scope plus what the settings grant the client, as Zitadel's
            // pre-access-token action adds it.
            var scope = string.Join(' ', form["scope"].ToString()
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Concat(client.Scopes)
                .Distinct(StringComparer.Ordinal));
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var lifetime = settings.Value.TokenLifetimeSeconds;
            var accessToken = signer.Sign(new Dictionary<string, object>
            {
                ["iss"] = settings.Value.Issuer.TrimEnd('/'),
                ["sub"] = client.Subject,
                ["aud"] = client.Audiences,
                ["client_id"] = client.ClientId,
                ["iat"] = now,
                ["nbf"] = now,
                ["exp"] = now + lifetime,
                ["scope"] = scope,
                ["urn:zitadel:iam:org:project:roles"] = client.Roles.ToDictionary(
                    role => role,
                    _ => new Dictionary<string, string> { [client.OrganizationId] = client.OrganizationId }),
                ["urn:zitadel:iam:user:resourceowner:id"] = client.OrganizationId
            });

            logger.LogInformation("Issued an access token to {ClientId} with scope {Scope}", client.ClientId, scope);
            return Results.Json(new { access_token = accessToken, token_type = "Bearer", expires_in = lifetime });
        });

        return app;
    }

    /// <summary>The client whose id and secret the HTTP Basic header carries, or null.</summary>
    private static StandInClient? FindClient(string authorization, List<StandInClient> clients)
    {
        if (!authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        string pair;
        try
        {
            pair = Encoding.UTF8.GetString(Convert.FromBase64String(authorization["Basic ".Length..].Trim()));
        }
        catch (FormatException)
        {
            return null;
        }

        var colon = pair.IndexOf(':');
        return colon < 0
            ? null
            : clients.FirstOrDefault(c => c.ClientId == pair[..colon] && c.ClientSecret == pair[(colon + 1)..]);
    }
}

/// <summary>Signs tokens with an RSA key made at start and publishes its public half.</summary>
public sealed class TokenSigner
{
    /// <summary>
    /// A new key and kid are made at each start, so tokens signed before a restart no longer verify
    /// against the new JWKS. Zitadel keeps its signing keys across restarts.
    /// </summary>
    private readonly RSA _rsa = RSA.Create(2048);
    private readonly string _keyId = Guid.NewGuid().ToString("N");

    public object Jwks()
    {
        var parameters = _rsa.ExportParameters(false);
        return new
        {
            keys = new[]
            {
                new
                {
                    kty = "RSA",
                    use = "sig",
                    alg = "RS256",
                    kid = _keyId,
                    n = Base64Url.EncodeToString(parameters.Modulus),
                    e = Base64Url.EncodeToString(parameters.Exponent)
                }
            }
        };
    }

    public string Sign(IDictionary<string, object> claims)
    {
        var header = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new { alg = "RS256", typ = "JWT", kid = _keyId }));
        var payload = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(claims));
        var signature = _rsa.SignData(Encoding.ASCII.GetBytes(header + "." + payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return header + "." + payload + "." + Base64Url.EncodeToString(signature);
    }
}

public sealed class StandInSettings
{
    public string Issuer { get; set; } = string.Empty;
    public int TokenLifetimeSeconds { get; set; } = 3600;
    public List<StandInClient> Clients { get; set; } = new();
}

public sealed class StandInClient
{
    public string ClientId { get; set; } = string.Empty;
    public string ClientSecret { get; set; } = string.Empty;
    /// <summary>The token's sub: the Zitadel user id of the client's machine user.</summary>
    public string Subject { get; set; } = string.Empty;
    public string OrganizationId { get; set; } = string.Empty;
    public List<string> Audiences { get; set; } = new();
    public List<string> Roles { get; set; } = new();
    public List<string> Scopes { get; set; } = new();
}
