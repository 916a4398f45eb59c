/*
 * Extension wrappers that return false for a null principal and otherwise delegate to the matching
 * static claim reader.
 */
using System.Security.Claims;

namespace CYVITIX.Guardian;

public static class GuardianScopePrincipalExtensions
{
    public static bool HasGuardianScope(this ClaimsPrincipal? user, string requiredScope)
        => user is not null && ScopeClaimReader.HasScope(user, requiredScope);

    public static bool HasSpaceGateRole(this ClaimsPrincipal? user, string requiredRole)
        => user is not null && RoleClaimReader.HasRole(user, requiredRole);

    public static bool HasAuthorizedParty(this ClaimsPrincipal? user, string expectedClientId)
        => user is not null && AuthorizedPartyClaimReader.HasAuthorizedParty(user, expectedClientId);
}
