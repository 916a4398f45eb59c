using System.Security.Claims;
using CYVITIX.Service.Base.Constants;

namespace CYVITIX.Guardian;

public static class LoginUserIdClaimReader
{
    /// <summary>
    /// Login user id taken from the UAM user id claim of an authenticated principal.
    /// </summary>
    public static string? GetLoginUserId(ClaimsPrincipal? user)
    {
        // Returns null for anonymous principals even if the claim is present.
        if (user?.Identity?.IsAuthenticated != true)
        {
            return null;
        }

        // Only the first claim of this type is used.
        return user.FindFirst(JwtClaims.UamUserId)?.Value;
    }
}
