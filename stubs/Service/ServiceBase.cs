// Stand-in for the outside package CYVITIX.Service.Base, which no registry serves: only the members
// that CYVITIX.Guardian calls, in the namespaces it names, written from those callers.
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using CYVITIX.Service.Base.Constants;
using CYVITIX.Service.Base.Models;

namespace CYVITIX.Service.Base.Constants
{
    public static class JwtClaims
    {
        /// <summary>The name SpaceGateClaimTransformation writes the tenant under.</summary>
        public const string TenantCode = "tenantCode";
        /// <summary>The raw JWT subject, which is the Zitadel user id.</summary>
        public const string ZitadelSubject = "sub";
        public const string ClientId = "client_id";
        public const string UamUserId = "uamUserId";
        public const string LoginUserName = "preferred_username";
    }
}

namespace CYVITIX.Service.Base.Services.Context
{
    public static class TransportHeaderNormalizer
    {
        /// <summary>Trimmed value, or null when it is blank.</summary>
        public static string? Normalize(string? value) =>
            string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    public static class TenantTransportHeaders
    {
        public const string TenantCode = "X-Tenant-Code";

        /// <summary>First X-Tenant-Code value, normalized.</summary>
        public static string? Read(IHeaderDictionary headers) =>
            TransportHeaderNormalizer.Normalize(headers[TenantCode].FirstOrDefault());
    }

    public static class TenantCodeResolver
    {
        /// <summary>The token's tenant; the caller's header only when the token has none.</summary>
        public static string? Resolve(string? fromClaims, string? fromHeader) =>
            TransportHeaderNormalizer.Normalize(fromClaims) ?? TransportHeaderNormalizer.Normalize(fromHeader);
    }

    public sealed record SpaceGateIdentityContext(
        string? ClientId,
        string? TenantCode,
        string? LoginUserId,
        string? ZitadelSubject,
        string? TenantCodeFromClaims,
        string? TenantCodeFromHeader)
    {
        public static SpaceGateIdentityContext From(
            ClaimsPrincipal principal,
            string? loginUserId,
            string? tenantCodeFromHeader,
            string? clientId)
        {
            var fromClaims = TransportHeaderNormalizer.Normalize(principal.FindFirst(JwtClaims.TenantCode)?.Value);
            var fromHeader = TransportHeaderNormalizer.Normalize(tenantCodeFromHeader);
            return new SpaceGateIdentityContext(
                TransportHeaderNormalizer.Normalize(clientId),
                TenantCodeResolver.Resolve(fromClaims, fromHeader),
                TransportHeaderNormalizer.Normalize(loginUserId),
                principal.FindFirst(JwtClaims.ZitadelSubject)?.Value,
                fromClaims,
                fromHeader);
        }
    }

    public static class RequestContextConsistency
    {
        /// <summary>Refuses a caller's tenant header that names another tenant than the token's.</summary>
        public static void ValidateAuthenticatedRequest(SpaceGateIdentityContext identity)
        {
            if (identity.TenantCodeFromClaims is not null
                && identity.TenantCodeFromHeader is not null
                && !string.Equals(identity.TenantCodeFromClaims, identity.TenantCodeFromHeader, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    $"X-Tenant-Code '{identity.TenantCodeFromHeader}' does not match the token's tenant '{identity.TenantCodeFromClaims}'.");
            }
        }
    }

    public static class SpaceGateIdentityFormats
    {
        /// <summary>A UAM users.id is a GUID.</summary>
        public static bool IsValidUamUserId(string? value, out string? error)
        {
            error = Guid.TryParse(value, out _) ? null : $"'{value}' is not a valid UAM user id (a GUID).";
            return error is null;
        }
    }
}

namespace CYVITIX.Service.Base.Models
{
    public sealed class PlatformUsageRecord
    {
        public string ActionKey { get; init; } = string.Empty;
        public string? RouteTemplate { get; init; }
        public string? ResourceId { get; init; }
        public int StatusCode { get; init; }
        public long DurationMs { get; init; }
        public string? UserId { get; init; }
        public string? TenantCode { get; init; }
        public string? CorrelationToken { get; init; }
        public string? ClientId { get; init; }
        public string? UserAgent { get; init; }
        public string? ClientIp { get; init; }
    }
}

namespace CYVITIX.Service.Base.Services.PlatformUsage
{
    public interface IPlatformUsageRecorder
    {
        bool IsEnabled { get; }

        bool TryRecord(PlatformUsageRecord record);
    }

    /// <summary>Writes each usage record to the log.</summary>
    public sealed class LoggingPlatformUsageRecorder(ILogger<LoggingPlatformUsageRecorder> logger) : IPlatformUsageRecorder
    {
        public bool IsEnabled => true;

        public bool TryRecord(PlatformUsageRecord record)
        {
            logger.LogInformation(
                "Platform usage {ActionKey} route={Route} resource={ResourceId} user={UserId} tenant={TenantCode} client={ClientId} status={StatusCode} durationMs={DurationMs} correlation={Correlation} userAgent={UserAgent} ip={ClientIp}",
                record.ActionKey,
                record.RouteTemplate,
                record.ResourceId,
                record.UserId,
                record.TenantCode,
                record.ClientId,
                record.StatusCode,
                record.DurationMs,
                record.CorrelationToken,
                record.UserAgent,
                record.ClientIp);
            return true;
        }
    }
}

namespace CYVITIX.Service.Base.Services.Discovery.Authentication
{
    public interface IOutboundGrpcTokenProvider
    {
        Task<string> GetBearerTokenAsync(CancellationToken cancellationToken = default);
    }
}
