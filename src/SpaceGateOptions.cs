namespace CYVITIX.Guardian;

public class SpaceGateOptions
{
    public string Authority { get; set; } = string.Empty;
    /// <summary>
    /// Default expected audience when configuration does not set one.
    /// </summary>
    public string Audience { get; set; } = SpaceGateApplicationIds.Api;
    /// <summary>
    /// Metadata must be fetched over HTTPS unless this is turned off, for example in local setups.
    /// </summary>
    public bool RequireHttpsMetadata { get; set; } = true;
    /// <summary>
    /// When true, gRPC calls to SpaceGate-protected services must carry a valid ZITADEL JWT.
    /// </summary>
    public bool RequireInboundGrpcAuthentication { get; set; } = true;
    /// <summary>
    /// ZITADEL project ID (used for project grants).
    /// </summary>
    public string ProjectResourceId { get; set; } = string.Empty;
    /// <summary>
    /// Personal Access Token for calling SpaceGate Bridge API (JWT format).
    /// Leave empty to disable runtime PAT binding.
    /// </summary>
    public string BridgePersonalAccessToken { get; set; } = string.Empty;
    /// <summary>
    /// Personal Access Token for calling ZITADEL Management API (JWT format).
    /// </summary>
    public string ManagementPersonalAccessToken { get; set; } = string.Empty;
    /// <summary>
    /// HMAC secret for ZITADEL preaccesstoken_creation_v1 webhook signatures.
    /// </summary>
    public string PreAccessTokenWebhookSigningKey { get; set; } = string.Empty;
    /// <summary>
    /// SpaceGate platform project ZITADEL id.
    /// </summary>
    public string PlatformProjectId { get; set; } = string.Empty;
    /// <summary>
    /// Default project roles for tenant grants.
    /// </summary>
    public List<string> DefaultTenantGrantRoles { get; set; } = new()
    {
        SpaceGateRoles.Admin,
        SpaceGateRoles.Manager,
        SpaceGateRoles.User,
        SpaceGateRoles.SalesforceIntegration
    };
    /// <summary>
    /// The three mapping lists start empty, so an unbound section gives no mappings rather than
    /// null.
    /// </summary>
    public List<SpaceGateClientCredentialMapping> ClientCredentialMappings { get; set; } = new();
    public List<SpaceGateUserApplicationMapping> UserApplicationMappings { get; set; } = new();
    public List<SpaceGateTenantSfIntegrationMapping> SfIntegrationMappings { get; set; } = new();
}
