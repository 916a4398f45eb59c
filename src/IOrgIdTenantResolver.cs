using CYVITIX.Service.Datastore.Postgres.DomainModels;
using CYVITIX.Service.Datastore.Postgres.Repositories;

namespace CYVITIX.Guardian;

/// <summary>
/// Resolves the tenant code for a Zitadel organization id.
/// </summary>
public interface IOrgIdTenantResolver
{
    /// <summary>
    /// A null result means no tenant could be resolved for the organization id.
    /// </summary>
    Task<string?> ResolveTenantCodeAsync(string? zitadelOrganizationId, CancellationToken cancellationToken = default);
}
