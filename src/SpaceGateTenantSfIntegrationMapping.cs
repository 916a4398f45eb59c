namespace CYVITIX.Guardian;

/// <summary>
/// Per-tenant ZITADEL M2M credentials for Sales Force introspection.
/// </summary>
public sealed class SpaceGateTenantSfIntegrationMapping
{
    /// <summary>Tenant ORG_ID code.</summary>
    public string TenantCode { get; set; } = string.Empty;

    /// <summary>SF M2M ZITADEL clientId.</summary>
    public string ZitadelClientId { get; set; } = string.Empty;

    /// <summary>SF M2M ZITADEL clientSecret.</summary>
    public string ZitadelClientSecret { get; set; } = string.Empty;
}
