/*
 * Value result with three factory shapes: nothing applicable, a resolved login user with an
 * optional tracking email, or a non-RP allowance that carries an email.
 */
namespace CYVITIX.Guardian;

public readonly record struct ApexActingUserEnrichment(
    bool ResolvedLoginUser,
    bool AllowedAsNonRp,
    string? TrackingEmail)
{
    public static ApexActingUserEnrichment NotApplicable { get; } = new(false, false, null);

    public static ApexActingUserEnrichment Resolved(string? email = null) =>
        new(true, false, email);

    public static ApexActingUserEnrichment NonRp(string email) =>
        new(false, true, email);
}
