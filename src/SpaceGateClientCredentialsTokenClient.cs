/*
 * Requests an OAuth 2.0 client_credentials access token from the token endpoint under the
 * configured SpaceGate authority, and returns the token with its lifetime. The client id and
 * secret go in an HTTP Basic header, and the grant type and scope go in a form-encoded body. A
 * missing authority, a non-success status or a body without access_token yields null instead of an
 * exception.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace CYVITIX.Guardian;

/// <summary>
/// Performs <c>client_credentials</c> grant against SpaceGate token endpoint.
/// </summary>
public sealed class SpaceGateClientCredentialsTokenClient
{
    /// <summary>
    /// The HttpClient is created from the factory under this name, so a client registered under the
    /// same name supplies its configuration.
    /// </summary>
    public const string HttpClientName = "SpaceGateClientCredentials";

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly SpaceGateOptions _spaceGateOptions;
    private readonly ILogger<SpaceGateClientCredentialsTokenClient> _logger;

    public SpaceGateClientCredentialsTokenClient(
        IHttpClientFactory httpClientFactory,
        IOptions<SpaceGateOptions> spaceGateOptions,
        ILogger<SpaceGateClientCredentialsTokenClient> logger)
    {
        _httpClientFactory = httpClientFactory;
        // Options are read once, at construction, so this instance never sees later changes to
        // SpaceGateOptions.
        _spaceGateOptions = spaceGateOptions.Value;
        _logger = logger;
    }

    /// <summary>
    /// Transport errors from SendAsync and a malformed JSON body from JsonDocument.Parse are not
    /// caught, so they reach the caller as exceptions rather than null.
    /// </summary>
    internal async Task<ClientCredentialsTokenResult?> RequestTokenAsync(
        string zitadelClientId,
        string zitadelClientSecret,
        string scope,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(_spaceGateOptions.Authority))
        {
            _logger.LogError("SpaceGate Authority is not configured for client_credentials");
            return null;
        }

        // TrimEnd keeps an authority that ends in '/' from producing a double slash before
        // oauth/v2/token.
        var tokenEndpoint = _spaceGateOptions.Authority.TrimEnd('/') + "/oauth/v2/token";
        var client = _httpClientFactory.CreateClient(HttpClientName);
        using var request = new HttpRequestMessage(HttpMethod.Post, tokenEndpoint);
        // The Basic credential is the Base64 of the UTF-8 bytes of "id:secret".
        var basicCredentials = Convert.ToBase64String(
            Encoding.UTF8.GetBytes(zitadelClientId + ":" + zitadelClientSecret));
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic", basicCredentials);
        request.Content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "client_credentials",
            ["scope"] = scope
        });

        using var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // The body is read before the status check so that the failure branch can log what the
        // server returned.
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogWarning(
                "SpaceGate client_credentials failed ({StatusCode}) for client {ClientId}: {Body}",
                (int)response.StatusCode,
                zitadelClientId,
                body);
            return null;
        }

        using var document = JsonDocument.Parse(body);
        var root = document.RootElement;
        // A JSON null value makes GetString return null, so the token is rejected when it is
        // absent, null or blank.
        if (!root.TryGetProperty("access_token", out var accessTokenElement) ||
            string.IsNullOrWhiteSpace(accessTokenElement.GetString()))
        {
            _logger.LogWarning("SpaceGate client_credentials response missing access_token");
            return null;
        }

        // This 3600-second default applies when expires_in is absent or is not an Int32-compatible
        // number; for example, 3600.5 leaves the default in place.
        var expiresIn = 3600;
        if (root.TryGetProperty("expires_in", out var expiresInElement) &&
            expiresInElement.TryGetInt32(out var parsedExpires))
        {
            expiresIn = parsedExpires;
        }

        return new ClientCredentialsTokenResult(
            AccessToken: accessTokenElement.GetString()!,
            ExpiresInSeconds: expiresIn);
    }

    /// <summary>
    /// Immutable result that pairs the raw access token with its lifetime in seconds, as reported
    /// by the server or defaulted.
    /// </summary>
    internal sealed record ClientCredentialsTokenResult(string AccessToken, int ExpiresInSeconds);
}
