/*
 * Extracts role keys and an organization id from Zitadel claims on a principal. Project roles
 * arrive as JSON objects in claims whose type starts with the project prefix and ends in ":roles".
 * Both public readers pick those claims with IsProjectRolesClaim and parse them with the internal
 * helpers, which treat malformed or non-object JSON as empty. The organization id comes from the
 * org id claim first, then the resource-owner claim, then the first organization key nested under
 * a role.
 */
using System.Security.Claims;
using System.Text.Json;

namespace CYVITIX.Guardian;

/// <summary>
/// Reads Zitadel-specific claims from access tokens (before token exchange).
/// </summary>
public static class ZitadelClaimReader
{
    /// <summary>
    /// This exact type also satisfies IsProjectRolesClaim, since it has the same prefix and ends in
    /// ":roles".
    /// </summary>
    public const string ProjectRolesClaimType = "urn:zitadel:iam:org:project:roles";

    private const string OrgIdClaimType = "urn:zitadel:iam:org:id";
    private const string ResourceOwnerIdClaimType = "urn:zitadel:iam:user:resourceowner:id";

    /// <summary>
    /// Project role keys from Zitadel access tokens
    /// (one or more <c>urn:zitadel:iam:org:project:{projectId}:roles</c> claims).
    /// </summary>
    public static IReadOnlyList<string> GetProjectRoleKeys(ClaimsPrincipal? user)
    {
        if (user is null)
        {
            return Array.Empty<string>();
        }

        // An ordinal set merges duplicate keys across claims. For example, {"admin":{}} and
        // {"admin":{},"user":{}} yield admin and user once each. The returned order is not
        // guaranteed.
        var roles = new HashSet<string>(StringComparer.Ordinal);

        foreach (var claim in user.Claims.Where(c => IsProjectRolesClaim(c.Type)))
        {
            foreach (var key in ParseProjectRoleKeys(claim.Value))
            {
                roles.Add(key);
            }
        }

        return roles.ToArray();
    }

    /// <summary>
    /// Zitadel organization id for the user's home organization.
    /// Used to resolve SpaceGate <c>tenant_code</c>; not the API audience.
    /// </summary>
    public static string? GetPrimaryOrganizationId(ClaimsPrincipal? user)
    {
        if (user is null)
        {
            return null;
        }

        // A value that is missing or whitespace-only falls through to the next source.
        var orgId = user.FindFirst(OrgIdClaimType)?.Value;
        if (string.IsNullOrWhiteSpace(orgId))
            orgId = user.FindFirst(ResourceOwnerIdClaimType)?.Value;

        if (!string.IsNullOrWhiteSpace(orgId))
        {
            return orgId;
        }

        // Zitadel lists org ids as keys under each role in the roles JSON: { "<role>": { "<orgId>": ... } }
        foreach (var claim in user.Claims.Where(c => IsProjectRolesClaim(c.Type)))
        {
            var fromRoles = ParsePrimaryOrganizationId(claim.Value);
            if (!string.IsNullOrEmpty(fromRoles))
            {
                return fromRoles;
            }
        }

        return null;
    }

    /// <summary>
    /// Any project id between the prefix and the suffix matches, so claims from several projects
    /// are all read.
    /// </summary>
    public static bool IsProjectRolesClaim(string claimType)
        => claimType.StartsWith("urn:zitadel:iam:org:project:", StringComparison.Ordinal)
           && claimType.EndsWith(":roles", StringComparison.Ordinal);

    internal static IReadOnlyList<string> ParseProjectRoleKeys(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return Array.Empty<string>();
        }

        try
        {
            // Only JsonException is caught here; malformed JSON yields an empty list.
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return Array.Empty<string>();
            }

            var keys = new List<string>();
            foreach (var property in document.RootElement.EnumerateObject())
            {
                // Role names that are blank are skipped rather than returned.
                if (!string.IsNullOrWhiteSpace(property.Name))
                {
                    keys.Add(property.Name);
                }
            }

            return keys;
        }
        catch (JsonException)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Returns the first non-blank key of the first role whose value is an object. For example,
    /// {"user":{"123":"x"}} gives "123", and a role whose value is not an object is skipped.
    /// </summary>
    internal static string? ParsePrimaryOrganizationId(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            foreach (var property in document.RootElement.EnumerateObject())
            {
                if (property.Value.ValueKind == JsonValueKind.Object)
                {
                    foreach (var organization in property.Value.EnumerateObject())
                    {
                        if (!string.IsNullOrWhiteSpace(organization.Name))
                        {
                            return organization.Name;
                        }
                    }
                }
            }
        }
        catch (JsonException)
        {
            // Malformed JSON is treated the same as finding no organization.
            return null;
        }

        return null;
    }
}
