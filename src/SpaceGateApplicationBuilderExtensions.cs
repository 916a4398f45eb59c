using Microsoft.AspNetCore.Builder;

namespace CYVITIX.Guardian;

/// <summary>
/// Call after authentication and tenant middleware, as the enrichment reads their results.
/// </summary>
public static class SpaceGateApplicationBuilderExtensions
{
    /// <summary>
    /// Enriches <c>LoginUserContext</c> after auth + tenant middleware.
    /// </summary>
    public static IApplicationBuilder UseTokenContextEnrichment(this IApplicationBuilder app) =>
        app.UseMiddleware<TokenContextEnrichmentMiddleware>();
}
