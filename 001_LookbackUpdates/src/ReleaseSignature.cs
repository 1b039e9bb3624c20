using System.Security.Cryptography;
using System.Text;

namespace Lookback.Updates;

/// <summary>The release publisher's signature, separate from the HTTPS that
/// carries the release. It proves that the holder of the private key issued
/// the release.<para/>
/// ECDSA over nistP256 with SHA-256, in bare IEEE P-1363 (r‖s) encoding. The
/// signature is Base64, and the public key is Base64 in SubjectPublicKeyInfo
/// format.</summary>
public static class ReleaseSignature
{
  private const DSASignatureFormat Format = DSASignatureFormat.IeeeP1363FixedFieldConcatenation;

  /// <summary>The signature, Base64.</summary>
  public static string Sign(string text, ECDsa privateKey)
  {
    ArgumentNullException.ThrowIfNull(text);
    ArgumentNullException.ThrowIfNull(privateKey);
    // The text is signed as UTF-8 bytes, so IsValid must encode it the same way for the signature
    // to verify.
    return Convert.ToBase64String(privateKey.SignData(Encoding.UTF8.GetBytes(text), Hash, Format));
  }

  private static readonly HashAlgorithmName Hash = HashAlgorithmName.SHA256;

  /// <summary>A new key pair, for the publishing tool.</summary>
  public static ECDsa NewKey() => ECDsa.Create(ECCurve.NamedCurves.nistP256);

  /// <summary>The public key of a key, in the format to carry in the program.</summary>
  public static string PublicKey(ECDsa key) => Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());

  /// <summary>Verifies the text against any of the public keys, so that the
  /// signing key can rotate. Invalid data does not count as a valid signature:
  /// a key that does not import, a key of another curve, or a signature of the
  /// wrong size.</summary>
  public static bool IsValid(string text, string signature, IEnumerable<string> publicKeys)
  {
    ArgumentNullException.ThrowIfNull(publicKeys);
    // An empty text or signature returns false rather than throwing, unlike a null key list.
    if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(signature)) return false;
    byte[] bytes;
    try { bytes = Convert.FromBase64String(signature); } catch (FormatException) { return false; }
    // The signature must be exactly 64 bytes: r and s of 32 bytes each for nistP256 in P-1363
    // form. A DER-encoded signature of any length fails here.
    if (bytes.Length != 64) return false;
    var data = Encoding.UTF8.GetBytes(text);
    foreach (var base64 in publicKeys)
      using (var key = ECDsa.Create())
      {
        try
        {
          // Each key gets its own instance, so a key that fails to import cannot affect the next
          // one.
          key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(base64), out _);
          // A key of another curve must not validate signatures, even though
          // it is not corrupted.
          if (key.ExportParameters(false).Curve.Oid.Value != ECCurve.NamedCurves.nistP256.Oid.Value) continue;
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException) { continue; }
        // Any one key that verifies is enough; the keys are tried in the order given.
        if (key.VerifyData(data, bytes, Hash, Format)) return true;
      }
    return false;
  }
}
