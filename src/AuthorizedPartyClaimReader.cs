/*
 * Reads the client id a token was issued to from an authenticated principal and compares it
 * exactly with an expected client id.
 */
using System;
using System.Security.Claims;

namespace CYVITIX.Guardian;

public static class AuthorizedPartyClaimReader
{
    private const string AzpType = "azp";
    private const string ClientIdType = "client_id";

    public static string? GetAuthorizedParty(ClaimsPrincipal? user)
    {
        // A null or unauthenticated principal yields null, so claims on anonymous identities are
        // ignored.
        if (user?.Identity?.IsAuthenticated != true)
        {
            return null;
        }

        // azp wins when both claims exist; client_id is only the fallback.
        return user.FindFirst(AzpType)?.Value
               ?? user.FindFirst(ClientIdType)?.Value;
    }

    public static bool HasAuthorizedParty(ClaimsPrincipal? user, string expectedClientId)
    {
        if (user?.Identity?.IsAuthenticated != true || string.IsNullOrEmpty(expectedClientId))
        {
            return false;
        }

        return string.Equals(GetAuthorizedParty(user), expectedClientId, StringComparison.Ordinal);
    }
}
