using Grpc.AspNetCore.Server;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using CYVITIX.Service.Base.Services.Discovery.Authentication;

namespace CYVITIX.Guardian;

public static class SpaceGateGrpcAuthenticationExtensions
{
    /// <summary>
    /// Registers the outbound side. The machine token provider is a singleton and is exposed again
    /// as IOutboundGrpcTokenProvider, so both resolve to one instance.
    /// </summary>
    public static IServiceCollection AddSpaceGateOutboundGrpcAuthentication(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        services.Configure<SpaceGateInternalServiceOptions>(configuration.GetSection(SpaceGateInternalServiceOptions.SectionName));

        // The named client must match HttpClientName, because the token client creates its
        // HttpClient by that name.
        services.AddHttpClient(SpaceGateClientCredentialsTokenClient.HttpClientName);
        services.AddSingleton<SpaceGateClientCredentialsTokenClient>();
        services.AddSingleton<SpaceGateMachineAccessTokenProvider>();
        services.AddSingleton<IOutboundGrpcTokenProvider>(sp => sp.GetRequiredService<SpaceGateMachineAccessTokenProvider>());
        return services;
    }

    /// <summary>
    /// Validates inbound gRPC SpaceGate machine bearer tokens and ensures MVC HttpContext has the JWT principal.
    /// Reflection and Health remain anonymous for tooling.
    /// </summary>
    public static IServiceCollection AddSpaceGateInboundGrpcAuthentication(
        this IServiceCollection services)
    {
        // Scoped because the interceptor works on the current request's HttpContext. Adding it to
        // the gRPC pipeline still needs UseSpaceGateInboundGrpcAuthentication.
        services.AddScoped<SpaceGateGrpcServerAuthenticationInterceptor>();
        return services;
    }

    /// <summary>
    /// Registers SpaceGate authentication plus the gRPC inbound interceptor.
    /// </summary>
    public static IServiceCollection AddSpaceGateInboundGrpcServer(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        var spaceGateSection = configuration.GetSection("SpaceGate");
        // These options are bound right away because the authentication setup needs values during
        // registration, before IOptions can be resolved.
        var spaceGateOptions = spaceGateSection.Get<SpaceGateOptions>() ?? new SpaceGateOptions();
        services.Configure<SpaceGateOptions>(spaceGateSection);
        // The binder appends configured roles to the prefilled defaults; configured roles replace them.
        services.PostConfigure<SpaceGateOptions>(options => options.DefaultTenantGrantRoles =
            spaceGateSection.GetSection(nameof(SpaceGateOptions.DefaultTenantGrantRoles)).Get<List<string>>() ?? options.DefaultTenantGrantRoles);
        services.AddHttpContextAccessor();

        services.AddSpaceGateAuthentication(
            spaceGateOptions,
            options => options.RequireHttpsMetadata = spaceGateOptions.RequireHttpsMetadata);

        services.AddSpaceGateInboundGrpcAuthentication();
        return services;
    }

    /// <summary>
    /// Registers the SpaceGate gRPC interceptor for MVC gRPC services exposed by this host.
    /// </summary>
    public static void UseSpaceGateInboundGrpcAuthentication(
        this GrpcServiceOptions options)
    {
        options.Interceptors.Add<SpaceGateGrpcServerAuthenticationInterceptor>();
    }
}
