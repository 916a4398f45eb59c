/*
 * Extension methods that register the resolver implementations used during claim enrichment, each
 * as a scoped service so one instance serves a request.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace CYVITIX.Guardian;

public static class SpaceGateServiceCollectionExtensions
{
    public static IServiceCollection AddSpaceGateClaimEnrichment<TOrgIdTenantResolver>(this IServiceCollection services)
        where TOrgIdTenantResolver : class, IOrgIdTenantResolver
    {
        // AddScoped appends rather than replaces, so calling this twice leaves two registrations,
        // and resolving a single service returns the last one added.
        services.AddScoped<IOrgIdTenantResolver, TOrgIdTenantResolver>();
        return services;
    }

    /// <summary>
    /// Registers service-specific ZITADEL subject → <c>UamUserId</c> resolution.
    /// </summary>
    public static IServiceCollection AddZitadelUamUserIdResolution<TResolver>(this IServiceCollection services)
        where TResolver : class, IUamUserIdFromZitadelResolver
    {
        services.AddScoped<IUamUserIdFromZitadelResolver, TResolver>();
        return services;
    }

    /// <summary>
    /// Registers service-specific token email → <c>UamUserId</c> resolution.
    /// </summary>
    public static IServiceCollection AddUamUserIdFromEmailResolution<TResolver>(this IServiceCollection services)
        where TResolver : class, IUamUserIdFromEmailResolver
    {
        services.AddScoped<IUamUserIdFromEmailResolver, TResolver>();
        // TryAddScoped keeps any INonRpTenantPolicy registered earlier and adds the default only
        // when none exists.
        services.TryAddScoped<INonRpTenantPolicy, NonRpTenantPolicy>();
        return services;
    }

    /// <inheritdoc cref="AddUamUserIdFromEmailResolution{TResolver}(IServiceCollection)"/>
    public static IServiceCollection AddUamUserIdFromEmailResolution(this IServiceCollection services)
    {
        // Parameterless overload that registers the default resolver type.
        return services.AddUamUserIdFromEmailResolution<UamUserIdFromEmailResolver>();
    }
}
