/*
 * Reads the RP user id from a request, taking the login-user-id header first and the rp_user_id
 * query parameter second, and returns the first non-blank value after normalization, or null.
 */
using Microsoft.AspNetCore.Http;
using CYVITIX.Service.Base.Services.Context;

namespace CYVITIX.Guardian;

public static class RpUserIdTransport
{
    public const string QueryParameter = "rp_user_id";

    public static string? Read(HttpRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        var headerValue = FirstHeaderValue(request.Headers, RequestHeaderNames.LoginUserId);
        if (!string.IsNullOrWhiteSpace(headerValue))
        {
            return TransportHeaderNormalizer.Normalize(headerValue);
        }

        // Read only when the header is missing or blank, so a non-blank header overrides the
        // query.
        var queryValue = request.Query[QueryParameter].ToString();
        if (!string.IsNullOrWhiteSpace(queryValue))
        {
            return TransportHeaderNormalizer.Normalize(queryValue);
        }

        return null;
    }

    private static string? FirstHeaderValue(IHeaderDictionary headers, string name)
    {
        // A missing header, or one with no values, yields null and is treated like a blank value.
        if (!headers.TryGetValue(name, out var values) || values.Count <= 0)
        {
            return null;
        }

        return values[0];
    }
}
