using System;
using System.Security.Cryptography;
using System.Text;

namespace CYVITIX.Guardian;

public static class SfClientTokenSignatureHelper
{
    private const int HmacSha256Length = 32;

    /// <summary>
    /// Base64 of HMAC-SHA256 over the UTF-8 payload, keyed with the UTF-8 secret.
    /// </summary>
    public static string GenerateSignature(string payload, string secret)
    {
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(payload));
        return Convert.ToBase64String(hash);
    }

    /// <summary>Trims, turns spaces back into <c>+</c> and keeps only the part before the first comma.</summary>
    public static string NormalizeSignature(string? signature)
    {
        if (string.IsNullOrWhiteSpace(signature))
        {
            return string.Empty;
        }

        // A '+' decoded from a query string becomes a space, so spaces are turned back; "ab c,def"
        // becomes "ab+c".
        var candidate = signature.Trim().Replace(' ', '+');
        var commaIndex = candidate.IndexOf(',');
        if (commaIndex >= 0)
        {
            candidate = candidate[..commaIndex].Trim();
        }

        return candidate;
    }

    /// <summary>
    /// Constant-time check between incoming webhook signature and locally computed HMAC.
    /// Compares decoded HMAC-SHA256 bytes so URL-safe vs padded Base64 representations match when values are equal.
    /// </summary>
    public static bool SignaturesMatch(string? receivedSignature, string payload, string secret)
    {
        // Blank signature, payload or secret always fails rather than signing empty input.
        if (string.IsNullOrWhiteSpace(receivedSignature) || string.IsNullOrWhiteSpace(payload)
            || string.IsNullOrWhiteSpace(secret))
        {
            return false;
        }

        if (!TryDecodeSignatureBytes(receivedSignature, out var receivedBytes))
        {
            return false;
        }

        // The expected value goes through the same decoding so both sides are compared as 32 raw
        // bytes.
        var expectedBase64 = GenerateSignature(payload, secret);
        if (!TryDecodeSignatureBytes(expectedBase64, out var expectedBytes))
        {
            return false;
        }

        // Fixed-time comparison so timing does not reveal how many leading bytes matched.
        return CryptographicOperations.FixedTimeEquals(receivedBytes, expectedBytes);
    }

    private static bool TryDecodeSignatureBytes(string signature, out byte[] bytes)
    {
        bytes = Array.Empty<byte>();
        var normalized = NormalizeSignature(signature);
        if (string.IsNullOrEmpty(normalized))
        {
            return false;
        }

        // The URL-safe alphabet is read as standard Base64, so '-' and '_' stand for '+' and '/'.
        normalized = normalized.Replace('-', '+').Replace('_', '/');

        // Restores stripped '=' padding: a 43-character value gets one '='.
        var padding = (4 - (normalized.Length % 4)) % 4;
        if (padding > 0)
        {
            normalized = normalized.PadRight(normalized.Length + padding, '=');
        }

        try
        {
            bytes = Convert.FromBase64String(normalized);
        }
        catch (FormatException)
        {
            return false;
        }

        // Anything not exactly 32 bytes after decoding is rejected, e.g. truncated or SHA-1 sized
        // input.
        return bytes.Length == HmacSha256Length;
    }
}
