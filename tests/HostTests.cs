using System.Net;
using System.Text.Json;
using Grpc.Core;
using Grpc.Net.Client;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using CYVITIX.Guardian.Example;
using CYVITIX.Service.Base.Constants;
using Xunit;

namespace CYVITIX.Guardian.Tests;

/// <summary>The jobs as the example host runs them, with tokens from the Zitadel stand-in.</summary>
[Collection(HostsCollection.Name)]
public sealed class HostTests(Hosts hosts)
{
    /// <summary>
    /// GetProperty throws when the property is absent, and GetString gives null for a JSON null, as
    /// the role or scope fields are when the claim is missing.
    /// </summary>
    private static string? Text(JsonElement body, string property) => body.GetProperty(property).GetString();

    [Fact]
    public async Task J1_stand_in_tokens_are_accepted_and_foreign_or_stale_ones_refused()
    {
        var accepted = await hosts.GetAsync("/api/whoami", await hosts.TokenAsync("acme-user"));
        Assert.Equal(HttpStatusCode.OK, accepted.Status);

        // The expiry lies ten minutes in the past, so the forged token is already stale when it is
        // validated.
        var expired = DateTimeOffset.UtcNow.AddMinutes(-10).ToUnixTimeSeconds();
        // Each tuple changes one claim of an otherwise valid token: a foreign audience, an issuer
        // on an unused local port, and the stale expiry. Each must give 401.
        foreach (var (claim, value) in new (string, object)[]
                 {
                     ("aud", new[] { "other-api" }),
                     ("iss", "http://127.0.0.1:1"),
                     ("exp", expired)
                 })
        {
            var refused = await hosts.GetAsync("/api/whoami", hosts.SignedToken(claim, value));
            Assert.Equal(HttpStatusCode.Unauthorized, refused.Status);
        }

        // The setting goes in as a command-line argument, and the index 0 in the key fills the
        // first list element, so the bound DefaultTenantGrantRoles must be exactly ["admin"].
        await using var configured = hosts.BuildExample("--SpaceGate:DefaultTenantGrantRoles:0", "admin");
        Assert.Equal(["admin"], configured.Services.GetRequiredService<IOptions<SpaceGateOptions>>().Value.DefaultTenantGrantRoles);
    }

    [Fact]
    public async Task J2_the_bearer_events_transform_the_validated_principal()
    {
        var admin = (await hosts.AuthenticateAsync(await hosts.TokenAsync("acme-admin"))).Principal!;
        Assert.Equal("rp-admin", admin.FindFirst("client_id")?.Value);
        Assert.Equal("rp-admin", admin.FindFirst("azp")?.Value);
        // The role claim holds JSON array text, not a bare role name.
        Assert.Equal("[\"admin\"]", admin.FindFirst("role")?.Value);
        // Scope strings are compared whole, so both the members and their order are checked.
        Assert.Equal("openid miberex:api miberex:admin miberex:ai", admin.FindFirst("scope")?.Value);
        // The tenant comes from the token's organization id through the settings-based resolver.
        Assert.Equal("acme", admin.GetTenantCode());
        Assert.Equal(Hosts.AliceId, admin.FindFirst(JwtClaims.UamUserId)?.Value);

        // Its audience is the project resource id, not the Audience setting.
        var integration = (await hosts.AuthenticateAsync(await hosts.TokenAsync("sf-integration-globex", "openid"))).Principal!;
        Assert.Equal("globex", integration.GetTenantCode());
        Assert.Equal("openid miberex:api miberex:sf", integration.FindFirst("scope")?.Value);
        // No UAM user id is added for the integration client.
        Assert.Null(integration.FindFirst(JwtClaims.UamUserId));
    }

    [Fact]
    public async Task J2_a_manager_gets_the_ai_scope_and_a_machine_client_the_internal_one()
    {
        var machine = (await hosts.AuthenticateAsync(await hosts.TokenAsync("guardian-internal"))).Principal!;
        Assert.Equal("guardian-internal", machine.FindFirst("client_id")?.Value);
        // A machine client whose organization maps to no tenant gets a null tenant code.
        Assert.Null(machine.GetTenantCode());
        Assert.Equal("miberex:api miberex:internal openid", machine.FindFirst("scope")?.Value);

        // The forged token carries only the manager project role, under organization acme-org. It
        // gains miberex:ai but not miberex:admin.
        var manager = await hosts.AuthenticateAsync(hosts.SignedToken(
            ZitadelClaimReader.ProjectRolesClaimType,
            new Dictionary<string, object> { ["manager"] = new Dictionary<string, string> { ["acme-org"] = "acme-org" } }));
        Assert.Equal("openid miberex:api miberex:ai", manager.Principal!.FindFirst("scope")?.Value);
    }

    [Fact]
    public async Task J4_the_middleware_rewrites_the_identity_headers_from_the_token()
    {
        var token = await hosts.TokenAsync("acme-admin");
        // Every identity header is spoofed here, and the tenant header differs from the token's
        // tenant only in case.
        var (status, body) = await hosts.GetAsync(
            "/api/whoami",
            token,
            ("X-Client-Id", "spoofed"),
            ("X-Login-UserId", Hosts.BobId),
            ("X-Tenant-Code", "ACME"));

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("rp-admin", Text(body, "clientId"));
        // The header's "ACME" matches the token's tenant when case is ignored, so it is not
        // refused, and the reported value is the token's "acme".
        Assert.Equal("acme", Text(body, "tenantCode"));
        // The Bob id sent in X-Login-UserId is replaced by the Alice id taken from the token.
        Assert.Equal(Hosts.AliceId, Text(body, "loginUserId"));
        Assert.Equal(HttpStatusCode.OK, (await hosts.GetAsync("/api/admin", token)).Status);
    }

    [Fact]
    public async Task J4_foreign_tenants_missing_tokens_and_missing_rights_are_refused()
    {
        var admin = await hosts.TokenAsync("acme-admin");
        // A tenant header naming another tenant raises InvalidDataException in the enrichment,
        // which the example host maps to 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await hosts.GetAsync("/api/whoami", admin, ("X-Tenant-Code", "globex"))).Status);
        Assert.Equal(HttpStatusCode.Unauthorized, (await hosts.GetAsync("/api/whoami", null)).Status);
        // A valid token without the admin policy's rights gets 403, not 401.
        Assert.Equal(HttpStatusCode.Forbidden, (await hosts.GetAsync("/api/admin", await hosts.TokenAsync("acme-user"))).Status);
    }

    [Fact]
    public async Task J5_an_integration_client_acts_as_the_rp_user_it_names()
    {
        // The integration client names its acting user in the rp_user_id query parameter.
        var (status, body) = await hosts.GetAsync(
            "/api/whoami?rp_user_id=" + Hosts.AliceId,
            await hosts.TokenAsync("sf-integration-acme"));

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("acme", Text(body, "tenantCode"));
        Assert.Equal(Hosts.AliceId, Text(body, "loginUserId"));
    }

    [Fact]
    public async Task J5_rp_user_id_must_be_a_guid_of_a_user_of_the_tenant()
    {
        var token = await hosts.TokenAsync("sf-integration-acme");
        // "alice" is not a GUID, so the UAM user id format check refuses it.
        Assert.Equal(HttpStatusCode.Forbidden, (await hosts.GetAsync("/api/whoami?rp_user_id=alice", token)).Status);
        // The Bob id, though a GUID, is refused for this acme client.
        Assert.Equal(HttpStatusCode.Forbidden, (await hosts.GetAsync("/api/whoami", token, ("X-Login-UserId", Hosts.BobId))).Status);
    }

    [Fact]
    public async Task J5_an_email_matches_a_username_or_email_ignoring_case_but_no_deleted_user()
    {
        var token = await hosts.TokenAsync("sf-integration-acme");
        // The uppercase email matches Alice's email and "Alice" matches her username, so both
        // lookups ignore case.
        foreach (var email in new[] { "ALICE@acme.test", "Alice" })
        {
            var (_, body) = await hosts.GetAsync("/api/whoami", token, ("X-RP-User-Email", email));
            Assert.Equal(Hosts.AliceId, Text(body, "loginUserId"));
        }

        // Carol's user is deleted, so the request still passes but no login user is set.
        var deleted = await hosts.GetAsync("/api/whoami?rp_user_email=carol@acme.test", token);
        Assert.Equal(HttpStatusCode.OK, deleted.Status);
        Assert.Equal(string.Empty, Text(deleted.Body, "loginUserId"));
    }

    [Fact]
    public async Task J5_an_unknown_email_passes_as_non_rp_only_where_the_tenant_allows_it()
    {
        // A fresh address on each run keeps the log count below at exactly one for this test.
        var email = $"guest-{Guid.NewGuid():N}@acme.test";
        var admitted = await hosts.GetAsync("/api/whoami", await hosts.TokenAsync("sf-integration-acme"), ("X-RP-User-Email", email));
        Assert.Equal(HttpStatusCode.OK, admitted.Status);
        Assert.Equal(string.Empty, Text(admitted.Body, "loginUserId"));
        // The test polls the log for up to five seconds, because the NonRpApiAccess usage line may
        // not be written yet when the response returns. The count of one checks that it is
        // recorded once.
        Assert.True(SpinWait.SpinUntil(
            () => hosts.ExampleLog.Lines.Count(line => line.Contains("NonRpApiAccess") && line.Contains(email)) == 1,
            TimeSpan.FromSeconds(5)));

        // The same unknown email is refused for the globex client, whose tenant does not allow
        // non-RP users.
        var refused = await hosts.GetAsync("/api/whoami", await hosts.TokenAsync("sf-integration-globex"), ("X-RP-User-Email", email));
        Assert.Equal(HttpStatusCode.Forbidden, refused.Status);
    }

    [Fact]
    public async Task J5_a_login_user_in_the_token_wins_and_other_clients_are_left_alone()
    {
        // The acme-user token is not an integration client, so a bad rp_user_id and a foreign
        // email pass unchecked and set no login user.
        var (status, body) = await hosts.GetAsync(
            "/api/whoami?rp_user_id=not-a-guid",
            await hosts.TokenAsync("acme-user"),
            ("X-RP-User-Email", "bob@globex.test"));
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal(string.Empty, Text(body, "loginUserId"));

        // Builds a principal that already has a UAM user id, as an integration client would after
        // enrichment.
        var principal = new System.Security.Claims.ClaimsPrincipal(new System.Security.Claims.ClaimsIdentity(
            [new("role", "sf-integration"), new(JwtClaims.UamUserId, Hosts.AliceId)], "SpaceGate"));
        // With no email resolver, the invalid id and the email are still not acted on: the result
        // is Resolved(null).
        var enrichment = await SpaceGateApexUserContextEnricher.EnrichActingUserAsync(
            principal, "acme", "not-a-guid", "bob@globex.test", emailResolver: null);
        Assert.Equal(ApexActingUserEnrichment.Resolved(null), enrichment);
        // The login user id already in the principal stays as it was.
        Assert.Equal(Hosts.AliceId, LoginUserIdClaimReader.GetLoginUserId(principal));
    }

    [Fact]
    public async Task J7_inbound_grpc_needs_a_token_with_the_internal_service_scopes()
    {
        using var channel = GrpcChannel.ForAddress(hosts.GrpcUrl);
        var client = new Caller.CallerClient(channel);

        // Turns each call into its gRPC status code: OK on success, and the code of the
        // RpcException otherwise.
        async Task<StatusCode> CallWith(string? token)
        {
            try
            {
                await client.GetClientIdAsync(new ClientIdRequest(), token is null ? null : new Metadata { { "Authorization", "Bearer " + token } });
                return StatusCode.OK;
            }
            catch (RpcException exception)
            {
                return exception.StatusCode;
            }
        }

        Assert.Equal(StatusCode.Unauthenticated, await CallWith(null));
        Assert.Equal(StatusCode.Unauthenticated, await CallWith("not-a-token"));
        // A valid token that lacks the internal service scopes authenticates but is denied.
        Assert.Equal(StatusCode.PermissionDenied, await CallWith(await hosts.TokenAsync("plain-machine")));

        // The example's REST endpoint calls the method with the outbound machine token.
        var (status, body) = await hosts.GetAsync("/api/grpc-caller", null);
        Assert.Equal(HttpStatusCode.OK, status);
        // The outbound machine token belongs to guardian-internal, so that is the authorized party
        // the gRPC method reports.
        Assert.Equal("guardian-internal", Text(body, "clientId"));
    }

    [Fact]
    public async Task J7_health_calls_and_a_host_without_inbound_checks_need_no_token()
    {
        // A health check call without a token still reaches the method, which sees no authorized
        // party.
        Assert.Equal(string.Empty, await RunInterceptorAsync(hosts.Example, "/grpc.health.v1.Health/Check"));

        await using var open = hosts.BuildExample("--SpaceGate:RequireInboundGrpcAuthentication", "false");
        // With inbound checks turned off, the method sees the client id "local-dev" instead of a
        // refusal.
        Assert.Equal("local-dev", await RunInterceptorAsync(open, "/example.Caller/GetClientId"));
    }

    /// <summary>Runs the host's interceptor on a call without a token; the client id the method sees.</summary>
    private static async Task<string> RunInterceptorAsync(WebApplication host, string method)
    {
        using var scope = host.Services.CreateScope();
        var accessor = scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>();
        // The interceptor is run directly, outside a real gRPC pipeline, so a fresh HttpContext is
        // put into the accessor. The continuation then reads the user from that same context after
        // the interceptor has run.
        accessor.HttpContext = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
        var interceptor = scope.ServiceProvider.GetRequiredService<SpaceGateGrpcServerAuthenticationInterceptor>();

        // The fake call context carries only the method name and empty metadata, so no
        // Authorization header reaches the interceptor.
        var reply = await interceptor.UnaryServerHandler<ClientIdRequest, ClientIdReply>(
            new ClientIdRequest(),
            new FakeCallContext(method, new Metadata()),
            (_, _) => Task.FromResult(new ClientIdReply
            {
                ClientId = AuthorizedPartyClaimReader.GetAuthorizedParty(accessor.HttpContext.User) ?? string.Empty
            }));
        return reply.ClientId;
    }
}
