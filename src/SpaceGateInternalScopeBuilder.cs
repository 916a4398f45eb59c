/*
 * Builds the space-separated scope string for the client_credentials grant: openid, both
 * rocketphone scopes, the project roles scope, and a project audience scope when ProjectResourceId
 * is set.
 */
using Microsoft.Extensions.Options;

namespace CYVITIX.Guardian;

internal static class SpaceGateInternalScopeBuilder
{
    public static string Build(SpaceGateOptions spaceGateOptions)
    {
        var scopes = new List<string>
        {
            GuardianScopes.OpenId,
            "rocketphone:api",
            "rocketphone:internal",
            "urn:zitadel:iam:org:projects:roles"
        };

        if (!string.IsNullOrWhiteSpace(spaceGateOptions.ProjectResourceId))
        {
            scopes.Add("urn:zitadel:iam:org:project:id:" + spaceGateOptions.ProjectResourceId.Trim() + ":aud");
        }

        // Ordinal Distinct keeps each scope only once, in its first position.
        return string.Join(' ', scopes.Distinct(StringComparer.Ordinal));
    }
}
