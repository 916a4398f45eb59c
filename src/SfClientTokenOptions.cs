/*
 * Settings bound from the SfClientToken section; the webhook secret is empty by default.
 */
namespace CYVITIX.Guardian;

public class SfClientTokenOptions
{
    public const string SectionName = "SfClientToken";

    public string WebhookSecret { get; set; } = string.Empty;
}
