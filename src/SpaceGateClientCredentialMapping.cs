namespace CYVITIX.Guardian;

/// <summary>
/// Maps a Zitadel OAuth <c>client_id</c> to the legacy application <c>clientId</c>.
/// </summary>
public sealed class SpaceGateClientCredentialMapping
{
    /// <summary>
    /// Legacy client id used as client_id and azp when ZitadelClientId matches the token's
    /// authorized party.
    /// </summary>
    public string ClientId { get; set; } = string.Empty;
    public string ZitadelClientId { get; set; } = string.Empty;
    public string ZitadelClientSecret { get; set; } = string.Empty;
}
