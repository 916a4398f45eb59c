/*
 * Classifies a principal or client id as an Apex or Salesforce integration client, and extracts
 * tenant codes from tenant machine client ids. The principal check accepts the integration role
 * first and otherwise classifies a client id, which is either passed in or read from the token.
 */
using System.Security.Claims;

namespace CYVITIX.Guardian;

/// <summary>
/// SpaceGate platform classification for Apex / SF integration tenant machine clients.
/// </summary>
public static class SpaceGateApexClient
{
    public static bool IsApexOrSfIntegration(ClaimsPrincipal? principal, string? clientId = null)
    {
        if (principal?.Identity?.IsAuthenticated == true
            && RoleClaimReader.HasRole(principal, SpaceGateRoles.SalesforceIntegration))
        {
            return true;
        }

        // An explicit clientId takes precedence over azp or client_id; an unauthenticated
        // principal with no clientId gives null here and so returns false.
        return IsApexOrSfIntegrationClientId(clientId ?? AuthorizedPartyClaimReader.GetAuthorizedParty(principal));
    }

    public static bool IsApexOrSfIntegrationClientId(string? clientId)
    {
        if (string.IsNullOrWhiteSpace(clientId))
        {
            return false;
        }

        if (IsTenantMachineClientId(clientId))
        {
            return true;
        }

        return IsLegacyApexClientId(clientId);
    }

    public static bool IsTenantMachineClientId(string? clientId)
    {
        if (string.IsNullOrWhiteSpace(clientId))
        {
            return false;
        }

        // Case is ignored, so "SF-Integration-acme" and the bare "sf-integration" both count.
        return clientId.StartsWith("sf-integration-", StringComparison.OrdinalIgnoreCase)
               || string.Equals(clientId, "sf-integration", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Extracts the tenant code from <c>sf-integration-{tenantCode}</c>.
    /// </summary>
    public static string? TryGetTenantCodeFromClientId(string? clientId)
    {
        if (string.IsNullOrWhiteSpace(clientId))
        {
            return null;
        }

        var prefix = "sf-integration-";
        if (!clientId.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // E.g. "sf-integration-acme" gives "acme", while "sf-integration-" gives null, and so does
        // the bare "sf-integration" even though it counts as a tenant machine id.
        var code = clientId[prefix.Length..].Trim();
        return string.IsNullOrEmpty(code) ? null : code;
    }

    public static bool IsLegacyApexClientId(string? clientId)
    {
        // string.Equals accepts null, so a null id returns false.
        return string.Equals(clientId, "viqapex", StringComparison.OrdinalIgnoreCase)
               || string.Equals(clientId, SpaceGateApplicationIds.Apex, StringComparison.OrdinalIgnoreCase);
    }
}
