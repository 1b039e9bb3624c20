namespace Lookback.Core.Backup;

/// <summary>
/// The server's key or certificate did not match the stored fingerprint (or none was stored yet).
/// <see cref="Fingerprint"/> is the one seen, for the user to confirm and store.
/// </summary>
public sealed class BackupFingerprintException : Exception
{
    /// <summary>Impressão digital (SHA-256, hex) apresentada pelo servidor.</summary>
    public string Fingerprint { get; }

    public BackupFingerprintException(string message, string fingerprint) : base(message)
    {
        Fingerprint = fingerprint;
    }
}
