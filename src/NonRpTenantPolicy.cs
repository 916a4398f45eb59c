/*
 * Decides whether a tenant permits non-RP users by loading the tenant's client record, from the
 * cache first, and reading its CRM flag.
 */
using System.Threading;
using CYVITIX.Service.Datastore.Postgres.DomainModels;
using CYVITIX.Service.Datastore.Postgres.Repositories;
using CYVITIX.Service.Datastore.Postgres.Services.Cache;

namespace CYVITIX.Guardian;

public sealed class NonRpTenantPolicy : INonRpTenantPolicy
{
    private readonly IClientCacheService _clientCache;
    private readonly IEntityRepository<Client> _clientRepository;

    public NonRpTenantPolicy(
        IClientCacheService clientCache,
        IEntityRepository<Client> clientRepository)
    {
        _clientCache = clientCache;
        _clientRepository = clientRepository;
    }

    public async Task<bool> IsNonRpUserAllowedAsync(string? tenantCode, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(tenantCode))
        {
            return false;
        }

        // Trimmed once so that both lookups use the same key, e.g. " acme " becomes "acme".
        var trimmed = tenantCode.Trim();
        // The repository is queried only when the cache returns null, and only that call receives
        // the cancellation token.
        var client = await _clientCache.GetClientAsync(trimmed).ConfigureAwait(false)
            ?? await _clientRepository.GetFirstOrDefaultByTenantCodeAsync(trimmed, cancellationToken).ConfigureAwait(false);

        // A missing client, missing CRM details or a null flag all count as not allowed.
        return client?.CRMDetails?.IsNonRPUserAllowed == true;
    }
}
