using CYVITIX.Service.Datastore.Postgres.DomainModels;
using CYVITIX.Service.Datastore.Postgres.Repositories;

namespace CYVITIX.Guardian;

/// <summary>
/// Resolves the UAM user id from a Zitadel subject within a tenant.
/// </summary>
public interface IUamUserIdFromZitadelResolver
{
    Task<string?> ResolveUamUserIdAsync(
        string? tenantCode,
        string? zitadelUserId,
        CancellationToken cancellationToken = default);
}
