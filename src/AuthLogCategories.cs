/*
 * Fixed logger category strings under one root, plus a helper that appends a scheme name to that
 * root to build per-scheme categories.
 */
using Microsoft.Extensions.Logging;

namespace CYVITIX.Guardian;

public static class AuthLogCategories
{
    public const string Root = "CYVITIX.Apigw.Authentication";
    public const string Routing = "CYVITIX.Apigw.Authentication.Routing";
    public const string Context = "CYVITIX.Apigw.Authentication.Context";

    /// <summary>
    /// Per-scheme category, e.g. Scheme("Bearer") gives "CYVITIX.Apigw.Authentication.Bearer".
    /// </summary>
    public static string Scheme(string scheme) => $"{Root}.{scheme}";
}
