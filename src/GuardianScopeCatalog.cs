/*
 * String constants for authorization: policy names grouped by scope, role, client and composite
 * prefixes, and the OAuth scope values alongside them, including the standard OpenID Connect
 * scopes. Nothing here registers or evaluates a policy. The values only serve as shared keys, so
 * changing one changes every place that matches on it.
 */
namespace CYVITIX.Guardian;

/// <summary>
/// Authorization policy names for API routes.
/// </summary>
public static class GuardianScopePolicyNames
{
    /// <summary>
    /// Each scope policy name has a like-named entry in GuardianScopes, but no code here links the
    /// two.
    /// </summary>
    public const string Api = "Guardian.Scope.Api";
    public const string Admin = "Guardian.Scope.Admin";
    public const string Ai = "Guardian.Scope.Ai";
    public const string Salesforce = "Guardian.Scope.Salesforce";
    public const string Internal = "Guardian.Scope.Internal";

    public const string RoleAdmin = "Guardian.Role.Admin";
    public const string RoleManager = "Guardian.Role.Manager";
    public const string RoleUser = "Guardian.Role.User";
    public const string RoleSalesforceIntegration = "Guardian.Role.SalesforceIntegration";

    public const string ClientWeb = "Guardian.Client.Web";
    public const string ClientMobile = "Guardian.Client.Mobile";
    public const string ClientAdminPortal = "Guardian.Client.AdminPortal";

    public const string EndUserApi = "Guardian.Composite.EndUserApi";
    public const string AdminPortal = "Guardian.Composite.AdminPortal";
    public const string SalesforcePackage = "Guardian.Composite.SalesforcePackage";
    public const string InternalService = "Guardian.Composite.InternalService";
}

/// <summary>
/// OAuth scope strings.
/// </summary>
public static class GuardianScopes
{
    /// <summary>
    /// Custom scopes share one prefix with a colon separator. The last four entries are standard
    /// OpenID Connect scope values, and offline_access is the one used to request refresh tokens.
    /// </summary>
    public const string Api = "miberex:api";
    public const string Admin = "miberex:admin";
    public const string Ai = "miberex:ai";
    public const string Salesforce = "miberex:sf";
    public const string Internal = "miberex:internal";

    public const string OpenId = "openid";
    public const string Profile = "profile";
    public const string Email = "email";
    public const string OfflineAccess = "offline_access";
}
