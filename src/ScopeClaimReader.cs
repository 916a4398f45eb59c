/*
 * Checks whether a principal carries a given scope, looking in space-delimited scope claims and in
 * individual scp claims.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;

namespace CYVITIX.Guardian;

public static class ScopeClaimReader
{
    private const string ScopeType = "scope";
    private const string ScpType = "scp";

    public static bool HasScope(ClaimsPrincipal? user, string requiredScope)
    {
        if (user?.Identity?.IsAuthenticated != true || string.IsNullOrEmpty(requiredScope))
        {
            return false;
        }

        // Each scope claim value is split on spaces, so "api admin" satisfies both api and admin.
        foreach (var scopeList in GetScopeClaimValues(user))
        {
            if (ScopeListContains(scopeList, requiredScope))
            {
                return true;
            }
        }

        // scp values are compared whole without splitting, so an scp value of "api admin" does not
        // match api.
        return user.HasClaim(c => c.Type == ScpType && string.Equals(c.Value, requiredScope, StringComparison.Ordinal));
    }

    internal static IEnumerable<string> GetScopeClaimValues(ClaimsPrincipal user)
    {
        foreach (var claim in user.FindAll(ScopeType))
        {
            if (!string.IsNullOrWhiteSpace(claim.Value))
            {
                yield return claim.Value;
            }
        }

        // Values under this long-form scope claim type are handled the same as plain scope claims.
        foreach (var claim in user.FindAll("http://schemas.microsoft.com/identity/claims/scope"))
        {
            if (!string.IsNullOrWhiteSpace(claim.Value))
            {
                yield return claim.Value;
            }
        }
    }

    /// <summary>
    /// RemoveEmptyEntries means double spaces produce no empty scope names.
    /// </summary>
    private static bool ScopeListContains(string spaceDelimited, string oneScope)
        => spaceDelimited.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Any(s => string.Equals(s, oneScope, StringComparison.Ordinal));
}
