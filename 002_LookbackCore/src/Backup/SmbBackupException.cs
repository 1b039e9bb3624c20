/*
 * Signals SMB backup failures as an IOException with an optional inner cause.
 */
namespace Lookback.Core.Backup;

public sealed class SmbBackupException : IOException
{
    public SmbBackupException(string message, Exception? inner = null) : base(message, inner)
    {
    }
}
