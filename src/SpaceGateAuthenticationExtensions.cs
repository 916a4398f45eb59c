/*
 * Registers a JWT bearer scheme named SpaceGate as the default scheme and derives its validation
 * from SpaceGateOptions. The authority, with any trailing slash removed, serves as the required
 * issuer and as the base of the OIDC metadata address. Accepted audiences are the comma-separated
 * Audience list plus ProjectResourceId. In AddSpaceGateAuthentication the SpaceGate settings are
 * applied first, then the caller's hook, and SpaceGateJwtBearerEvents.Attach runs last.
 * GetTenantCode reads the tenantCode claim for callers such as the claim transformation.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using CYVITIX.Service.Base.Constants;

namespace CYVITIX.Guardian;

public static class SpaceGateAuthenticationExtensions
{
    /// <summary>
    /// The same name is both the default authentication scheme and the scheme the events are
    /// attached to.
    /// </summary>
    public const string AuthenticationScheme = "SpaceGate";

    /// <summary>
    /// Registers the default JWT bearer scheme named <c>SpaceGate</c> and configures
    /// issuer, audience and OIDC metadata from <see cref="SpaceGateOptions"/>.
    /// </summary>
    public static AuthenticationBuilder AddSpaceGateAuthentication(
        this IServiceCollection services,
        SpaceGateOptions spaceGateOptions,
        Action<JwtBearerOptions>? configure = null)
    {
        return services
            .AddAuthentication(AuthenticationScheme)
            .AddJwtBearer(AuthenticationScheme, options =>
            {
                options.ConfigureSpaceGateJwtBearer(spaceGateOptions);
                // The caller's hook runs after the SpaceGate defaults, so it can override any of
                // them.
                configure?.Invoke(options);
                SpaceGateJwtBearerEvents.Attach(options, AuthenticationScheme);
            });
    }

    /// <summary>
    /// Applies SpaceGate JWT validation. Prefer this on the scheme configured by
    /// <see cref="AddSpaceGateAuthentication"/>.
    /// </summary>
    public static void ConfigureSpaceGateJwtBearer(
        this JwtBearerOptions options,
        SpaceGateOptions spaceGateOptions)
    {
        // A blank Authority throws ArgumentException. Trimming the trailing slash keeps the
        // metadata address to a single slash and matches the issuer comparison below.
        var authority = GetRequiredAuthority(spaceGateOptions);
        ApplySpaceGateTokenValidation(options, spaceGateOptions, authority);
        options.Authority = authority;
        options.RequireHttpsMetadata = spaceGateOptions.RequireHttpsMetadata;
        options.MetadataAddress = authority + "/.well-known/openid-configuration";
        // Turning off inbound mapping keeps claim types as they appear in the token, such as azp,
        // scope and tenantCode, instead of renaming them to long ClaimTypes URIs.
        options.MapInboundClaims = false;
    }

    private static void ApplySpaceGateTokenValidation(
        JwtBearerOptions options,
        SpaceGateOptions spaceGateOptions,
        string authority)
    {
        if (string.IsNullOrWhiteSpace(spaceGateOptions.Audience))
            throw new ArgumentException("SpaceGate Audience is required.", nameof(spaceGateOptions));

        // Entries are trimmed and empty ones dropped, but duplicates stay. For example, "api,
        // web,,api" yields api, web, api.
        var validAudiences = spaceGateOptions.Audience
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();

        // ProjectResourceId is added trimmed, and only if it is not already in the list, using
        // case-sensitive comparison.
        if (!string.IsNullOrWhiteSpace(spaceGateOptions.ProjectResourceId))
        {
            var projectResource = spaceGateOptions.ProjectResourceId.Trim();
            if (!validAudiences.Contains(projectResource, StringComparer.Ordinal))
                validAudiences.Add(projectResource);
        }

        options.TokenValidationParameters.ValidateAudience = true;
        options.TokenValidationParameters.ValidAudiences = validAudiences;
        // The custom validator accepts a token when any of its audiences matches a configured one
        // case-sensitively. A null audience list is rejected.
        options.TokenValidationParameters.AudienceValidator = (audiences, _, _) =>
            audiences is not null && audiences.Any(a => validAudiences.Contains(a, StringComparer.Ordinal));

        options.TokenValidationParameters.ValidateIssuer = true;
        options.TokenValidationParameters.ValidIssuer = authority;
        // The issuer is compared case-insensitively after dropping its trailing slash, so an
        // issuer equal to the authority plus "/" passes. A null issuer fails the comparison and
        // throws. The issuer is returned unchanged.
        options.TokenValidationParameters.IssuerValidator = (issuer, _, _) =>
        {
            if (!string.Equals(issuer?.TrimEnd('/'), authority, StringComparison.OrdinalIgnoreCase))
                throw new SecurityTokenInvalidIssuerException($"Issuer '{issuer}' is not valid.");

            return issuer;
        };
        // Lifetime and signature checks are on, and a token without an expiry or without a
        // signature is rejected.
        options.TokenValidationParameters.ValidateLifetime = true;
        options.TokenValidationParameters.ValidateIssuerSigningKey = true;
        options.TokenValidationParameters.RequireExpirationTime = true;
        options.TokenValidationParameters.RequireSignedTokens = true;
    }

    private static string GetRequiredAuthority(SpaceGateOptions spaceGateOptions)
    {
        if (string.IsNullOrWhiteSpace(spaceGateOptions.Authority))
            throw new ArgumentException("SpaceGate Authority is required.", nameof(spaceGateOptions));

        return spaceGateOptions.Authority.TrimEnd('/');
    }

    /// <summary>
    /// Returns the first tenantCode claim's value, or null for a null principal or a missing claim.
    /// </summary>
    public static string? GetTenantCode(this ClaimsPrincipal? user)
    {
        if (user is null) return null;
        return user.FindFirst(JwtClaims.TenantCode)?.Value;
    }
}
