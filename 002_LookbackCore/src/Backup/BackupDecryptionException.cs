namespace Lookback.Core.Backup;

/// <summary>
/// An encrypted copy could not be decrypted: no or wrong passphrase, or a damaged or incomplete
/// file.
/// </summary>
public sealed class BackupDecryptionException : Exception
{
    public BackupDecryptionException(string message, Exception? inner = null) : base(message, inner)
    {
    }
}
