/*
 * Computes the SHA-256 digest of a byte span as a lowercase hexadecimal string.
 */
using System.Security.Cryptography;

namespace Lookback.Core;

public static class Hashing
{
    public static string Sha256Hex(ReadOnlySpan<byte> data)
        => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
}
