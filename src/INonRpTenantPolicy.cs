/*
 * Declares the per-tenant check that decides whether non-RP users are admitted; the tenant code
 * may be null.
 */
using Microsoft.Extensions.Options;
using CYVITIX.Service.Datastore.Postgres.DomainModels;
using CYVITIX.Service.Datastore.Postgres.Repositories;

namespace CYVITIX.Guardian;

public interface INonRpTenantPolicy
{
    Task<bool> IsNonRpUserAllowedAsync(string? tenantCode, CancellationToken cancellationToken = default);
}
