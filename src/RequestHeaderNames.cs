/*
 * Names the request headers that the enrichment middleware overwrites with values derived from the
 * authenticated principal.
 */
using System.Security.Claims;
using CYVITIX.Service.Base.Services.Context;

namespace CYVITIX.Guardian;

internal static class RequestHeaderNames
{
    public const string ClientId = "X-Client-Id";
    public const string TenantHeader = "X-Tenant-Code";
    public const string LoginUserId = "X-Login-UserId";
}
