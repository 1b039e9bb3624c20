using Lookback.Core.Backup;
using Xunit;
using static Lookback.Tests.Backup.BackupKit;

namespace Lookback.Tests.Backup;

public class FingerprintTests
{
    /// <summary>
    /// First connection shows the fingerprint; stored, it connects (and a wrong password is not
    /// taken for an unknown server); a different stored one is refused.
    /// </summary>
    [Theory]
    [InlineData("sftp")]
    [InlineData("ftps")]
    public async Task ServerIdentityMustBeConfirmed(string kind)
    {
        var (s, pw) = Server(kind);
        var seen = (await Assert.ThrowsAsync<BackupFingerprintException>(() => OpenAsync(kind, s, pw))).Fingerprint;
        Assert.Matches("^[0-9a-f]{64}$", seen);

        s.Fingerprint = seen;
        await using (await OpenAsync(kind, s, pw)) { }
        var login = await Record.ExceptionAsync(() => OpenAsync(kind, s, pw + "-errada"));
        Assert.NotNull(login);
        Assert.IsNotType<BackupFingerprintException>(login);

        s.Fingerprint = new string('0', 64);
        var changed = await Assert.ThrowsAsync<BackupFingerprintException>(() => OpenAsync(kind, s, pw));
        Assert.Contains("mudou", changed.Message);
        Assert.Equal(seen, changed.Fingerprint);
    }

    /// <summary>
    /// A certificate the system trusts (ftp.start's second vsftpd) needs no stored fingerprint, and a
    /// wrong password there is told as a login failure, not as an unknown certificate.
    /// </summary>
    [Fact]
    public async Task TrustedFtpsCertificate_NeedsNoFingerprint()
    {
        var (s, pw) = Server("ftps");
        s.Port = int.Parse(Env("LOOKBACK_TEST_FTPS_TRUSTED_PORT"));
        await using (await OpenAsync("ftps", s, pw)) { }
        var login = await Record.ExceptionAsync(() => OpenAsync("ftps", s, pw + "-errada"));
        Assert.NotNull(login);
        Assert.IsNotType<BackupFingerprintException>(login);
    }
}
