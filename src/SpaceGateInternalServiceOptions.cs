namespace CYVITIX.Guardian;

/// <summary>
/// Long-lived Cyvitix.RocketPhone.API (or another Product host) machine identity used for
/// SpaceGate <c>client_credentials</c> on outbound gRPC to CyvitixGuardian.
/// </summary>
public sealed class SpaceGateInternalServiceOptions
{
    public const string SectionName = "SpaceGateInternalService";

    /// <summary>
    /// Both default to empty strings. They are sent as the Basic credentials on the
    /// client_credentials request.
    /// </summary>
    public string ZitadelClientId { get; set; } = string.Empty;

    public string ZitadelClientSecret { get; set; } = string.Empty;
}
