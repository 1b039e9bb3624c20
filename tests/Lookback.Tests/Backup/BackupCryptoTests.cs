using System.Security.Cryptography;
using Lookback.Core.Backup;
using Xunit;

namespace Lookback.Tests.Backup;

public class BackupCryptoTests
{
    private const string Pass = "frase-passe-de-teste";

    private static async Task<byte[]> Decrypt(byte[] cipher, string pass = Pass)
    {
        using var output = new MemoryStream();
        await BackupCrypto.DecryptAsync(new MemoryStream(cipher), output, pass, default);
        return output.ToArray();
    }

    /// <summary>
    /// Two full 1 MiB chunks: the round trip holds, and a wrong passphrase, a flipped byte, a
    /// dropped last (empty) chunk and a cut inside a chunk are all refused.
    /// </summary>
    [Fact]
    public async Task RoundTripAndTamperingDetected()
    {
        var plain = RandomNumberGenerator.GetBytes(2 * 1024 * 1024);
        using var ms = new MemoryStream();
        await BackupCrypto.EncryptAsync(new MemoryStream(plain), ms, Pass, default);
        var cipher = ms.ToArray();

        Assert.Equal(plain, await Decrypt(cipher));

        var wrong = await Assert.ThrowsAsync<BackupDecryptionException>(() => Decrypt(cipher, "outra-frase"));
        Assert.Contains("frase-passe", wrong.Message);

        var flipped = (byte[])cipher.Clone();
        flipped[cipher.Length / 2] ^= 1;
        await Assert.ThrowsAsync<BackupDecryptionException>(() => Decrypt(flipped));

        await Assert.ThrowsAsync<BackupDecryptionException>(() => Decrypt(cipher[..^16]));
        await Assert.ThrowsAsync<BackupDecryptionException>(() => Decrypt(cipher[..^1000]));
    }
}
