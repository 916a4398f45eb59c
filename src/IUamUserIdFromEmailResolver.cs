namespace CYVITIX.Guardian;

/// <summary>
/// Resolves UAM <c>users.id</c> from a SpaceGate validated email (<c>X-RP-User-Email</c>) or username.
/// </summary>
public interface IUamUserIdFromEmailResolver
{
    Task<string?> ResolveUamUserIdByEmailAsync(
        string tenantCode,
        string email,
        CancellationToken cancellationToken = default);

    Task<bool> IsUserInTenantAsync(
        string tenantCode,
        string uamUserId,
        CancellationToken cancellationToken = default);
}
