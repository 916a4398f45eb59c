/*
 * Role keys and application identifiers kept as string constants, so every comparison against a
 * role or application uses the same text.
 */
namespace CYVITIX.Guardian;

/// <summary>
/// Stable role key constants.
/// </summary>
public static class SpaceGateRoles
{
    public const string Admin = "admin";
    public const string Manager = "manager";
    public const string User = "user";
    public const string SalesforceIntegration = "sf-integration";
    public const string ApiClient = "api_client";
}

/// <summary>
/// Stable application key constants.
/// </summary>
public static class SpaceGateApplicationIds
{
    public const string Api = "rp-api";
    public const string Web = "rp-web";
    public const string Mobile = "rp-mobile";
    public const string MobileVoip = "rp-mobile-voip";
    public const string RocketVideo = "rp-video";
    public const string AdminPortal = "rp-admin";
    public const string Apex = "rp-apex";
    /// <summary>
    /// Used as a prefix rather than a full application id; its text is the same as the
    /// SalesforceIntegration role key.
    /// </summary>
    public const string SalesforceIntegrationPrefix = "sf-integration";
}
