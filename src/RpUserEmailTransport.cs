/*
 * Reads the RP user email from a request, trying the X-RP-User-Email header, then the
 * rp_user_email query parameter, then a query parameter with the header's name, and returns the
 * first non-blank value after normalization, or null.
 */
using Microsoft.AspNetCore.Http;
using CYVITIX.Service.Base.Services.Context;

namespace CYVITIX.Guardian;

public static class RpUserEmailTransport
{
    public const string QueryParameter = "rp_user_email";

    public static string? Read(HttpRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // When the header repeats, only its first value is used.
        var headerValue = FirstHeaderValue(request.Headers, "X-RP-User-Email");
        if (!string.IsNullOrWhiteSpace(headerValue))
        {
            return TransportHeaderNormalizer.Normalize(headerValue);
        }

        // StringValues.ToString joins repeated values with commas, so
        // rp_user_email=a&rp_user_email=b gives "a,b".
        var queryValue = request.Query[QueryParameter].ToString();
        if (!string.IsNullOrWhiteSpace(queryValue))
        {
            return TransportHeaderNormalizer.Normalize(queryValue);
        }

        queryValue = request.Query["X-RP-User-Email"].ToString();
        if (!string.IsNullOrWhiteSpace(queryValue))
        {
            return TransportHeaderNormalizer.Normalize(queryValue);
        }

        return null;
    }

    private static string? FirstHeaderValue(IHeaderDictionary headers, string name)
    {
        if (!headers.TryGetValue(name, out var values) || values.Count <= 0)
        {
            return null;
        }

        return values[0];
    }
}
