/*
 * Hooks logging and principal enrichment into JWT bearer authentication for one named scheme.
 * Attach replaces the options' events with a new set. Each new handler first awaits the handler
 * that was already configured, then adds its own step: a debug line when a Bearer header arrives,
 * claim transformation and a summary log after validation, a warning after failure, and a debug
 * line on challenges that carry an error. On failure the token payload is decoded without checking
 * its signature, so the warning can name the apparent caller. Every log goes to a logger whose
 * category is derived from the scheme name.
 */
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using CYVITIX.Service.Base.Constants;

namespace CYVITIX.Guardian;

/// <summary>
/// SpaceGate JWT Bearer events (logging + ZITADEL → SpaceGate principal transformation).
/// </summary>
public static class SpaceGateJwtBearerEvents
{
    public static void Attach(JwtBearerOptions options, string scheme)
    {
        // Captures the previous events object, or an empty one, before it is replaced so the new
        // handlers can delegate to it; only these four handlers are chained, and other handlers on
        // the previous object are not copied over.
        var existing = options.Events ?? new JwtBearerEvents();

        options.Events = new JwtBearerEvents
        {
            OnMessageReceived = async ctx =>
            {
                if (existing.OnMessageReceived is not null)
                {
                    await existing.OnMessageReceived(ctx).ConfigureAwait(false);
                }

                // Logs only for requests whose Authorization header begins with "Bearer " in any
                // letter case; requests without such a header produce no line.
                if (ctx.Request.Headers.Authorization.ToString().StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                {
                    GetLogger(ctx.HttpContext, scheme).LogDebug(
                        "JWT validating ({AuthScheme}) {Method} {Path}",
                        scheme,
                        ctx.Request.Method,
                        ctx.Request.Path);
                }
            },
            OnTokenValidated = async ctx =>
            {
                if (existing.OnTokenValidated is not null)
                {
                    await existing.OnTokenValidated(ctx).ConfigureAwait(false);
                }

                // Services are resolved from the request's own RequestServices rather than a new scope,
                // so scoped lookups share the current request context.
                var options = ctx.HttpContext.RequestServices.GetService<IOptions<SpaceGateOptions>>()?.Value;
                var orgIdResolver = ctx.HttpContext.RequestServices.GetService<IOrgIdTenantResolver>();
                var zitadelResolver = ctx.HttpContext.RequestServices.GetService<IUamUserIdFromZitadelResolver>();

                // Enrichment runs before the log call so the logged login user id and tenant code
                // come from the transformed principal; resolvers not registered in the container
                // are passed as null.
                await SpaceGateClaimTransformation
                    .ApplyAsync(ctx.Principal, options, orgIdResolver, zitadelResolver, ctx.HttpContext.RequestAborted)
                    .ConfigureAwait(false);

                LogTokenValidated(ctx, scheme);
            },
            OnAuthenticationFailed = async ctx =>
            {
                if (existing.OnAuthenticationFailed is not null)
                {
                    await existing.OnAuthenticationFailed(ctx).ConfigureAwait(false);
                }

                LogAuthenticationFailed(ctx, scheme);
            },
            OnChallenge = async ctx =>
            {
                if (existing.OnChallenge is not null)
                {
                    await existing.OnChallenge(ctx).ConfigureAwait(false);
                }

                LogChallenge(ctx, scheme);
            }
        };
    }

    private static void LogTokenValidated(TokenValidatedContext context, string scheme)
    {
        var principal = context.Principal;
        var logger = GetLogger(context.HttpContext, scheme);
        // Scope is taken from the scope claim, or from scp when scope is absent.
        logger.LogDebug(
            "JWT validated ({AuthScheme}) iss={Issuer} loginUserId={LoginUserId} zitadelSub={ZitadelSub} clientId={ClientId} aud={Audience} tenant={TenantCode} scope={Scope}",
            scheme,
            principal?.FindFirst("iss")?.Value,
            LoginUserIdClaimReader.GetLoginUserId(principal),
            principal?.FindFirst("sub")?.Value,
            AuthorizedPartyClaimReader.GetAuthorizedParty(principal),
            FormatAudiences(principal),
            principal?.GetTenantCode(),
            principal?.FindFirst("scope")?.Value ?? principal?.FindFirst("scp")?.Value);
    }

    private static void LogAuthenticationFailed(AuthenticationFailedContext context, string scheme)
    {
        // The token failed validation, so its claims are read unverified and only help identify
        // the apparent caller in the warning.
        var unverified = TryReadUnverifiedCaller(context.Request);
        GetLogger(context.HttpContext, scheme).LogWarning(
            context.Exception,
            "JWT validation failed ({AuthScheme}) on {Method} {Path} iss={Issuer} loginUserId={LoginUserId} userName={UserName} zitadelSub={ZitadelSub} clientId={ClientId} tenant={TenantCode} orgId={OrgId}: {Message}",
            scheme,
            context.Request.Method,
            context.Request.Path,
            unverified.Issuer,
            unverified.LoginUserId,
            unverified.UserName,
            unverified.ZitadelSub,
            unverified.ClientId,
            unverified.TenantCode,
            unverified.OrgId,
            context.Exception.Message);
    }

    /// <summary>
    /// Apparent caller fields read from an unverified payload; Empty has every field null.
    /// </summary>
    private readonly record struct UnverifiedCaller(
        string? Issuer,
        string? LoginUserId,
        string? UserName,
        string? ZitadelSub,
        string? ClientId,
        string? TenantCode,
        string? OrgId)
    {
        public static UnverifiedCaller Empty { get; } = new(null, null, null, null, null, null, null);
    }

    /// <summary>
    /// Claims from a Bearer token when signature validation fails.
    /// </summary>
    private static UnverifiedCaller TryReadUnverifiedCaller(HttpRequest request)
    {
        var token = ReadBearerToken(request);
        if (token is null)
        {
            return UnverifiedCaller.Empty;
        }

        var segments = token.Split('.');
        // A token such as "abc" with no dot has no payload segment, so nothing is read.
        if (segments.Length < 2)
        {
            return UnverifiedCaller.Empty;
        }

        try
        {
            // Decodes the second segment, the payload, as base64url JSON; the signature segment is
            // never checked.
            var payloadJson = Encoding.UTF8.GetString(Base64UrlEncoder.DecodeBytes(segments[1]));
            using var document = JsonDocument.Parse(payloadJson);
            var payload = document.RootElement;

            var issuer = ReadJsonString(payload, "iss");
            var loginUserId = ReadJsonString(payload, JwtClaims.UamUserId);
            var userName = ReadJsonString(payload, JwtClaims.LoginUserName);
            var sub = ReadJsonString(payload, JwtClaims.ZitadelSubject);
            // Client id prefers azp and falls back to the configured client id claim; when no
            // tenant code claim exists, the tenant code is derived from that client id.
            var clientId = ReadJsonString(payload, "azp") ?? ReadJsonString(payload, JwtClaims.ClientId);
            var tenantCode = ReadJsonString(payload, JwtClaims.TenantCode)
                ?? SpaceGateApexClient.TryGetTenantCodeFromClientId(clientId);
            // Organisation id comes from the org id claim, else from the user's resource owner id.
            var orgId = ReadJsonString(payload, "urn:zitadel:iam:org:id")
                ?? ReadJsonString(payload, "urn:zitadel:iam:user:resourceowner:id");

            return new UnverifiedCaller(issuer, loginUserId, userName, sub, clientId, tenantCode, orgId);
        }
        catch (Exception)
        {
            // Any decoding or parsing failure, including a payload whose root is not a JSON
            // object, yields an empty caller so the failure handler still logs.
            return UnverifiedCaller.Empty;
        }
    }

    private static string? ReadBearerToken(HttpRequest request)
    {
        var authorization = request.Headers.Authorization.ToString();
        if (!authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Strips the prefix and surrounding spaces: "Bearer  abc " gives "abc", while "Bearer "
        // alone gives null.
        var token = authorization["Bearer ".Length..].Trim();
        return string.IsNullOrEmpty(token) ? null : token;
    }

    private static string? ReadJsonString(JsonElement payload, string propertyName)
    {
        // Missing properties and non-string values such as numbers or arrays read as null;
        // whitespace-only strings also become null after trimming.
        if (!payload.TryGetProperty(propertyName, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        var text = value.GetString()?.Trim();
        return string.IsNullOrEmpty(text) ? null : text;
    }

    private static void LogChallenge(JwtBearerChallengeContext context, string scheme)
    {
        // Challenges carrying neither an error code nor a description produce no log line.
        if (string.IsNullOrEmpty(context.Error) && string.IsNullOrEmpty(context.ErrorDescription))
        {
            return;
        }

        GetLogger(context.HttpContext, scheme).LogDebug(
            "JWT challenge ({AuthScheme}) error={Error} description={Description}",
            scheme,
            context.Error,
            context.ErrorDescription);
    }

    private static string FormatAudiences(ClaimsPrincipal? principal)
    {
        if (principal is null)
        {
            return string.Empty;
        }

        // All aud claims are joined with commas, e.g. audiences "a" and "b" give "a,b"; no
        // audiences give an empty string.
        var audiences = principal.FindAll("aud").Select(c => c.Value).ToArray();
        return audiences.Length == 0 ? string.Empty : string.Join(",", audiences);
    }

    /// <summary>
    /// Resolves the logger factory from the request services on each call and names the category
    /// after the scheme, so each scheme logs under its own category.
    /// </summary>
    private static ILogger GetLogger(HttpContext httpContext, string scheme) =>
        httpContext.RequestServices
            .GetRequiredService<ILoggerFactory>()
            .CreateLogger(AuthLogCategories.Scheme(scheme));
}
