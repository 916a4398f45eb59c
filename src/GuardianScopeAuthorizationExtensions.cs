/*
 * Registers named authorization policies built from scope, role and authorized-party checks, then
 * lets the caller adjust the same options. Each policy requires an authenticated user and adds an
 * assertion that calls one of the static claim readers, so the parsing rules for scopes, roles and
 * client ids stay in those readers. Composite policies join two checks with AND or OR.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;

namespace CYVITIX.Guardian;

public static class GuardianScopeAuthorizationExtensions
{
    /// <summary>
    /// Registers the standard policies with an empty customization callback.
    /// </summary>
    public static IServiceCollection AddGuardianScopePolicies(this IServiceCollection services)
        => services.AddGuardianScopePolicies(_ => { });

    public static IServiceCollection AddGuardianScopePolicies(
        this IServiceCollection services,
        Action<AuthorizationOptions> configureAuthorization)
    {
        // The lambda runs later, when the authorization options are built, so the standard
        // policies and the callback are applied together.
        services.AddAuthorization(options =>
        {
            // Standard policies go first so the caller's callback can replace any of them by
            // adding a policy under the same name.
            RegisterStandardPolicies(options);
            configureAuthorization(options);
        });

        return services;
    }

    private static void RegisterStandardPolicies(AuthorizationOptions options)
    {
        AddScopePolicy(options, GuardianScopePolicyNames.Api, GuardianScopes.Api);
        AddAdminPolicy(options);
        AddScopePolicy(options, GuardianScopePolicyNames.Ai, GuardianScopes.Ai);
        AddScopePolicy(options, GuardianScopePolicyNames.Salesforce, GuardianScopes.Salesforce);
        AddScopePolicy(options, GuardianScopePolicyNames.Internal, GuardianScopes.Internal);

        // Role policies check the list built by RoleClaimReader, which includes roles sent as a
        // JSON array inside one claim.
        AddRolePolicy(options, GuardianScopePolicyNames.RoleAdmin, SpaceGateRoles.Admin);
        AddRolePolicy(options, GuardianScopePolicyNames.RoleManager, SpaceGateRoles.Manager);
        AddRolePolicy(options, GuardianScopePolicyNames.RoleUser, SpaceGateRoles.User);
        AddRolePolicy(options, GuardianScopePolicyNames.RoleSalesforceIntegration, SpaceGateRoles.SalesforceIntegration);

        // Client policies match azp, or client_id when azp is absent, with an exact case-sensitive
        // comparison.
        AddClientPolicy(options, GuardianScopePolicyNames.ClientWeb, SpaceGateApplicationIds.Web);
        AddClientPolicy(options, GuardianScopePolicyNames.ClientMobile, SpaceGateApplicationIds.Mobile);
        AddClientPolicy(options, GuardianScopePolicyNames.ClientAdminPortal, SpaceGateApplicationIds.AdminPortal);

        // Same requirement as the Api scope policy, under a second name.
        options.AddPolicy(GuardianScopePolicyNames.EndUserApi, policy =>
        {
            policy.RequireAuthenticatedUser();
            policy.RequireAssertion(ctx =>
                ScopeClaimReader.HasScope(ctx.User, GuardianScopes.Api));
        });

        // Stricter than Admin: this needs both the admin scope and the admin role, where Admin
        // accepts either one.
        options.AddPolicy(GuardianScopePolicyNames.AdminPortal, policy =>
        {
            policy.RequireAuthenticatedUser();
            policy.RequireAssertion(ctx =>
                ScopeClaimReader.HasScope(ctx.User, GuardianScopes.Admin)
                && RoleClaimReader.HasRole(ctx.User, SpaceGateRoles.Admin));
        });

        // Either scope passes, so a token with only the api scope is accepted.
        options.AddPolicy(GuardianScopePolicyNames.SalesforcePackage, policy =>
        {
            policy.RequireAuthenticatedUser();
            policy.RequireAssertion(ctx =>
                ScopeClaimReader.HasScope(ctx.User, GuardianScopes.Salesforce)
                || ScopeClaimReader.HasScope(ctx.User, GuardianScopes.Api));
        });

        // Both scopes are needed; internal scope without api scope is rejected.
        options.AddPolicy(GuardianScopePolicyNames.InternalService, policy =>
        {
            policy.RequireAuthenticatedUser();
            policy.RequireAssertion(ctx =>
                ScopeClaimReader.HasScope(ctx.User, GuardianScopes.Internal)
                && ScopeClaimReader.HasScope(ctx.User, GuardianScopes.Api));
        });
    }

    private static void AddAdminPolicy(AuthorizationOptions options)
    {
        options.AddPolicy(GuardianScopePolicyNames.Admin, policy =>
        {
            policy.RequireAuthenticatedUser();
            // OR check: the admin role alone passes, and so does the admin scope alone.
            policy.RequireAssertion(context =>
                ScopeClaimReader.HasScope(context.User, GuardianScopes.Admin)
                || RoleClaimReader.HasRole(context.User, SpaceGateRoles.Admin));
        });
    }

    private static void AddScopePolicy(
        AuthorizationOptions options,
        string policyName,
        string requiredScope)
    {
        options.AddPolicy(policyName, policy =>
        {
            policy.RequireAuthenticatedUser();
            // requiredScope is captured per call, so each policy checks its own scope.
            policy.RequireAssertion(context => ScopeClaimReader.HasScope(context.User, requiredScope));
        });
    }

    private static void AddRolePolicy(
        AuthorizationOptions options,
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
        AuthorizationOptions options,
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
