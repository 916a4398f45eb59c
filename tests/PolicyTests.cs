/*
 * Tests the scope policies and the claim readers beneath them on principals built in memory. User
 * gives an identity with an authentication type, which makes it authenticated, while Anonymous
 * gives one without a type. Across the tests, readers and policies ignore claims on
 * unauthenticated identities and compare values case-sensitively. They also pick roles, the
 * authorized party and the organization from several claim types in a fixed order of precedence.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace CYVITIX.Guardian.Tests;

/// <summary>The policies of AddGuardianScopePolicies and the claim readers they rest on.</summary>
public sealed class PolicyTests
{
    /// <summary>
    /// A project-scoped roles claim whose value is a JSON object keyed by role name.
    /// </summary>
    private const string ProjectRoles = "urn:zitadel:iam:org:project:42:roles";

    /// <summary>
    /// A non-null authentication type makes ClaimsIdentity.IsAuthenticated true.
    /// </summary>
    private static ClaimsPrincipal User(params (string Type, string Value)[] claims) =>
        new(new ClaimsIdentity(claims.Select(c => new Claim(c.Type, c.Value)), "SpaceGate"));

    private static ClaimsPrincipal Anonymous(params (string Type, string Value)[] claims) =>
        new(new ClaimsIdentity(claims.Select(c => new Claim(c.Type, c.Value))));

    [Fact]
    public async Task J3_the_policies_judge_scopes_roles_and_clients()
    {
        await using var services = new ServiceCollection().AddLogging().AddGuardianScopePolicies().BuildServiceProvider();
        var authorization = services.GetRequiredService<IAuthorizationService>();
        async Task<bool> Allows(ClaimsPrincipal user, string policy) => (await authorization.AuthorizeAsync(user, policy)).Succeeded;

        var adminRole = User(("role", "admin"));
        Assert.True(await Allows(adminRole, GuardianScopePolicyNames.Admin));
        Assert.True(await Allows(adminRole, GuardianScopePolicyNames.RoleAdmin));
        // The admin role alone does not satisfy AdminPortal, which the next line shows also needs
        // the miberex:admin scope.
        Assert.False(await Allows(adminRole, GuardianScopePolicyNames.AdminPortal));
        Assert.True(await Allows(User(("role", "admin"), ("scope", "miberex:admin")), GuardianScopePolicyNames.AdminPortal));
        // An unauthenticated identity fails even though both its scope and its role would match.
        Assert.False(await Allows(Anonymous(("scope", "miberex:api"), ("role", "admin")), GuardianScopePolicyNames.Api));

        Assert.True(await Allows(User(("scope", "miberex:ai")), GuardianScopePolicyNames.Ai));
        Assert.False(await Allows(User(("scope", "miberex:ai")), GuardianScopePolicyNames.Api));
        Assert.True(await Allows(User(("scope", "miberex:api")), GuardianScopePolicyNames.SalesforcePackage));
        // InternalService needs miberex:api as well, here given in the same space-separated claim
        // value.
        Assert.False(await Allows(User(("scope", "miberex:internal")), GuardianScopePolicyNames.InternalService));
        Assert.True(await Allows(User(("scope", "miberex:internal miberex:api")), GuardianScopePolicyNames.InternalService));

        // azp takes precedence over client_id, so this principal counts as rp-admin and not as
        // rp-web.
        Assert.True(await Allows(User(("azp", "rp-admin"), ("client_id", "rp-web")), GuardianScopePolicyNames.ClientAdminPortal));
        Assert.False(await Allows(User(("azp", "rp-admin"), ("client_id", "rp-web")), GuardianScopePolicyNames.ClientWeb));
    }

    [Fact]
    public void Scopes_match_whole_space_separated_values_case_sensitively()
    {
        // The first value has a double space, which splits harmlessly, and a tab, which does not
        // split, so "miberex:sf\tmiberex:admin" stays one unmatched token. While the scope claim
        // types are present, scp is not read (349), although alone it is (350).
        var user = User(
            ("scope", "openid  miberex:api miberex:sf\tmiberex:admin"),
            ("http://schemas.microsoft.com/identity/claims/scope", "miberex:ai"),
            ("scp", "miberex:admin miberex:internal"));

        Assert.True(ScopeClaimReader.HasScope(user, "miberex:api"));
        Assert.True(ScopeClaimReader.HasScope(user, "miberex:ai"));
        Assert.False(ScopeClaimReader.HasScope(user, "MIBEREX:API"));
        Assert.False(ScopeClaimReader.HasScope(user, "miberex:sf"));
        Assert.False(ScopeClaimReader.HasScope(user, "miberex:admin"));
        Assert.True(ScopeClaimReader.HasScope(User(("scp", "miberex:admin")), "miberex:admin"));
        Assert.False(ScopeClaimReader.HasScope(Anonymous(("scope", "miberex:api")), "miberex:api"));
    }

    [Fact]
    public void Roles_come_from_project_role_keys_then_role_claims()
    {
        // Role names from the project-roles keys come first, then the role claims. JSON arrays are
        // expanded with blank entries dropped, a value that is not valid JSON is kept as written,
        // and a blank value is skipped. The result here is manager, admin, user, [sf-integration.
        var user = User(
            (ProjectRoles, "{\"manager\":{\"acme-org\":\"acme.test\"}}"),
            ("role", "[\"admin\",\" \",\"user\"]"),
            ("role", "[sf-integration"),
            ("role", " "));

        Assert.Equal(["manager", "admin", "user", "[sf-integration"], RoleClaimReader.GetRoleValues(user));
        Assert.True(RoleClaimReader.HasRole(user, "manager"));
        Assert.False(RoleClaimReader.HasRole(user, "Admin"));
        Assert.False(RoleClaimReader.HasRole(Anonymous(("role", "admin")), "admin"));
    }

    [Fact]
    public void The_authorized_party_is_azp_before_client_id_and_only_when_authenticated()
    {
        Assert.Equal("rp-web", AuthorizedPartyClaimReader.GetAuthorizedParty(User(("client_id", "rp-mobile"), ("azp", "rp-web"))));
        Assert.Equal("rp-mobile", AuthorizedPartyClaimReader.GetAuthorizedParty(User(("client_id", "rp-mobile"))));
        Assert.Null(AuthorizedPartyClaimReader.GetAuthorizedParty(Anonymous(("azp", "rp-web"))));
        Assert.False(AuthorizedPartyClaimReader.HasAuthorizedParty(User(("azp", "rp-web")), "RP-WEB"));
    }

    [Fact]
    public void The_organization_is_the_org_claim_then_the_resource_owner_then_the_roles_organization()
    {
        // "admin" maps to a plain string, while "user" maps to an object whose first key,
        // "roles-org", is taken as the organization when no org or resource-owner claim exists.
        const string roles = "{\"admin\":\"flat\",\"user\":{\"roles-org\":\"acme.test\"}}";
        Assert.Equal("org", ZitadelClaimReader.GetPrimaryOrganizationId(User(
            ("urn:zitadel:iam:org:id", "org"), ("urn:zitadel:iam:user:resourceowner:id", "owner"), (ProjectRoles, roles))));
        Assert.Equal("owner", ZitadelClaimReader.GetPrimaryOrganizationId(User(
            ("urn:zitadel:iam:user:resourceowner:id", "owner"), (ProjectRoles, roles))));
        Assert.Equal("roles-org", ZitadelClaimReader.GetPrimaryOrganizationId(User((ProjectRoles, roles))));

        // A project-roles value that is not valid JSON leaves both the organization and the key
        // list empty, even though the other claim holds a valid object.
        var unreadable = User((ProjectRoles, "{admin"), ("urn:zitadel:iam:org:projects:roles", "{\"admin\":{}}"));
        Assert.Null(ZitadelClaimReader.GetPrimaryOrganizationId(unreadable));
        Assert.Empty(ZitadelClaimReader.GetProjectRoleKeys(unreadable));
        // Keys from both role claims are merged and "admin" appears once. Order() makes the
        // comparison independent of the order in which the keys are returned.
        Assert.Equal(["admin", "user"], ZitadelClaimReader.GetProjectRoleKeys(User(
            (ProjectRoles, roles), (ZitadelClaimReader.ProjectRolesClaimType, "{\"admin\":{}}"))).Order());
    }
}
