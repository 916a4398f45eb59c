/*
 * Collects role names from a principal's project role keys and its role claims, where one role
 * claim may hold either a single name or a JSON array of names, and checks for an exact role
 * match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Text.Json;

namespace CYVITIX.Guardian;

public static class RoleClaimReader
{
    private const string RoleType = "role";

    public static bool HasRole(ClaimsPrincipal? user, string requiredRole)
    {
        if (user?.Identity?.IsAuthenticated != true || string.IsNullOrEmpty(requiredRole))
        {
            return false;
        }

        // Ordinal match, so "Admin" does not satisfy "admin".
        foreach (var role in GetRoleValues(user))
        {
            if (string.Equals(role, requiredRole, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Unlike HasRole, this skips the authentication check; duplicates are kept, with project role
    /// keys first and role claims after.
    /// </summary>
    public static IReadOnlyList<string> GetRoleValues(ClaimsPrincipal? user)
    {
        if (user is null)
        {
            return Array.Empty<string>();
        }

        var values = new List<string>();

        foreach (var key in ZitadelClaimReader.GetProjectRoleKeys(user))
        {
            values.Add(key);
        }

        foreach (var claim in user.FindAll(RoleType))
        {
            if (string.IsNullOrWhiteSpace(claim.Value))
            {
                continue;
            }

            var raw = claim.Value.Trim();
            // For example, ["admin","user"] adds admin and user, and blank array entries are
            // dropped.
            if (raw.StartsWith("[", StringComparison.Ordinal))
            {
                try
                {
                    var parsed = JsonSerializer.Deserialize<string[]>(raw);
                    if (parsed is not null)
                    {
                        values.AddRange(parsed.Where(r => !string.IsNullOrWhiteSpace(r)));
                    }

                    continue;
                }
                catch (JsonException)
                {
                    // treat as scalar below
                }
            }

            // Reached for plain values and for text that starts with [ but is not valid JSON, such
            // as [admin, which is kept as is.
            values.Add(raw);
        }

        return values;
    }
}
