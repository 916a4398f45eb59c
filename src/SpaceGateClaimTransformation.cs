/*
 * Reshapes the claims of an authenticated identity in place; unauthenticated principals are left
 * untouched. Apply maps client_id and azp through the configured mappings, builds a role claim
 * from project roles when none exists, and merges role-based product scopes into the scope claim.
 * ApplyAsync runs Apply and then fills gaps in order: tenantCode from the primary organization id
 * through the resolver, then from the authorized party through SpaceGateApexClient, then the UAM
 * user id from the subject claim. Each step runs only while its value is still empty, so earlier
 * sources take precedence.
 */
using System.Collections.Generic;
using System.Security.Claims;
using System.Security.Principal;
using System.Linq;
using System.Text.Json;
using CYVITIX.Service.Base.Constants;

namespace CYVITIX.Guardian;

public static class SpaceGateClaimTransformation
{
    private const string ClientIdType = "client_id";
    private const string AzpType = "azp";
    private const string TenantCodeType = "tenantCode";
    private const string RoleType = "role";
    private const string ScopeType = "scope";

    /// <summary>
    /// Without options, no legacy id mapping is applied: client_id and azp are only added when
    /// missing and keep their token values.
    /// </summary>
    public static void Apply(
        ClaimsPrincipal principal)
    {
        Apply(principal, null);
    }

    public static void Apply(
        ClaimsPrincipal principal,
        SpaceGateOptions? options)
    {
        if (principal?.Identity is not ClaimsIdentity { IsAuthenticated: true } identity)
            return;

        // NormalizeRoleClaim runs before NormalizeScopeClaim, so any role claim it adds is already
        // present when scopes are derived.
        NormalizeAuthorizedParty(identity, options);
        NormalizeRoleClaim(identity);
        NormalizeScopeClaim(identity);
    }

    /// <summary>
    /// Async enrichment: sync claim mapping plus Zitadel organization → TenantCode resolution.
    /// </summary>
    public static async Task ApplyAsync(
        ClaimsPrincipal principal,
        SpaceGateOptions? options,
        IOrgIdTenantResolver? tenantResolver,
        CancellationToken cancellationToken = default)
    {
        await ApplyAsync(principal, options, tenantResolver, null, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Async enrichment: sync claim mapping plus Zitadel organization → TenantCode
    /// and optional Zitadel subject → UAM user id resolution.
    /// </summary>
    public static async Task ApplyAsync(
        ClaimsPrincipal principal,
        SpaceGateOptions? options,
        IOrgIdTenantResolver? tenantResolver,
        IUamUserIdFromZitadelResolver? uamUserIdResolver,
        CancellationToken cancellationToken = default)
    {
        Apply(principal, options);

        if (principal?.Identity is not ClaimsIdentity { IsAuthenticated: true } identity)
            return;

        // The organization lookup runs only when the token carries no tenantCode and a resolver
        // was supplied. An empty result leaves the claim unset for the fallback below.
        if (string.IsNullOrEmpty(principal.GetTenantCode()) && tenantResolver is not null)
        {
            var zitadelOrgId = ZitadelClaimReader.GetPrimaryOrganizationId(principal);
            if (!string.IsNullOrEmpty(zitadelOrgId))
            {
                var tenantCode = await tenantResolver
                    .ResolveTenantCodeAsync(zitadelOrgId, cancellationToken)
                    .ConfigureAwait(false);

                if (!string.IsNullOrEmpty(tenantCode))
                    AddOrReplaceClaim(identity, TenantCodeType, tenantCode);
            }
        }

        // The client-id fallback also covers an absent tenant resolver, a missing organization id
        // and an empty resolver result.
        if (string.IsNullOrEmpty(principal.GetTenantCode()))
        {
            var tenantCodeFromClientId = SpaceGateApexClient.TryGetTenantCodeFromClientId(
                AuthorizedPartyClaimReader.GetAuthorizedParty(principal));
            if (!string.IsNullOrEmpty(tenantCodeFromClientId))
                AddOrReplaceClaim(identity, TenantCodeType, tenantCodeFromClientId);
        }

        // The user id is resolved only when no UamUserId claim exists, a resolver is given, and
        // both the subject and a tenant code are present. The tenant code may come from the token
        // or from either step above.
        if (string.IsNullOrEmpty(identity.FindFirst(JwtClaims.UamUserId)?.Value)
            && uamUserIdResolver is not null)
        {
            var zitadelSubject = identity.FindFirst(JwtClaims.ZitadelSubject)?.Value;
            var tenantCode = principal.GetTenantCode();
            if (!string.IsNullOrEmpty(zitadelSubject) && !string.IsNullOrEmpty(tenantCode))
            {
                var uamUserId = await uamUserIdResolver
                    .ResolveUamUserIdAsync(tenantCode, zitadelSubject, cancellationToken)
                    .ConfigureAwait(false);

                if (!string.IsNullOrEmpty(uamUserId))
                    AddOrReplaceClaim(identity, JwtClaims.UamUserId, uamUserId);
            }
        }
    }

    private static void NormalizeAuthorizedParty(
        ClaimsIdentity identity,
        SpaceGateOptions? options)
    {
        // The identity is wrapped in a fresh principal only so the principal-based reader can be
        // reused; claims are still read from the same identity.
        var authorizedParty = AuthorizedPartyClaimReader.GetAuthorizedParty(new ClaimsPrincipal(identity));
        if (string.IsNullOrEmpty(authorizedParty))
            return;

        var resolvedClientId = ResolveLegacyClientId(options, authorizedParty) ?? authorizedParty;

        // An absent client_id is added. An existing one is replaced only when it differs from the
        // resolved id and itself appears in a mapping. For example, with mapping z1 to L1, azp z1
        // and client_id z1, client_id becomes L1; an unmapped client_id such as "other" is kept.
        if (identity.FindFirst(ClientIdType) is null)
            identity.AddClaim(new Claim(ClientIdType, resolvedClientId));
        else if (!string.Equals(identity.FindFirst(ClientIdType)?.Value, resolvedClientId, StringComparison.Ordinal)
                 && ResolveLegacyClientId(options, identity.FindFirst(ClientIdType)?.Value) is not null)
            ReplaceClaim(identity, ClientIdType, resolvedClientId);

        // An existing azp is replaced whenever its value maps, so azp z1 becomes L1, while an
        // unmapped azp stays as it is.
        if (identity.FindFirst(AzpType) is null)
            identity.AddClaim(new Claim(AzpType, resolvedClientId));
        else if (ResolveLegacyClientId(options, identity.FindFirst(AzpType)?.Value) is not null)
            ReplaceClaim(identity, AzpType, resolvedClientId);
    }

    private static void NormalizeRoleClaim(ClaimsIdentity identity)
    {
        // A role claim already in the token is never overwritten. Otherwise project role keys a
        // and b become one claim holding the JSON array ["a","b"].
        if (identity.FindFirst(RoleType) is not null)
            return;

        var projectRoles = ZitadelClaimReader.GetProjectRoleKeys(new ClaimsPrincipal(identity));
        if (projectRoles.Count == 0)
            return;

        AddOrReplaceClaim(identity, RoleType, JsonSerializer.Serialize(projectRoles));
    }

    private static void NormalizeScopeClaim(ClaimsIdentity identity)
    {
        var principal = new ClaimsPrincipal(identity);
        // Role values from the role claim take priority; project role keys are used only when none
        // are found.
        var roles = RoleClaimReader.GetRoleValues(principal);
        if (roles.Count == 0)
            roles = ZitadelClaimReader.GetProjectRoleKeys(principal);

        var productScopes = BuildProductScopes(roles);
        if (productScopes.Count == 0)
            return;

        var existingScope = principal.FindFirst(ScopeType)?.Value;
        if (string.IsNullOrWhiteSpace(existingScope))
        {
            AddOrReplaceClaim(identity, ScopeType, string.Join(' ', productScopes));
            return;
        }

        // Existing scopes keep their order, including any repeats, and missing product scopes are
        // appended. For example, "x y" with product scopes p and x becomes "x y p".
        var scopes = existingScope.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
        foreach (var scope in productScopes)
        {
            if (!scopes.Contains(scope, StringComparer.Ordinal))
                scopes.Add(scope);
        }

        AddOrReplaceClaim(identity, ScopeType, string.Join(' ', scopes));
    }

    private static List<string> BuildProductScopes(IReadOnlyList<string> roles)
    {
        // Every role set gets OpenId and Api. Role matching is case-sensitive.
        var scopes = new List<string>
        {
            GuardianScopes.OpenId,
            GuardianScopes.Api
        };

        // Admin adds Admin and Ai, while Manager adds only Ai and is checked only when Admin is
        // absent.
        if (roles.Any(r => string.Equals(r, SpaceGateRoles.Admin, StringComparison.Ordinal)))
        {
            scopes.Add(GuardianScopes.Admin);
            scopes.Add(GuardianScopes.Ai);
        }
        else if (roles.Any(r => string.Equals(r, SpaceGateRoles.Manager, StringComparison.Ordinal)))
        {
            scopes.Add(GuardianScopes.Ai);
        }

        // The integration and ApiClient roles add their scopes independently of the Admin and
        // Manager branch.
        if (roles.Any(r => string.Equals(r, SpaceGateRoles.SalesforceIntegration, StringComparison.Ordinal)))
            scopes.Add(GuardianScopes.Salesforce);

        if (roles.Any(r => string.Equals(r, SpaceGateRoles.ApiClient, StringComparison.Ordinal)))
            scopes.Add(GuardianScopes.Internal);

        // Distinct collapses any repeated scope values while keeping first-seen order.
        return scopes.Distinct(StringComparer.Ordinal).ToList();
    }

    private static string? ResolveLegacyClientId(SpaceGateOptions? options, string? zitadelClientId)
    {
        if (options is null || string.IsNullOrWhiteSpace(zitadelClientId))
            return null;

        // User application mappings are checked first and matched case-sensitively on ClientId,
        // with the first match winning. A mapping whose LegacyClientId is blank is skipped in
        // favour of the credential mappings.
        var mapping = options.UserApplicationMappings.FirstOrDefault(m =>
            string.Equals(m.ClientId, zitadelClientId, StringComparison.Ordinal));
        if (!string.IsNullOrWhiteSpace(mapping?.LegacyClientId))
            return mapping.LegacyClientId;

        // Credential mappings match ZitadelClientId case-insensitively and return the mapping's
        // ClientId. Null is returned when neither list matches or the input is blank.
        var credentialMapping = options.ClientCredentialMappings.FirstOrDefault(m =>
            string.Equals(m.ZitadelClientId, zitadelClientId, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(credentialMapping?.ClientId))
            return credentialMapping.ClientId;

        return null;
    }

    private static void AddOrReplaceClaim(ClaimsIdentity identity, string type, string value)
    {
        // Either branch leaves exactly one claim of the given type holding the new value.
        if (identity.FindFirst(type) is null)
            identity.AddClaim(new Claim(type, value));
        else
            ReplaceClaim(identity, type, value);
    }

    private static void ReplaceClaim(ClaimsIdentity identity, string type, string value)
    {
        // The matches are copied first, so removal does not change the sequence being enumerated.
        foreach (var existing in identity.FindAll(type).ToArray())
            identity.RemoveClaim(existing);

        identity.AddClaim(new Claim(type, value));
    }
}
