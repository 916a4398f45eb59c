/*
 * Runs per request and authenticates against the SpaceGate scheme. On success it transforms the
 * principal's claims and replaces the client, tenant and login-user headers with values taken from
 * the principal. It then resolves an Apex acting user and validates the resulting identity before
 * assigning HttpContext.User. If either the acting-user step or the consistency check throws
 * InvalidDataException, the error is logged and rethrown, so the next middleware is not invoked.
 * For users admitted as non-RP, an analytics record is scheduled to run after the response
 * completes. Requests that fail authentication pass through unchanged, with a debug log if a
 * bearer token was sent.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using CYVITIX.Service.Base.Models;
using CYVITIX.Service.Base.Services.Context;
using CYVITIX.Service.Base.Services.PlatformUsage;

namespace CYVITIX.Guardian;

/// <summary>
/// Authenticates the SpaceGate scheme, applies claim transformation and normalizes REST transport headers
/// before setting <see cref="HttpContext.User"/>.
/// </summary>
public sealed class TokenContextEnrichmentMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ILogger _logger;

    public TokenContextEnrichmentMiddleware(RequestDelegate next, ILoggerFactory loggerFactory)
    {
        _next = next;
        _logger = loggerFactory.CreateLogger(AuthLogCategories.Context);
    }

    public async Task InvokeAsync(HttpContext context)
    {
        // Authenticates explicitly with the SpaceGate scheme instead of using the default
        // principal. HttpContext.User is replaced only further down, after enrichment and
        // validation have both succeeded.
        var authResult = await context.AuthenticateAsync(SpaceGateAuthenticationExtensions.AuthenticationScheme).ConfigureAwait(false);

        if (authResult is { Succeeded: true, Principal: not null })
        {
            var principal = authResult.Principal;
            // Each service is resolved with GetService, so any of them may be null, and is passed
            // to the helpers as it is.
            var options = context.RequestServices.GetService<IOptions<SpaceGateOptions>>()?.Value;
            var orgIdResolver = context.RequestServices.GetService<IOrgIdTenantResolver>();
            var uamResolver = context.RequestServices.GetService<IUamUserIdFromZitadelResolver>();
            var emailResolver = context.RequestServices.GetService<IUamUserIdFromEmailResolver>();
            var nonRpPolicy = context.RequestServices.GetService<INonRpTenantPolicy>();

            // The return value is not captured, so any effect reaches later steps only through the
            // principal passed in. This step runs before any claim is read below.
            await SpaceGateClaimTransformation.ApplyAsync(
                principal,
                options,
                orgIdResolver,
                uamResolver,
                context.RequestAborted).ConfigureAwait(false);

            // Apex-only non-RP users: normalize tenant + X-RP-User-Email so requests use UAM ids,
            // and record NonRpApiAccess analytics.
            var clientId = AuthorizedPartyClaimReader.GetAuthorizedParty(principal);
            // The client id header is rebuilt from the authorized-party claim. SetSingleHeader
            // removes any incoming value first, so a missing claim leaves no header at all.
            SetSingleHeader(context.Request.Headers, RequestHeaderNames.ClientId, clientId);

            // The raw tenant header is captured before it is overwritten. It feeds the tenant
            // resolution here and is also passed unchanged to SpaceGateIdentityContext below.
            var tenantCodeFromHeader = TenantTransportHeaders.Read(context.Request.Headers);
            var tenantFromClaims = SpaceGateAuthenticationExtensions.GetTenantCode(principal);
            var resolvedTenantCode = TenantCodeResolver.Resolve(tenantFromClaims, tenantCodeFromHeader);
            SetSingleHeader(context.Request.Headers, RequestHeaderNames.TenantHeader, resolvedTenantCode);

            // Enrichment reads the incoming RP user id and email transports. An
            // InvalidDataException is logged with method and path and then rethrown, so it
            // propagates and later middleware is not called.
            ApexActingUserEnrichment enrichment;
            try
            {
                enrichment = await SpaceGateApexUserContextEnricher.EnrichActingUserAsync(
                    principal,
                    resolvedTenantCode,
                    RpUserIdTransport.Read(context.Request),
                    RpUserEmailTransport.Read(context.Request),
                    emailResolver,
                    nonRpPolicy,
                    context.RequestAborted).ConfigureAwait(false);
            }
            catch (InvalidDataException ex)
            {
                _logger.LogWarning(
                    ex,
                    "Apex X-RP-User-Email resolution failed on {Method} {Path}",
                    context.Request.Method,
                    context.Request.Path);
                throw;
            }

            // Usage is tracked only when the user was admitted as non-RP and both the tracking
            // email and the resolved tenant are non-blank.
            if (enrichment.AllowedAsNonRp
                && !string.IsNullOrWhiteSpace(enrichment.TrackingEmail)
                && !string.IsNullOrWhiteSpace(resolvedTenantCode))
            {
                ScheduleNonRpApiAccessRecord(context, resolvedTenantCode, enrichment.TrackingEmail, clientId);
            }

            // Like the client and tenant headers, the login user id header is replaced from the
            // principal, or removed when there is no value.
            var loginUserId = LoginUserIdClaimReader.GetLoginUserId(principal);
            SetSingleHeader(context.Request.Headers, RequestHeaderNames.LoginUserId, loginUserId);

            // The identity uses the normalized header values just written, rather than the claim
            // readers' output directly, together with the tenant header as originally received.
            var identity = SpaceGateIdentityContext.From(
                principal,
                NormalizeHeader(context.Request.Headers, RequestHeaderNames.LoginUserId),
                tenantCodeFromHeader,
                NormalizeHeader(context.Request.Headers, RequestHeaderNames.ClientId));

            try
            {
                // A consistency failure is logged and rethrown, so execution stops before the
                // principal is assigned.
                RequestContextConsistency.ValidateAuthenticatedRequest(identity);
            }
            catch (InvalidDataException ex)
            {
                _logger.LogWarning(
                    ex,
                    "SpaceGate identity validation failed on {Method} {Path}",
                    context.Request.Method,
                    context.Request.Path);
                throw;
            }

            // Set only after validation passes, so later middleware on this path never sees a
            // principal that failed the consistency check.
            context.User = principal;

            _logger.LogInformation(
                "Request auth context scheme={AuthScheme} clientId={ClientId} aud={Audience} tenant={TenantCode} loginUserId={LoginUserId} nonRp={NonRp} zitadelSub={ZitadelSub} path={Path}",
                authResult.Ticket?.AuthenticationScheme,
                identity.ClientId,
                string.Join(",", principal.FindAll("aud").Select(c => c.Value)),
                identity.TenantCode,
                identity.LoginUserId,
                enrichment.AllowedAsNonRp,
                identity.ZitadelSubject,
                context.Request.Path);
        }
        else
        {
            if (HasBearerAuthorization(context))
            {
                _logger.LogDebug(
                    "Bearer token present but not authenticated on {Method} {Path}",
                    context.Request.Method,
                    context.Request.Path);
            }
        }

        // Reached in both branches. This middleware does not itself reject a request that failed
        // authentication.
        await _next(context).ConfigureAwait(false);
    }

    /// <summary>
    /// Does nothing when no recorder is registered or the recorder is disabled. Route, correlation
    /// token, user agent and IP are captured now, because the callback runs after the response has
    /// completed. The stopwatch starts here, so DurationMs covers the time from scheduling to
    /// completion and excludes earlier pipeline work.
    /// </summary>
    private void ScheduleNonRpApiAccessRecord(
        HttpContext context,
        string tenantCode,
        string trackingEmail,
        string? clientId)
    {
        var recorder = context.RequestServices.GetService<IPlatformUsageRecorder>();
        if (recorder is null || !recorder.IsEnabled)
        {
            return;
        }

        var route = context.Request.Path.Value ?? string.Empty;
        var correlation = FirstHeaderValue(context.Request.Headers, "X-Correlation-Token");
        var userAgent = context.Request.Headers.UserAgent.ToString();
        var clientIp = context.Connection.RemoteIpAddress?.ToString();
        var stopwatch = Stopwatch.StartNew();

        // Any exception from recording is swallowed and logged at debug level, so a failed record
        // does not affect the response. TryRecord is not awaited, so the callback returns a
        // completed task.
        context.Response.OnCompleted(() =>
        {
            try
            {
                // StatusCode is read inside the callback, so it reflects the final response
                // status. The tracking email fills both ResourceId and UserId.
                recorder.TryRecord(new PlatformUsageRecord
                {
                    ActionKey = "NonRpApiAccess",
                    RouteTemplate = route,
                    ResourceId = trackingEmail,
                    StatusCode = context.Response.StatusCode,
                    DurationMs = stopwatch.ElapsedMilliseconds,
                    UserId = trackingEmail,
                    TenantCode = tenantCode,
                    CorrelationToken = correlation,
                    ClientId = clientId,
                    UserAgent = string.IsNullOrWhiteSpace(userAgent) ? null : userAgent,
                    ClientIp = clientIp
                });
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Failed to record NonRpApiAccess for {Email} on {Route}", trackingEmail, route);
            }

            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// The match on the scheme name is case-insensitive and requires the trailing space. The result
    /// is used only to decide whether to write the debug log.
    /// </summary>
    private static bool HasBearerAuthorization(HttpContext context)
        => context.Request.Headers.Authorization.ToString().StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only the first value of a repeated header is normalized.
    /// </summary>
    private static string? NormalizeHeader(IHeaderDictionary headers, string name)
        => TransportHeaderNormalizer.Normalize(FirstHeaderValue(headers, name));

    /// <summary>
    /// Returns null when the header is absent or has no values; otherwise returns the first value
    /// only.
    /// </summary>
    private static string? FirstHeaderValue(IHeaderDictionary headers, string name)
    {
        if (!headers.TryGetValue(name, out var values) || values.Count == 0)
        {
            return null;
        }

        return values[0];
    }

    /// <summary>
    /// Remove always runs, so a null or empty value clears the header rather than keeping the
    /// client's. For example, a request sent with X-Client-Id: abc but no authorized-party claim
    /// ends with no X-Client-Id.
    /// </summary>
    private static void SetSingleHeader(IHeaderDictionary headers, string name, string? value)
    {
        headers.Remove(name);
        if (!string.IsNullOrEmpty(value))
        {
            headers[name] = value!;
        }
    }
}
