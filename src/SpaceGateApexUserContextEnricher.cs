/*
 * Fills in the UAM user id claim for authenticated callers that
 * SpaceGateApexClient.IsApexOrSfIntegration accepts and whose token carries no login user id,
 * using either an rp_user_id value or an email header. EnrichActingUserAsync tries the id path
 * first and falls to the email path only when that returns false. Both paths repeat the same
 * guards: authenticated ClaimsIdentity, client check, and an early exit when a login user id is
 * already present. Failed checks on supplied values throw InvalidDataException instead of
 * returning. The resolved id is written into the caller's identity in place.
 */
using System.Security.Claims;
using CYVITIX.Service.Base.Constants;
using CYVITIX.Service.Base.Services.Context;

namespace CYVITIX.Guardian;

/// <summary>
/// Host-side enrichment for Apex / sf-integration user identity (SpaceGate addon).
/// </summary>
public static class SpaceGateApexUserContextEnricher
{
    /// <summary>
    /// Runs rp_user_id enrichment first; when that does not satisfy the identity, falls back to
    /// email lookup for clients that still send <c>X-RP-User-Email</c>.
    /// </summary>
    public static async Task<ApexActingUserEnrichment> EnrichActingUserAsync(
        ClaimsPrincipal? principal,
        string? tenantCode,
        string? rpUserId,
        string? rpUserEmail,
        IUamUserIdFromEmailResolver? emailResolver,
        INonRpTenantPolicy? nonRpTenantPolicy = null,
        CancellationToken cancellationToken = default)
    {
        // A true result means either an existing login user id or a verified rp_user_id, so no
        // email was used and Resolved carries null. An invalid rp_user_id throws here, so the
        // email path is not tried as a fallback.
        if (await EnrichLoginUserFromRpUserIdAsync(
                    principal,
                    tenantCode,
                    rpUserId,
                    emailResolver,
                    cancellationToken)
                .ConfigureAwait(false))
            return ApexActingUserEnrichment.Resolved(null);

        // Reached when the id path returned false: the principal is unauthenticated, is not an
        // Apex or sf-integration client, or sent a blank id. The email path repeats those checks
        // and returns NotApplicable for the first two.
        return await EnrichLoginUserFromRpUserEmailAsync(
                principal,
                tenantCode,
                rpUserEmail,
                emailResolver,
                nonRpTenantPolicy,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Accepts rp_user_id (UAM user id) for Apex and sf-integration tokens.
    /// Validates the id format and that it belongs to the resolved tenant.
    /// When the login user id claim is already present, the header is not needed.
    /// </summary>
    /// <returns><c>true</c> if identity was satisfied; <c>false</c> if the principal is not an Apex/sf client or header absent.</returns>
    public static async Task<bool> EnrichLoginUserFromRpUserIdAsync(
        ClaimsPrincipal? principal,
        string? tenantCode,
        string? rpUserId,
        IUamUserIdFromEmailResolver? userResolver,
        CancellationToken cancellationToken = default)
    {
        if (principal?.Identity is not ClaimsIdentity identity || !identity.IsAuthenticated)
            return false;

        var azp = AuthorizedPartyClaimReader.GetAuthorizedParty(principal);
        if (!SpaceGateApexClient.IsApexOrSfIntegration(principal, azp))
            return false;

        // An existing login user id wins, and the rp_user_id value is ignored even if it differs.
        if (!string.IsNullOrEmpty(LoginUserIdClaimReader.GetLoginUserId(principal)))
            return true;

        // A blank or absent header returns false rather than throwing, which lets
        // EnrichActingUserAsync go on to the email header.
        var loginUserIdFromHeader = TransportHeaderNormalizer.Normalize(rpUserId);
        if (string.IsNullOrEmpty(loginUserIdFromHeader))
            return false;

        // The format is checked before the tenant and resolver checks, so a malformed id never
        // reaches the resolver. When no formatError is given, a generic message is used instead.
        if (!SpaceGateIdentityFormats.IsValidUamUserId(loginUserIdFromHeader, out var formatError))
            throw new InvalidDataException(formatError
                                           ?? $"Invalid rp_user_id '{loginUserIdFromHeader}'.");

        if (string.IsNullOrWhiteSpace(tenantCode))
            throw new InvalidDataException(
                "tenantCode is required to accept rp_user_id for Apex / sf-integration clients.");

        if (userResolver is null)
            throw new InvalidDataException(
                "UAM user resolver is not configured; cannot verify rp_user_id for Apex / sf-integration clients.");

        // The lookup uses the trimmed tenant code, while the error message below shows the value
        // as passed.
        var isUser = await userResolver
            .IsUserInTenantAsync(tenantCode.Trim(), loginUserIdFromHeader, cancellationToken)
            .ConfigureAwait(false);

        if (!isUser)
            throw new InvalidDataException(
                $"rp_user_id '{loginUserIdFromHeader}' is not a user of tenant '{tenantCode}'.");

        // ReplaceClaim removes every JwtClaims.UamUserId claim before adding, so the identity ends
        // with exactly one.
        ReplaceClaim(identity, JwtClaims.UamUserId, loginUserIdFromHeader);
        return true;
    }

    public static async Task<ApexActingUserEnrichment> EnrichLoginUserFromRpUserEmailAsync(
        ClaimsPrincipal? principal,
        string? tenantCode,
        string? rpUserEmail,
        IUamUserIdFromEmailResolver? emailResolver,
        INonRpTenantPolicy? nonRpTenantPolicy = null,
        CancellationToken cancellationToken = default)
    {
        if (principal?.Identity is not ClaimsIdentity identity || !identity.IsAuthenticated)
            return ApexActingUserEnrichment.NotApplicable;

        var azp = AuthorizedPartyClaimReader.GetAuthorizedParty(principal);
        if (!SpaceGateApexClient.IsApexOrSfIntegration(principal, azp))
            return ApexActingUserEnrichment.NotApplicable;

        // A login user id already present counts as resolved, and the email header is not
        // consumed, so the email is reported as null.
        if (!string.IsNullOrEmpty(LoginUserIdClaimReader.GetLoginUserId(principal)))
            return ApexActingUserEnrichment.Resolved(null);

        var email = TransportHeaderNormalizer.Normalize(rpUserEmail);
        // A missing email header is not an error; the caller receives NotApplicable and decides
        // what to do.
        if (string.IsNullOrEmpty(email))
            return ApexActingUserEnrichment.NotApplicable;

        if (string.IsNullOrWhiteSpace(tenantCode))
            throw new InvalidDataException(
                "tenantCode is required to resolve X-RP-User-Email for Apex / sf-integration clients.");

        if (emailResolver is null)
            throw new InvalidDataException(
                "Email → UAM user resolver is not configured for Apex / sf-integration clients.");

        var resolved = await emailResolver
            .ResolveUamUserIdByEmailAsync(tenantCode.Trim(), email, cancellationToken)
            .ConfigureAwait(false);

        // A non-empty id from the resolver becomes the claim, and the email is returned so the
        // caller knows it was used.
        if (!string.IsNullOrEmpty(resolved))
        {
            ReplaceClaim(identity, JwtClaims.UamUserId, resolved);
            return ApexActingUserEnrichment.Resolved(email);
        }

        // With no policy, the && short-circuits to false and an unmatched email always throws
        // below. The policy is consulted only after the email lookup fails.
        var tenantAllowsNonRp = nonRpTenantPolicy is not null
                                && await nonRpTenantPolicy.IsNonRpUserAllowedAsync(tenantCode.Trim(), cancellationToken)
                                    .ConfigureAwait(false);

        // A NonRp result adds no UamUserId claim; the identity keeps only the token's own claims.
        if (tenantAllowsNonRp)
            return ApexActingUserEnrichment.NonRp(email);

        throw new InvalidDataException(
            $"No user found for X-RP-User-Email '{email}' in tenant '{tenantCode}'.");
    }

    /// <summary>
    /// The matches are copied with ToArray first, so removing claims does not change the sequence
    /// being enumerated.
    /// </summary>
    private static void ReplaceClaim(ClaimsIdentity identity, string type, string value)
    {
        foreach (var existing in identity.FindAll(type).ToArray())
            identity.RemoveClaim(existing);

        identity.AddClaim(new Claim(type, value));
    }
}
