/*
 * Checks that a webhook signature generated from a payload and a secret is accepted in several
 * received encodings. These are standard Base64, URL-safe without padding, form-decoded with '+'
 * turned to space, and surrounded by spaces with an extra comma-separated entry. It is refused
 * with another or blank secret, when truncated, or when the payload changes by one character.
 */
using Xunit;

namespace CYVITIX.Guardian.Tests;

public sealed class SignatureTests
{
    private const string Payload = "{\"clientId\":\"sf-integration-acme\",\"n\":0}";
    private const string Secret = "webhook-secret";

    [Fact]
    public void J8_webhook_signatures_match_in_every_encoding_and_only_with_the_secret()
    {
        var signature = SfClientTokenSignatureHelper.GenerateSignature(Payload, Secret);
        // This payload's signature holds both '+' and '/', so the URL-safe and form-decoded
        // variants really differ from the original.
        Assert.Contains('+', signature);
        Assert.Contains('/', signature);

        var urlSafeUnpadded = signature.TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var queryDecoded = signature.Replace('+', ' ');
        // The last form shows that leading whitespace and an extra ",v2" entry still match.
        foreach (var received in new[] { signature, urlSafeUnpadded, queryDecoded, " " + signature + ",v2" })
        {
            Assert.True(SfClientTokenSignatureHelper.SignaturesMatch(received, Payload, Secret));
        }

        Assert.False(SfClientTokenSignatureHelper.SignaturesMatch(signature, Payload, "other-secret"));
        Assert.False(SfClientTokenSignatureHelper.SignaturesMatch(signature, Payload, " "));
        Assert.False(SfClientTokenSignatureHelper.SignaturesMatch(signature[..20], Payload, Secret));
        Assert.False(SfClientTokenSignatureHelper.SignaturesMatch(signature, Payload + " ", Secret));
    }
}
