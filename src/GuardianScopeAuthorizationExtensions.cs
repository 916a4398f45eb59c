using Microsoft.Extensions.DependencyInjection;

namespace CYVITIX.Guardian;

public static class GuardianScopeAuthorizationExtensions
{
    public static IServiceCollection AddGuardianScopePolicies(this IServiceCollection services)
        => services.AddGuardianScopePolicies(_ => { });

    public static IServiceCollection AddGuardianScopePolicies(
        this IServiceCollection services,
        Action<Microsoft.AspNetCore.Authorization.AuthorizationOptions> configureAuthorization)
    {
        // Standard policies are added first so the caller's callback can replace any of them by
        // name.
        services.AddAuthorization(options =>
        {
            RegisterStandardPolicies(options);
            configureAuthorization(options);
        });

        return services;
    }

    private static void RegisterStandardPolicies(Microsoft.AspNetCore.Authorization.AuthorizationOptions options)
    {
        // Every policy requires an authenticated user; the readers also return false for anonymous
        // principals.
        AddScopePolicy(options, "Guardian.Scope.Api", "miberex:api");
        // Admin access is granted by either the admin scope or the admin role, unlike the
        // composite admin portal policy.
        AddAdminPolicy(options);
        AddScopePolicy(options, "Guardian.Scope.Ai", "miberex:ai");
        AddScopePolicy(options, "Guardian.Scope.Salesforce", "miberex:sf");
        AddScopePolicy(options, "Guardian.Scope.Internal", "miberex:internal");

        AddRolePolicy(options, "Guardian.Role.Admin", "admin");
        AddRolePolicy(options, "Guardian.Role.Manager", "manager");
        AddRolePolicy(options, "Guardian.Role.User", "user");
        AddRolePolicy(options, "Guardian.Role.SalesforceIntegration", "sf-integration");

        // Client policies match the token's authorized party, taken from "azp" or else
        // "client_id".
        AddClientPolicy(options, "Guardian.Client.Web", "rp-web");
        AddClientPolicy(options, "Guardian.Client.Mobile", "rp-mobile");
        AddClientPolicy(options, "Guardian.Client.AdminPortal", "rp-admin");

        // Same check as Guardian.Scope.Api, registered under a separate name.
        options.AddPolicy("Guardian.Composite.EndUserApi", policy =>
        {
            policy.RequireAuthenticatedUser();
            policy.RequireAssertion(ctx =>
                ScopeClaimReader.HasScope(ctx.User, "miberex:api"));
        });

        options.AddPolicy("Guardian.Composite.AdminPortal", policy =>
        {
            policy.RequireAuthenticatedUser();
            // Stricter than Guardian.Scope.Admin: needs both the admin scope and the admin role.
            policy.RequireAssertion(ctx =>
                ScopeClaimReader.HasScope(ctx.User, "miberex:admin")
                && RoleClaimReader.HasRole(ctx.User, "admin"));
        });

        options.AddPolicy("Guardian.Composite.SalesforcePackage", policy =>
        {
            policy.RequireAuthenticatedUser();
            // Either the Salesforce scope or the general API scope is enough.
            policy.RequireAssertion(ctx =>
                ScopeClaimReader.HasScope(ctx.User, "miberex:sf")
                || ScopeClaimReader.HasScope(ctx.User, "miberex:api"));
        });

        options.AddPolicy("Guardian.Composite.InternalService", policy =>
        {
            policy.RequireAuthenticatedUser();
            // Needs both scopes; the internal scope alone does not pass.
            policy.RequireAssertion(ctx =>
                ScopeClaimReader.HasScope(ctx.User, "miberex:internal")
                && ScopeClaimReader.HasScope(ctx.User, "miberex:api"));
        });
    }

    /// <summary>
    /// Kept separate from AddScopePolicy because it accepts a role as an alternative to the scope.
    /// </summary>
    private static void AddAdminPolicy(Microsoft.AspNetCore.Authorization.AuthorizationOptions options)
    {
        options.AddPolicy("Guardian.Scope.Admin", policy =>
        {
            policy.RequireAuthenticatedUser();
            policy.RequireAssertion(context =>
                ScopeClaimReader.HasScope(context.User, "miberex:admin")
                || RoleClaimReader.HasRole(context.User, "admin"));
        });
    }

    private static void AddScopePolicy(
        Microsoft.AspNetCore.Authorization.AuthorizationOptions options,
        string policyName,
        string requiredScope)
    {
        options.AddPolicy(policyName, policy =>
        {
            policy.RequireAuthenticatedUser();
            // requiredScope is captured per policy, so each registration checks its own scope.
            policy.RequireAssertion(context => ScopeClaimReader.HasScope(context.User, requiredScope));
        });
    }

    private static void AddRolePolicy(
        Microsoft.AspNetCore.Authorization.AuthorizationOptions options,
        string policyName,
        string requiredRole)
    {
        options.AddPolicy(policyName, policy =>
        {
            policy.RequireAuthenticatedUser();
            policy.RequireAssertion(context => RoleClaimReader.HasRole(context.User, requiredRole));
        });
    }

    private static void AddClientPolicy(
        Microsoft.AspNetCore.Authorization.AuthorizationOptions options,
        string policyName,
        string expectedClientId)
    {
        options.AddPolicy(policyName, policy =>
        {
            policy.RequireAuthenticatedUser();
            policy.RequireAssertion(context =>
                AuthorizedPartyClaimReader.HasAuthorizedParty(context.User, expectedClientId));
        });
    }
}
