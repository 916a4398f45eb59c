// Stand-in for the outside package CYVITIX.Service.Datastore.Postgres, which no registry serves: only
// the members that CYVITIX.Guardian calls, over an in-memory store keyed by tenant code instead of
// PostgreSQL.
using System.Collections.Concurrent;
using CYVITIX.Service.Datastore.Postgres.DomainModels;
using CYVITIX.Service.Datastore.Postgres.Repositories;

namespace CYVITIX.Service.Datastore.Postgres.DomainModels
{
    public sealed class User
    {
        public string Id { get; set; } = string.Empty;
        public string? Username { get; set; }
        public string? Email { get; set; }
        public bool IsDeleted { get; set; }
    }

    public sealed class Client
    {
        public ClientCRMDetails? CRMDetails { get; set; }
    }

    public sealed class ClientCRMDetails
    {
        public bool IsNonRPUserAllowed { get; set; }
    }
}

namespace CYVITIX.Service.Datastore.Postgres.Repositories
{
    public interface IEntityRepository<T> where T : class
    {
        /// <summary>First entity of the tenant that matches, or null.</summary>
        Task<T?> GetFirstOrDefaultAsync(
            string tenantCode,
            Func<T, bool> predicate,
            CancellationToken cancellationToken = default);

        /// <summary>First entity of the tenant (a tenant's client), or null.</summary>
        Task<T?> GetFirstOrDefaultByTenantCodeAsync(string tenantCode, CancellationToken cancellationToken = default);
    }

    /// <summary>Entities held in memory per tenant code; fill it with Add before use.</summary>
    public sealed class InMemoryEntityRepository<T> : IEntityRepository<T> where T : class
    {
        private readonly ConcurrentDictionary<string, List<T>> _byTenant = new(StringComparer.OrdinalIgnoreCase);

        public void Add(string tenantCode, T entity) => _byTenant.GetOrAdd(tenantCode, _ => new List<T>()).Add(entity);

        public Task<T?> GetFirstOrDefaultAsync(
            string tenantCode,
            Func<T, bool> predicate,
            CancellationToken cancellationToken = default) =>
            Task.FromResult(Entities(tenantCode).FirstOrDefault(predicate));

        public Task<T?> GetFirstOrDefaultByTenantCodeAsync(string tenantCode, CancellationToken cancellationToken = default) =>
            Task.FromResult(Entities(tenantCode).FirstOrDefault());

        private IEnumerable<T> Entities(string tenantCode) =>
            _byTenant.TryGetValue(tenantCode, out var entities) ? entities : Enumerable.Empty<T>();
    }
}

namespace CYVITIX.Service.Datastore.Postgres.Services.Cache
{
    public interface IClientCacheService
    {
        Task<Client?> GetClientAsync(string tenantCode);
    }

    /// <summary>Keeps each tenant's client once it has been read from the repository.</summary>
    public sealed class ClientCacheService(IEntityRepository<Client> clientRepository) : IClientCacheService
    {
        private readonly ConcurrentDictionary<string, Client> _clients = new(StringComparer.OrdinalIgnoreCase);

        public async Task<Client?> GetClientAsync(string tenantCode)
        {
            if (_clients.TryGetValue(tenantCode, out var cached))
            {
                return cached;
            }

            var client = await clientRepository.GetFirstOrDefaultByTenantCodeAsync(tenantCode).ConfigureAwait(false);
            if (client is not null)
            {
                _clients[tenantCode] = client;
            }

            return client;
        }
    }
}
