/*
 * Queries the tenant-scoped user repository, skipping deleted users. One method matches a username
 * or email to the given address ignoring case; the other checks that a user with a given id exists
 * in the tenant. Blank input returns null or false without running a query.
 */
using CYVITIX.Service.Datastore.Postgres.DomainModels;
using CYVITIX.Service.Datastore.Postgres.Repositories;

namespace CYVITIX.Guardian;

/// <summary>
/// Resolves non-RP UAM users by tenant-scoped email/username for SpaceGate <c>X-RP-User-Email</c>.
/// </summary>
public sealed class UamUserIdFromEmailResolver : IUamUserIdFromEmailResolver
{
    private readonly IEntityRepository<User> _userRepository;

    public UamUserIdFromEmailResolver(IEntityRepository<User> userRepository)
    {
        _userRepository = userRepository;
    }

    public async Task<string?> ResolveUamUserIdByEmailAsync(
        string tenantCode,
        string email,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(tenantCode) || string.IsNullOrWhiteSpace(email))
        {
            return null;
        }

        var normalizedEmail = email.Trim().ToLowerInvariant();
        var user = await _userRepository.GetFirstOrDefaultAsync(
            tenantCode.Trim(),
            u => !u.IsDeleted
                 && ((u.Username != null && u.Username.ToLower() == normalizedEmail)
                     || (u.Email != null && u.Email.ToLower() == normalizedEmail)),
            cancellationToken).ConfigureAwait(false);

        return user?.Id;
    }

    public async Task<bool> IsUserInTenantAsync(
        string tenantCode,
        string uamUserId,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(tenantCode) || string.IsNullOrWhiteSpace(uamUserId))
        {
            return false;
        }

        // The id is trimmed but compared exactly, so a difference in case does not match.
        var normalizedUserId = uamUserId.Trim();
        var user = await _userRepository.GetFirstOrDefaultAsync(
            tenantCode.Trim(),
            u => u.Id == normalizedUserId && !u.IsDeleted,
            cancellationToken).ConfigureAwait(false);

        return user is not null;
    }
}
