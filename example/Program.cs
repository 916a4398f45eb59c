// The example host: a service that uses CYVITIX.Guardian as written, against the Zitadel stand-in.
using Grpc.Core;
using Grpc.Net.Client;
using CYVITIX.Service.Base.Services.Discovery.Authentication;
using CYVITIX.Service.Base.Services.PlatformUsage;
using CYVITIX.Service.Datastore.Postgres.DomainModels;
using CYVITIX.Service.Datastore.Postgres.Repositories;
using CYVITIX.Service.Datastore.Postgres.Services.Cache;

namespace CYVITIX.Guardian.Example;

public static class Program
{
    /// <summary>
    /// Build returns the configured app without starting it, and Main only runs what Build returns.
    /// </summary>
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var configuration = builder.Configuration;

        builder.Services.AddSpaceGateInboundGrpcServer(configuration);
        builder.Services.AddGuardianScopePolicies();
        builder.Services.AddSpaceGateClaimEnrichment<SettingsOrgIdTenantResolver>();
        builder.Services.AddZitadelUamUserIdResolution<SettingsUamUserIdResolver>();
        // Each child of Example:Datastore is one tenant, and its key is the tenant code that
        // AddDatastore seeds the in-memory repositories under.
        AddDatastore(builder.Services, configuration.GetSection("Example:Datastore"));
        builder.Services.AddUamUserIdFromEmailResolution();
        builder.Services.AddSingleton<IPlatformUsageRecorder, LoggingPlatformUsageRecorder>();
        builder.Services.AddSpaceGateOutboundGrpcAuthentication(configuration);
        builder.Services.AddGrpc(options => options.UseSpaceGateInboundGrpcAuthentication());
        builder.Services.AddProblemDetails();

        var app = builder.Build();
        // The enrichment refuses a request by throwing InvalidDataException; this host answers 403.
        app.UseExceptionHandler(new ExceptionHandlerOptions
        {
            StatusCodeSelector = exception => exception is InvalidDataException ? StatusCodes.Status403Forbidden : StatusCodes.Status500InternalServerError
        });
        // This comes after the exception handler, so an InvalidDataException it throws passes
        // through that handler and becomes 403. Registered before the handler, the exception would
        // not be caught there.
        app.UseTokenContextEnrichment();
        app.UseAuthorization();

        // Both routes answer with DescribeRequest and differ only in policy. The same token can
        // pass /api/whoami and still get 403 on /api/admin.
        app.MapGet("/api/whoami", DescribeRequest).RequireAuthorization(GuardianScopePolicyNames.Api);
        app.MapGet("/api/admin", DescribeRequest).RequireAuthorization(GuardianScopePolicyNames.AdminPortal);
        app.MapGrpcService<CallerService>();

        // Calls this host's own gRPC endpoint with the machine token, as a service calls another.
        app.MapGet("/api/grpc-caller", async (IOutboundGrpcTokenProvider tokenProvider, CancellationToken cancellationToken) =>
        {
            // This route has no policy. The token is fetched from the provider on each call, and
            // nothing is taken from the incoming request.
            var token = await tokenProvider.GetBearerTokenAsync(cancellationToken);
            // One channel per request, disposed when the handler returns. The address is this
            // host's own Kestrel gRPC endpoint.
            using var channel = GrpcChannel.ForAddress(configuration["Kestrel:Endpoints:Grpc:Url"]!);
            var reply = await new Caller.CallerClient(channel).GetClientIdAsync(
                new ClientIdRequest(),
                new Metadata { { "Authorization", "Bearer " + token } },
                cancellationToken: cancellationToken);
            return Results.Ok(new { reply.ClientId });
        });

        return app;
    }

    /// <summary>
    /// This runs after the enrichment middleware, so the header values shown are the ones it
    /// rewrote. An absent header gives an empty string and an absent claim gives null.
    /// </summary>
    private static IResult DescribeRequest(HttpContext context) => Results.Ok(new
    {
        clientId = context.Request.Headers["X-Client-Id"].ToString(),
        tenantCode = context.Request.Headers["X-Tenant-Code"].ToString(),
        loginUserId = context.Request.Headers["X-Login-UserId"].ToString(),
        role = context.User.FindFirst("role")?.Value,
        scope = context.User.FindFirst("scope")?.Value
    });

    /// <summary>The in-memory datastore of the stub, seeded per tenant code from settings.</summary>
    private static void AddDatastore(IServiceCollection services, IConfigurationSection tenants)
    {
        var users = new InMemoryEntityRepository<User>();
        var clients = new InMemoryEntityRepository<Client>();
        foreach (var tenant in tenants.GetChildren())
        {
            // A tenant without a Client section still gets a Client whose CRMDetails is null, and
            // a tenant without Users gets no users.
            clients.Add(tenant.Key, tenant.GetSection("Client").Get<Client>() ?? new Client());
            foreach (var user in tenant.GetSection("Users").Get<List<User>>() ?? new List<User>())
            {
                users.Add(tenant.Key, user);
            }
        }

        // The filled instances are singletons, so every request reads the same seeded entities.
        services.AddSingleton<IEntityRepository<User>>(users);
        services.AddSingleton<IEntityRepository<Client>>(clients);
        services.AddSingleton<IClientCacheService, ClientCacheService>();
    }
}

/// <summary>Zitadel organization id to tenant code, from Example:OrganizationTenants.</summary>
public sealed class SettingsOrgIdTenantResolver(IConfiguration configuration) : IOrgIdTenantResolver
{
    /// <summary>
    /// Reads Example:OrganizationTenants:{id}; an organization id with no entry yields a null
    /// tenant code.
    /// </summary>
    public Task<string?> ResolveTenantCodeAsync(string? zitadelOrganizationId, CancellationToken cancellationToken = default) =>
        Task.FromResult(configuration[$"Example:OrganizationTenants:{zitadelOrganizationId}"]);
}

/// <summary>Tenant and Zitadel subject to UAM user id, from Example:UamUserIds.</summary>
public sealed class SettingsUamUserIdResolver(IConfiguration configuration) : IUamUserIdFromZitadelResolver
{
    /// <summary>
    /// The key has two levels, tenant then subject, as in Example:UamUserIds:acme:{subject}. A pair
    /// with no entry yields null.
    /// </summary>
    public Task<string?> ResolveUamUserIdAsync(string? tenantCode, string? zitadelUserId, CancellationToken cancellationToken = default) =>
        Task.FromResult(configuration[$"Example:UamUserIds:{tenantCode}:{zitadelUserId}"]);
}

/// <summary>Answers the client id of the principal the inbound interceptor set.</summary>
public sealed class CallerService : Caller.CallerBase
{
    /// <summary>
    /// With no authorized party claim on the call's principal, the reply carries an empty string.
    /// </summary>
    public override Task<ClientIdReply> GetClientId(ClientIdRequest request, ServerCallContext context) =>
        Task.FromResult(new ClientIdReply
        {
            ClientId = AuthorizedPartyClaimReader.GetAuthorizedParty(context.GetHttpContext().User) ?? string.Empty
        });
}
