/*
 * Configuration for one user application: client id, optional legacy client id, secret and
 * redirect URI.
 */
namespace CYVITIX.Guardian;

public sealed class SpaceGateUserApplicationMapping
{
    public string? LegacyClientId { get; set; }
    public string ClientId { get; set; } = string.Empty;
    public string ZitadelClientSecret { get; set; } = string.Empty;
    public string RedirectUri { get; set; } = string.Empty;
}
