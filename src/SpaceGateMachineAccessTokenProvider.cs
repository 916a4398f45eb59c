/*
 * Supplies a cached machine access token, obtained through the client credentials grant, for
 * outbound gRPC calls. Callers share one token until fewer than 30 seconds remain before the
 * locally recorded expiry. A semaphore then lets one caller request a new token while the others
 * wait and reuse its result. Each new token's own scope claim is checked for the API and internal
 * scopes before caching, and a token lacking either is rejected with an exception.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Extensions.Options;
using CYVITIX.Service.Base.Services.Discovery.Authentication;

namespace CYVITIX.Guardian;

/// <summary>
/// Supplies a ZITADEL M2M access token for outbound gRPC calls.
/// </summary>
public sealed class SpaceGateMachineAccessTokenProvider : IOutboundGrpcTokenProvider
{
    private readonly SpaceGateClientCredentialsTokenClient _tokenClient;
    private readonly SpaceGateOptions _spaceGateOptions;
    private readonly SpaceGateInternalServiceOptions _internalOptions;
    private readonly ILogger<SpaceGateMachineAccessTokenProvider> _logger;
    /// <summary>
    /// Limits refreshing to one caller at a time; the cached token and expiry fields are written
    /// only while it is held.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new SemaphoreSlim(1, 1);
    private string? _cachedAccessToken;
    /// <summary>
    /// Starts at DateTime.MinValue so the first call always requests a token.
    /// </summary>
    private DateTime _expiresAtUtc = DateTime.MinValue;

    public SpaceGateMachineAccessTokenProvider(
        SpaceGateClientCredentialsTokenClient tokenClient,
        IOptions<SpaceGateOptions> spaceGateOptions,
        IOptions<SpaceGateInternalServiceOptions> internalOptions,
        ILogger<SpaceGateMachineAccessTokenProvider> logger)
    {
        _tokenClient = tokenClient;
        _spaceGateOptions = spaceGateOptions.Value;
        _internalOptions = internalOptions.Value;
        _logger = logger;
    }

    public async Task<string> GetBearerTokenAsync(CancellationToken cancellationToken = default)
    {
        // Fast path without the lock: a non-empty token with more than 30 seconds left is returned
        // directly.
        if (!string.IsNullOrEmpty(_cachedAccessToken))
        {
            if (_expiresAtUtc > DateTime.UtcNow.AddSeconds(30))
            {
                return _cachedAccessToken;
            }
        }

        await _refreshLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked again after acquiring the lock because a caller that waited may find the
            // token already refreshed by the previous holder.
            if (!string.IsNullOrEmpty(_cachedAccessToken))
            {
                if (_expiresAtUtc > DateTime.UtcNow.AddSeconds(30))
                {
                    return _cachedAccessToken;
                }
            }

            // Credentials are checked only when a refresh is needed, so missing configuration
            // surfaces on first use rather than at construction.
            if (string.IsNullOrWhiteSpace(_internalOptions.ZitadelClientId)
                || string.IsNullOrWhiteSpace(_internalOptions.ZitadelClientSecret))
            {
                throw new InvalidOperationException(
                    "SpaceGateInternalService:ZitadelClientId and ZitadelClientSecret are required for outbound gRPC.");
            }

            var scope = SpaceGateInternalScopeBuilder.Build(_spaceGateOptions);
            _logger.LogInformation(
                "Requesting SpaceGate client_credentials token for {ClientId} with scope: {Scope}",
                _internalOptions.ZitadelClientId,
                scope);
            // A null result from the token client becomes an exception, and nothing is cached.
            var result = await _tokenClient.RequestTokenAsync(
                    _internalOptions.ZitadelClientId,
                    _internalOptions.ZitadelClientSecret,
                    scope,
                    cancellationToken)
                .ConfigureAwait(false)
                ?? throw new InvalidOperationException(
                    $"SpaceGate client_credentials failed for {_internalOptions.ZitadelClientId}.");

            EnsureRequiredOutboundScopes(result.AccessToken, scope);

            _cachedAccessToken = result.AccessToken;
            // Expiry is shortened by 60 seconds with a 60-second floor: expires_in 3600 gives 3540
            // seconds, so with the 30-second margin a refresh happens about 90 seconds early;
            // expires_in 90 gives 60 seconds.
            _expiresAtUtc = DateTime.UtcNow.AddSeconds(Math.Max(60, result.ExpiresInSeconds - 60));

            _logger.LogInformation(
                "Refreshed SpaceGate machine access token for outbound gRPC (client {ClientId}, token scope: {TokenScope})",
                _internalOptions.ZitadelClientId,
                ReadScopeClaim(result.AccessToken));

            return _cachedAccessToken;
        }
        finally
        {
            // Released in finally so a failed request or scope check does not block later callers,
            // which then retry the refresh.
            _refreshLock.Release();
        }
    }

    /// <summary>
    /// Both miberex:api and miberex:internal must be present in the issued token; the requested
    /// scope alone is not trusted.
    /// </summary>
    private void EnsureRequiredOutboundScopes(string accessToken, string requestedScope)
    {
        // Scope is read from the issued token's payload, not from the requested scope string.
        var tokenScope = ReadScopeClaim(accessToken);
        var principal = CreateScopePrincipal(tokenScope);

        if (ScopeClaimReader.HasScope(principal, GuardianScopes.Api)
            && ScopeClaimReader.HasScope(principal, GuardianScopes.Internal))
        {
            return;
        }

        throw new InvalidOperationException(
            "SpaceGate M2M token is missing miberex:internal. " +
            $"Requested scope: {requestedScope}. Token scope: {tokenScope ?? "(none)"}. " +
            "Rebuild and restart apigw so SpaceGateInternalScopeBuilder includes urn:zitadel:iam:org:projects:roles, " +
            "then re-run setup:grpc-auth if needed.");
    }

    private static string? ReadScopeClaim(string accessToken)
    {
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return null;
        }

        // The token is only parsed, not validated; a value that is not a readable JWT yields null,
        // which then fails the scope check.
        var handler = new JwtSecurityTokenHandler();
        if (!handler.CanReadToken(accessToken))
        {
            return null;
        }

        var token = handler.ReadJwtToken(accessToken);
        // Only the first claim named scope is used.
        return token.Claims.FirstOrDefault(c => c.Type == "scope")?.Value;
    }

    private static ClaimsPrincipal CreateScopePrincipal(string? scopeClaim)
    {
        var claims = string.IsNullOrWhiteSpace(scopeClaim)
            ? Array.Empty<Claim>()
            : new[] { new Claim("scope", scopeClaim) };

        // Passing an authentication type marks the identity as authenticated; with no scope claim
        // the principal carries no claims.
        return new ClaimsPrincipal(new ClaimsIdentity(claims, "Bearer"));
    }
}
