using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Lookback.Core.Backup;

/// <summary>
/// Cifra das cópias (ficheiros <c>.lkb</c>): chave derivada da frase-passe (PBKDF2-SHA256 com sal
/// aleatório) e AES-256-GCM em blocos, para cifrar ficheiros grandes sem os ter em memória.
/// </summary>
/// <remarks>
/// Layout: header, then chunks. Header (51 bytes): "LKB", version 1, PBKDF2 iterations (uint32 BE),
/// plain chunk size (uint32 BE), 16-byte salt, 7-byte nonce prefix, 16-byte key check. Each chunk
/// is the ciphertext followed by its 16-byte GCM tag; every chunk but the last holds exactly the
/// chunk size, and the last holds less (possibly nothing). The nonce is the prefix, the chunk
/// index (uint32 BE) and a final-chunk flag, and the header is the associated data of every chunk,
/// so reordered, dropped or truncated chunks and an altered header all fail authentication.
/// </remarks>
public static class BackupCrypto
{
    private static readonly byte[] Magic = "LKB"u8.ToArray();
    private const byte Version = 1;
    private const int Iterations = 600_000;
    private const int ChunkSize = 1024 * 1024;
    private const int SaltSize = 16, PrefixSize = 7, CheckSize = 16, TagSize = 16;
    private const int HeaderSize = 3 + 1 + 4 + 4 + SaltSize + PrefixSize + CheckSize;

    public static async Task EncryptAsync(Stream input, Stream output, string passphrase, CancellationToken ct)
    {
        var header = new byte[HeaderSize];
        Magic.CopyTo(header, 0);
        header[3] = Version;
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(4), Iterations);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(8), ChunkSize);
        RandomNumberGenerator.Fill(header.AsSpan(12, SaltSize + PrefixSize));
        var (key, check) = DeriveKeys(passphrase, header.AsSpan(12, SaltSize), Iterations);
        check.CopyTo(header, HeaderSize - CheckSize);
        await output.WriteAsync(header, ct);

        using var aes = new AesGcm(key, TagSize);
        var plain = new byte[ChunkSize];
        var sealedChunk = new byte[ChunkSize + TagSize];
        for (uint index = 0; ; index++)
        {
            var n = await input.ReadAtLeastAsync(plain, plain.Length, throwOnEndOfStream: false, ct);
            // A short chunk is the last one; input that ends on a chunk boundary gets an empty last
            // chunk, so the reader always finds one marked final.
            var final = n < ChunkSize;
            aes.Encrypt(Nonce(header, index, final), plain.AsSpan(0, n), sealedChunk.AsSpan(0, n),
                        sealedChunk.AsSpan(n, TagSize), header);
            await output.WriteAsync(sealedChunk.AsMemory(0, n + TagSize), ct);
            if (final) break;
        }
        await output.FlushAsync(ct);
    }

    public static async Task DecryptAsync(Stream input, Stream output, string passphrase, CancellationToken ct)
    {
        var header = new byte[HeaderSize];
        if (await input.ReadAtLeastAsync(header, HeaderSize, throwOnEndOfStream: false, ct) < HeaderSize || !header.AsSpan(0, 3).SequenceEqual(Magic))
            throw new BackupDecryptionException("O ficheiro não é uma cópia cifrada válida.");
        if (header[3] != Version)
            throw new BackupDecryptionException("Esta cópia foi cifrada num formato que esta versão não conhece.");
        var iterations = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(4));
        var chunkSize = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(8));
        // Bounds keep a damaged header from asking for an endless derivation or a huge buffer.
        if (iterations is 0 or > 10_000_000 || chunkSize is 0 or > 64 * 1024 * 1024)
            throw new BackupDecryptionException("A cópia cifrada está danificada.");

        var (key, check) = DeriveKeys(passphrase, header.AsSpan(12, SaltSize), (int)iterations);
        if (!CryptographicOperations.FixedTimeEquals(check, header.AsSpan(HeaderSize - CheckSize)))
            throw new BackupDecryptionException("A frase-passe não está correta.");

        using var aes = new AesGcm(key, TagSize);
        var sealedChunk = new byte[chunkSize + TagSize];
        var plain = new byte[chunkSize];
        for (uint index = 0; ; index++)
        {
            var n = await input.ReadAtLeastAsync(sealedChunk, sealedChunk.Length, throwOnEndOfStream: false, ct);
            // Fewer bytes than a tag means the file ended before its final chunk.
            if (n < TagSize)
                throw new BackupDecryptionException("A cópia cifrada está incompleta.");
            var final = n < sealedChunk.Length;
            var len = n - TagSize;
            try
            {
                aes.Decrypt(Nonce(header, index, final), sealedChunk.AsSpan(0, len), sealedChunk.AsSpan(len, TagSize),
                            plain.AsSpan(0, len), header);
            }
            catch (AuthenticationTagMismatchException ex)
            {
                throw new BackupDecryptionException("A cópia cifrada está danificada ou incompleta.", ex);
            }
            await output.WriteAsync(plain.AsMemory(0, len), ct);
            if (final) break;
        }
        await output.FlushAsync(ct);
    }

    /// <summary>
    /// The key check lets a wrong passphrase be told apart from a damaged file.
    /// </summary>
    private static (byte[] Key, byte[] Check) DeriveKeys(string passphrase, ReadOnlySpan<byte> salt, int iterations)
    {
        var master = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(passphrase), salt, iterations,
                                               HashAlgorithmName.SHA256, 32);
        var key = HKDF.Expand(HashAlgorithmName.SHA256, master, 32, "lkb key"u8.ToArray());
        var check = HKDF.Expand(HashAlgorithmName.SHA256, master, CheckSize, "lkb check"u8.ToArray());
        return (key, check);
    }

    private static byte[] Nonce(byte[] header, uint index, bool final)
    {
        var nonce = new byte[12];
        header.AsSpan(12 + SaltSize, PrefixSize).CopyTo(nonce);
        BinaryPrimitives.WriteUInt32BigEndian(nonce.AsSpan(PrefixSize), index);
        nonce[11] = final ? (byte)1 : (byte)0;
        return nonce;
    }
}
