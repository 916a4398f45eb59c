/*
 * Tests the outbound machine-token provider inside a service provider built from in-memory
 * settings. The named token client's primary handler is replaced by TokenEndpoint, so no network
 * is used. TokenEndpoint records each request and answers with an unsigned JWT whose only claim is
 * a chosen scope. The tests check the URI, credentials and form sent, that a good token is reused,
 * and which answers or settings make GetBearerTokenAsync throw InvalidOperationException.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Http.Json;
using System.Security.Claims;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using CYVITIX.Service.Base.Services.Discovery.Authentication;
using Xunit;

namespace CYVITIX.Guardian.Tests;

/// <summary>The outbound machine token as AddSpaceGateOutboundGrpcAuthentication registers it.</summary>
public sealed class OutboundTokenTests
{
    /// <summary>
    /// Port 9 is never contacted, because every request reaches the replaced handler.
    /// </summary>
    private static ServiceProvider Services(TokenEndpoint endpoint, string secret = "guardian-internal-secret")
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["SpaceGate:Authority"] = "http://127.0.0.1:9/",
            ["SpaceGate:ProjectResourceId"] = " guardian-project ",
            ["SpaceGateInternalService:ZitadelClientId"] = "guardian-internal",
            ["SpaceGateInternalService:ZitadelClientSecret"] = secret
        }).Build();

        var services = new ServiceCollection()
            .AddLogging()
            .Configure<SpaceGateOptions>(configuration.GetSection("SpaceGate"))
            .AddSpaceGateOutboundGrpcAuthentication(configuration);
        // This is registered after AddSpaceGateOutboundGrpcAuthentication and swaps the named
        // client's primary handler for the recording endpoint.
        services.AddHttpClient(SpaceGateClientCredentialsTokenClient.HttpClientName)
            .ConfigurePrimaryHttpMessageHandler(() => endpoint);
        return services.BuildServiceProvider();
    }

    [Fact]
    public async Task J6_the_machine_token_is_fetched_once_with_the_internal_credentials_and_scope()
    {
        var endpoint = new TokenEndpoint(HttpStatusCode.OK, "openid rocketphone:api miberex:api miberex:internal");
        await using var services = Services(endpoint);
        var provider = services.GetRequiredService<IOutboundGrpcTokenProvider>();

        var token = await provider.GetBearerTokenAsync();
        // The second call returns the same token, and Assert.Single below proves that only one
        // request was sent, so the first token was cached.
        Assert.Equal(token, await provider.GetBearerTokenAsync());

        var (uri, authorization, body) = Assert.Single(endpoint.Requests);
        Assert.Equal("http://127.0.0.1:9/oauth/v2/token", uri);
        Assert.Equal("Basic " + Convert.ToBase64String("guardian-internal:guardian-internal-secret"u8.ToArray()), authorization);
        var form = QueryHelpers.ParseQuery(body);
        Assert.Equal("client_credentials", form["grant_type"]);
        // The requested scope is built from settings, not from the token's scope. The padded
        // ProjectResourceId " guardian-project " appears trimmed in the audience scope.
        Assert.Equal(
            "openid rocketphone:api rocketphone:internal urn:zitadel:iam:org:projects:roles urn:zitadel:iam:org:project:id:guardian-project:aud",
            form["scope"]);
    }

    [Fact]
    public async Task J6_tokens_without_the_internal_scope_refusals_and_missing_credentials_throw()
    {
        // This token lacks an internal scope. Two calls make two requests, so a token that was
        // refused is not cached.
        var narrow = new TokenEndpoint(HttpStatusCode.OK, "openid miberex:api");
        await using (var services = Services(narrow))
        {
            var provider = services.GetRequiredService<IOutboundGrpcTokenProvider>();
            await Assert.ThrowsAsync<InvalidOperationException>(() => provider.GetBearerTokenAsync());
            await Assert.ThrowsAsync<InvalidOperationException>(() => provider.GetBearerTokenAsync());
            Assert.Equal(2, narrow.Requests.Count);
        }

        // A 401 from the token endpoint surfaces as InvalidOperationException.
        await using (var services = Services(new TokenEndpoint(HttpStatusCode.Unauthorized, "")))
        {
            await Assert.ThrowsAsync<InvalidOperationException>(() => services.GetRequiredService<IOutboundGrpcTokenProvider>().GetBearerTokenAsync());
        }

        var unused = new TokenEndpoint(HttpStatusCode.OK, "miberex:api miberex:internal");
        // A whitespace-only secret fails before any request is sent, as the empty Requests list
        // below confirms.
        await using (var services = Services(unused, secret: " "))
        {
            await Assert.ThrowsAsync<InvalidOperationException>(() => services.GetRequiredService<IOutboundGrpcTokenProvider>().GetBearerTokenAsync());
        }

        Assert.Empty(unused.Requests);
    }

    /// <summary>Answers every request with an unsigned token carrying the given scope.</summary>
    private sealed class TokenEndpoint(HttpStatusCode status, string scope) : HttpMessageHandler
    {
        public List<(string Uri, string? Authorization, string Body)> Requests { get; } = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The body is read here so that the test can parse the form fields afterwards.
            Requests.Add((request.RequestUri!.ToString(), request.Headers.Authorization?.ToString(), await request.Content!.ReadAsStringAsync(cancellationToken)));
            // The token has no signing credentials, so it is unsigned. It carries only the scope
            // claim and lives for 3600 seconds.
            var token = new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(claims: [new Claim("scope", scope)]));
            return new HttpResponseMessage(status) { Content = JsonContent.Create(new { access_token = token, expires_in = 3600 }) };
        }
    }
}
